/*
 * Wires the auth library into a host: AddApiAuth registers the configurator and service
 * implementations, adds this assembly's controllers to MVC, and tells the OpenAPI generator to
 * drop whatever ApiAuthController.GetExclusions returns for each configured feature. The
 * configurator is created directly at registration to read its features, so its type needs a
 * parameterless constructor.
 */
using System.Reflection;
using Jalvavik.Api.Auth.Identity.Controllers;
using Jalvavik.Api.Auth.Identity.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Jalvavik.Api.Auth.Identity.Attribute;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalvavik.Api.Auth.Identity
{
    public static class ApiInjectorExtension
    {
        public static IServiceCollection AddApiAuth<TApiAuthConfigurator>(this IServiceCollection services) where TApiAuthConfigurator : class, IApiAuthConfigurator, new()
        {

            // Configure DI for application services
            services.AddTransient<IApiAuthConfigurator>(x => new TApiAuthConfigurator());

            // This instance is separate from the transient ones DI creates and is read only here,
            // so the exclusion list is fixed once registration finishes.
            var config = new TApiAuthConfigurator();

            // Determine which features to exclude from documentation
            var excludedFeatures = new List<string>();
            foreach (AuthFeatures feature in config.ApiAuthFeatures){
                excludedFeatures.AddRange(ApiAuthController.GetExclusions(feature));
            }
            
            // Register services and configuration


            services.AddTransient<IApiProjectService, ApiProjectService>();
            services.AddTransient<IApiWorkspaceService, ApiWorkspaceService>();
            services.AddTransient<IApiGuestUserService, ApiGuestUserService>();
            services.AddTransient<IApiProjectService, ApiProjectService>();

            // Add controllers
                    var assembly = Assembly.GetExecutingAssembly();

            var builder = services.AddControllers();
            // GetExecutingAssembly is this library, so adding it as a part lets MVC discover its
            // controllers from within the host app.
            builder.PartManager.ApplicationParts.Add(new AssemblyPart(assembly));


            // Setup OpenAPI generation
            services.AddSingleton<IPostConfigureOptions<SwaggerGenOptions>>(serviceProvider => {
                // Runs when the options system first resolves this singleton, after the loop above
                // has finished, so the array holds every collected exclusion.
                return new SwaggerGenOptionsPostConfiguration(excludedFeatures.ToArray());
            });

            return services;
        }

        public static IEndpointRouteBuilder UseApiAuth(this IEndpointRouteBuilder builder)
        {
            return builder;
        }
    }
}
