// Stand-in for the package Jalvavik.Core (namespace Jalvavik.Core.Utils): activation and service
// registration helpers.

using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Core.Utils;

public static class ActivatorUtils
{
    /// <summary>
    /// Creates a T through its constructor with the fewest parameters, each given its default
    /// value (the declared default, else null or zero).
    /// </summary>
    public static T CreateInstanceWithDefaultParams<T>()
    {
        var constructor = typeof(T).GetConstructors()
                              .OrderBy(c => c.GetParameters().Length)
                              .FirstOrDefault()
                          ?? throw new InvalidOperationException($"{typeof(T).Name} has no public constructor");
        var arguments = constructor.GetParameters()
            .Select(p => p.HasDefaultValue
                ? p.DefaultValue
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
            .ToArray();
        return (T)constructor.Invoke(arguments);
    }
}

/// <summary>
/// Hands out the scope's configurator registered with <c>AddScopedServiceConfigurator</c>.
/// </summary>
public sealed class ServiceConfiguratorProvider<T>(IServiceProvider serviceProvider) where T : class
{
    public T GetInstance() => serviceProvider.GetRequiredService<T>();
}

public static class ServiceCollectionUtils
{
    /// <summary>
    /// Registers TImplementation as the scoped TInterface and the <see cref="ServiceConfiguratorProvider{T}"/> for it.
    /// </summary>
    public static IServiceCollection AddScopedServiceConfigurator<TInterface, TImplementation>(
        this IServiceCollection services)
        where TInterface : class where TImplementation : class, TInterface
    {
        services.AddScoped<TInterface, TImplementation>();
        services.AddScoped<ServiceConfiguratorProvider<TInterface>>();
        return services;
    }
}
