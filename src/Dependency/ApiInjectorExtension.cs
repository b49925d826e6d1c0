/*
 * Registers this library's services, repositories, caches, Swagger filter, translations and
 * controllers, and picks a database migrator from the configurator's driver type. AddApiAuthJobs
 * adds the purge background service, but only after AddApiAuth has registered the purge runner.
 * Once the provider exists, UseApiAuth opens a scope and warns when the job is missing. It then
 * runs migrations inside the keyed unit-of-work transaction, commits or rolls back, and creates a
 * default account only when nothing needed migrating. The two keys "ApiAuthUnitOfWork" and
 * "ApiAuthDbMigrator" link the registrations to the resolutions.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Controllers;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Auth.Identity.Repository.Mapper;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Controllers;
using Jalvavik.Api.Core.Dependency;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Extensions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Core.Mapper.Dependency;
using Jalvavik.Core.Utils;
using Jalvavik.Localization;
using Jalvavik.Monitoring.Abstract;

using System.Data;
using System.Reflection;

namespace Jalvavik.Api.Auth.Identity.Dependency;

public static class ApiInjectorExtension
{
    public static IServiceCollection AddApiAuth<TApiAuthConfigurator, TPermissions>(this IServiceCollection services)
        where TApiAuthConfigurator : BaseApiAuthConfigurator<TPermissions>
        where TPermissions : BaseApiPermissions
    {
        services.AddScopedServiceConfigurator<IApiAuthConfigurator, TApiAuthConfigurator>();
        // A standalone configurator is built here so its settings can steer registration before
        // any provider exists. The option lambdas below capture this instance, while
        // CreateDefaultAccountAsync later resolves the scoped registration made on the line above.
        TApiAuthConfigurator configurator = ActivatorUtils.CreateInstanceWithDefaultParams<TApiAuthConfigurator>();
        // Feature names are recorded as strings through a static call, so the effect happens once
        // per AddApiAuth call rather than per request.
        ApiAuthActivatedFeatures.AppendActivatedFeature([.. configurator.ApiAuthFeatures.Select(x => x.ToString())]);

        // Configure unit of work support
        services.AddUnitOfWorkSupport<IDbTransaction>(o =>
        {
            // This key must match the keyed lookup in UseApiAuth, or resolving the unit of work
            // fails at startup.
            o.Key = "ApiAuthUnitOfWork";
            configurator.ConfigureUnitOfWorkProvider(o);
        });

        // Only MySql and PostgreSql get a migrator; any other driver throws ApiFatalException
        // during registration, so a new driver needs its own case here and the same
        // "ApiAuthDbMigrator" key.
        switch (configurator.DriverType)
        {
            case UnitOfWorkDriverType.MySql:
                services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, Data.MySql.AuthApiDataMySqlMigrator>("ApiAuthDbMigrator");
                break;
            case UnitOfWorkDriverType.PostgreSql:
                services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, Data.PostgreSql.AuthApiDataPostgreSqlMigrator>("ApiAuthDbMigrator");
                break;
            default:
                throw new ApiFatalException($"Unexpected driver type {configurator.DriverType}");
        }

        // Configure mapper
        services.AddTypeMapper(o => o.AddAuthApiMapperCases());

        services.AddTransient<IApiProjectService, ApiProjectService>();
        services.AddTransient<IApiWorkspaceService, ApiWorkspaceService>();
        services.AddTransient<IApiAccountService, ApiAccountService>();
        services.AddTransient<IApiTokenService, ApiTokenService>();
        services.AddTransient<IApiAuthService, ApiAuthService>();
        // ApiAuthService is registered as transient under two interfaces, so each interface
        // resolution creates its own instance.
        services.AddTransient<IApiMetadataResolver, ApiAuthService>();
        services.AddTransient<IApiStatsService, ApiStatsService>();

        // One instance serves all project purge contracts
        services.AddTransient<ApiProjectPurgeService>();
        // Both contracts resolve through the concrete registration, so they map to the same
        // implementation type; AddApiAuthJobs relies on IApiProjectPurgeRunner being present.
        services.AddTransient<IApiProjectPurgeService>(sp => sp.GetRequiredService<ApiProjectPurgeService>());
        services.AddTransient<IApiProjectPurgeRunner>(sp => sp.GetRequiredService<ApiProjectPurgeService>());

        services.AddTransient<IApiProjectRepository, ApiProjectRepository>();
        services.AddTransient<IApiWorkspaceRepository, ApiWorkspaceRepository>();
        services.AddTransient<IApiAccountRepository, ApiAccountRepository>();
        services.AddTransient<IApiWorkspaceLinkRepository, ApiWorkspaceLinkRepository>();
        services.AddTransient<IApiCredentialRepository, ApiCredentialRepository>();
        services.AddTransient<IApiTemporaryCredentialRepository, ApiTemporaryCredentialRepository>();
        services.AddTransient<IApiPermissionRepository, ApiPermissionRepository>();
        services.AddTransient<IApiAccessTokenRepository, ApiAccessTokenRepository>();
        services.AddTransient<IApiStatsRepository, ApiStatsRepository>();
        services.AddTransient<IApiProjectPurgeRepository, ApiProjectPurgeRepository>();

        // Token metadata is cached by string key, for as many seconds as the configurator's
        // TokenMetaDataCacheExpirySeconds gives.
        services.AddApiMemoryCacheSupport<string, IAuthContextMetaData>(o => o.DataExpirationSeconds = configurator.TokenMetaDataCacheExpirySeconds);

        // Short lived response cache
        services.AddApiMemoryCacheSupport<string, ApiAuthResponse>(o => o.DataExpirationSeconds = 600);

        // Provide documentation
        services.AddSingleton<IPostConfigureOptions<Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions>>(serviceProvider =>
            new SwaggerGenOptionsPostConfiguration(ApiAuthController.GetExcludedEndpoints(configurator.ExcludedApiAuthFeatures)!)
        );

        // Inject translations
        Assembly assembly = Assembly.GetExecutingAssembly();
        // GetExecutingAssembly is this library's assembly, so its embedded translation resources
        // are loaded.
        services.AddTranslationsFromResource(assembly);

        // Register controller
        services.RegisterController<ApiAuthController>();
        services.RegisterController<ApiClientLogController>();

        return services;
    }

    /// <summary>
    /// Activates the background jobs of this library, only a compositum, which serves
    /// these jobs needs to call this.
    /// </summary>
    public static IServiceCollection AddApiAuthJobs(this IServiceCollection services)
    {
        // IsRegistered only sees registrations added so far, so AddApiAuth must be called before
        // this method.
        if (!services.IsRegistered<IApiProjectPurgeRunner>())
            throw new ApiFatalException("IApiProjectPurgeRunner is required for the auth jobs, use AddApiAuth first");

        services.AddDetectableHostedService<Jobs.ApiProjectPurgeBackgroundService>();

        return services;
    }

    /// <summary>
    /// Services come from a scope that is disposed on return, so the unit of work lives only for
    /// this check; passing skipMigrationCheck skips both migrations and default-account creation.
    /// </summary>
    public static IEndpointRouteBuilder UseApiAuth(this IEndpointRouteBuilder builder, bool skipMigrationCheck = false)
    {
        using IServiceScope scope = builder.ServiceProvider.CreateScope();
        IServiceProvider serviceProvider = scope.ServiceProvider;

        IMonitoringService monitoringService = serviceProvider.GetRequiredService<IMonitoringService>();
        // A missing job is only logged, because hosts that call AddApiAuth without AddApiAuthJobs
        // are allowed.
        if (!builder.ServiceProvider.IsHostedServiceRegistered<Jobs.ApiProjectPurgeBackgroundService>())
        {
            monitoringService.LogWarning("ApiProjectPurgeBackgroundService is not registered, the project purge jobs won't run on this host, use AddApiAuthJobs if they should");
        }

        if (!skipMigrationCheck)
        {
            IUnitOfWork<IDbTransaction> unitOfWork = serviceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>("ApiAuthUnitOfWork");
            IApiDataMigrator<IDbTransaction> migrationService = serviceProvider.GetRequiredKeyedService<IApiDataMigrator<IDbTransaction>>("ApiAuthDbMigrator");

            try
            {
                // Migrations run on the active transaction. For example, a result of
                // UpdatesApplied or DowngradesPerformed goes straight to commit, while
                // NothingToMigrate first sets up the default account.
                MigrationResult migrationResult = migrationService.ApplyMigrations(serviceProvider, unitOfWork.GetActiveTransaction());
                switch (migrationResult)
                {
                    case MigrationResult.NothingToMigrate:
                        // Wait blocks startup until setup finishes; a failure arrives wrapped in
                        // an AggregateException and is handled by the rollback below.
                        CreateDefaultAccountAsync(serviceProvider).Wait();
                        break;
                    case MigrationResult.UpdatesApplied:
                        break;
                    case MigrationResult.DowngradesPerformed:
                        break;
                }
                // The commit comes after the account setup, so migration changes and
                // default-account work are committed together.
                unitOfWork.CommitActiveTransaction();
            }
            catch (Exception e)
            {
                // The rollback comes before the logging, and the exception is rethrown afterwards
                // so that startup fails.
                unitOfWork.RollbackActiveTransaction();

                monitoringService.LogException("Failed to execute auth migration scripts", e);
                monitoringService.LogError("Failed to execute auth migration scripts");

                throw;
            }
        }

        return builder;
    }

    private static async Task CreateDefaultAccountAsync(IServiceProvider serviceProvider)
    {
        // This resolves the scoped IApiAuthConfigurator registered in AddApiAuth, not the
        // standalone instance built there.
        IApiAuthConfigurator authConfigurator = serviceProvider.GetRequiredService<IApiAuthConfigurator>();
        await authConfigurator.SetupDefaultAccountAsync(serviceProvider);
    }
}
