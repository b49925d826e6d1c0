// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data.Dependency): the
// unit of work registration.

using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Data.Dependency;

public static class UnitOfWorkInjectorExtension
{
    /// <summary>
    /// Registers <see cref="IUnitOfWork{T}"/> keyed by <see cref="ApiUnitOfWorkOptions{T}.Key"/> and
    /// scoped: one connection and transaction per scope. Only <see cref="IDbTransaction"/> is served.
    /// </summary>
    public static IServiceCollection AddUnitOfWorkSupport<T>(this IServiceCollection services,
        Action<ApiUnitOfWorkOptions<T>> configure) where T : class
    {
        if (typeof(T) != typeof(IDbTransaction))
            throw new NotSupportedException($"Unit of work over {typeof(T).Name} is not supported");

        var options = new ApiUnitOfWorkOptions<T>();
        configure(options);
        DbConnectionFactory.SetUp(options.DriverType);

        services.AddKeyedScoped<IUnitOfWork<T>>(options.Key,
            (_, _) => (IUnitOfWork<T>)(object)new DbUnitOfWork(options.DriverType, options.ConnectionString));
        return services;
    }
}
