// Stand-in for the package Jalvavik.Monitoring (namespaces Jalvavik.Monitoring.Abstract,
// Jalvavik.Monitoring, Jalvavik.Monitoring.Extensions): logging over Microsoft.Extensions.Logging.

namespace Jalvavik.Monitoring.Abstract
{
    using Microsoft.Extensions.Logging;

    public interface IMonitoringService
    {
        void LogDebug(string messageTemplate, params object?[] args);

        void LogInformation(string messageTemplate, params object?[] args);

        void LogWarning(string messageTemplate, params object?[] args);

        void LogError(string messageTemplate, params object?[] args);

        void LogException(string message, Exception exception);

        /// <summary>Logs at level with properties added to this entry's scope.</summary>
        void Log(LogLevel level, (string Name, object? Value)[] properties, string messageTemplate, params object?[] args);

        /// <summary>Sets a tag on the current trace activity, if any.</summary>
        void AddTraceTag(string name, object? value);

        void AddTraceTags(params (string Name, object? Value)[] tags);
    }

    /// <summary>Monitoring with T as the log category.</summary>
    public interface IMonitoringService<T> : IMonitoringService;
}

namespace Jalvavik.Monitoring
{
    using System.Diagnostics;
    using Jalvavik.Monitoring.Abstract;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// Properties added to the log entries written in the current async flow, as logging scopes,
    /// until the returned handle is disposed.
    /// </summary>
    public static class MonitoringLogContext
    {
        private static readonly AsyncLocal<LogProperties?> Current = new();

        internal static LogProperties? Properties => Current.Value;

        public static IDisposable PushProperty(string name, object? value) => PushProperties((name, value));

        public static IDisposable PushProperties(params (string Name, object? Value)[] properties)
        {
            var previous = Current.Value;
            var current = new LogProperties();
            if (previous != null)
                current.AddRange(previous);
            current.AddRange(properties.Select(p => KeyValuePair.Create(p.Name, p.Value)));
            Current.Value = current;
            return new Restore(previous);
        }

        private sealed class Restore(LogProperties? previous) : IDisposable
        {
            public void Dispose() => Current.Value = previous;
        }

        /// <summary>A logging scope: structured loggers read the pairs, text loggers the string.</summary>
        internal sealed class LogProperties : List<KeyValuePair<string, object?>>
        {
            public override string ToString() => string.Join(", ", this.Select(p => $"{p.Key}: {p.Value}"));
        }
    }

    public class MonitoringService : IMonitoringService
    {
        private readonly ILogger _logger;

        /// <summary>
        /// The service registered by <c>AddMonitoring</c> once it is first resolved; until then
        /// entries are dropped.
        /// </summary>
        public static IMonitoringService Instance { get; internal set; } = new MonitoringService(NullLogger.Instance);

        public MonitoringService(ILogger logger)
        {
            _logger = logger;
        }

        public void LogDebug(string messageTemplate, params object?[] args) =>
            Write(LogLevel.Debug, null, messageTemplate, args);

        public void LogInformation(string messageTemplate, params object?[] args) =>
            Write(LogLevel.Information, null, messageTemplate, args);

        public void LogWarning(string messageTemplate, params object?[] args) =>
            Write(LogLevel.Warning, null, messageTemplate, args);

        public void LogError(string messageTemplate, params object?[] args) =>
            Write(LogLevel.Error, null, messageTemplate, args);

        public void LogException(string message, Exception exception) =>
            Write(LogLevel.Error, exception, message, []);

        public void Log(LogLevel level, (string Name, object? Value)[] properties, string messageTemplate,
            params object?[] args)
        {
            using (MonitoringLogContext.PushProperties(properties))
                Write(level, null, messageTemplate, args);
        }

        public void AddTraceTag(string name, object? value) => Activity.Current?.SetTag(name, value);

        public void AddTraceTags(params (string Name, object? Value)[] tags)
        {
            foreach (var (name, value) in tags)
                AddTraceTag(name, value);
        }

        private void Write(LogLevel level, Exception? exception, string messageTemplate, object?[] args)
        {
            var properties = MonitoringLogContext.Properties;
            using (properties is { Count: > 0 } ? _logger.BeginScope(properties) : null)
                _logger.Log(level, exception, messageTemplate, args);
        }
    }

    public sealed class MonitoringService<T>(ILogger<T> logger) : MonitoringService(logger), IMonitoringService<T>;
}

namespace Jalvavik.Monitoring.Extensions
{
    using Jalvavik.Monitoring.Abstract;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    public static class MonitoringExtensions
    {
        /// <summary>
        /// Registers <see cref="IMonitoringService"/> (category "Jalvavik.Monitoring", also set as
        /// <see cref="MonitoringService.Instance"/>) and <see cref="IMonitoringService{T}"/>.
        /// </summary>
        public static IServiceCollection AddMonitoring(this IServiceCollection services)
        {
            services.AddSingleton<IMonitoringService>(sp =>
            {
                var service = new MonitoringService(sp.GetRequiredService<ILoggerFactory>().CreateLogger("Jalvavik.Monitoring"));
                MonitoringService.Instance = service;
                return service;
            });
            services.AddSingleton(typeof(IMonitoringService<>), typeof(MonitoringService<>));
            return services;
        }

        /// <summary>The pairs as log attributes; a repeated key keeps its last value.</summary>
        public static Dictionary<string, object?> GetObjectLogAttributes<TValue>(
            this IEnumerable<KeyValuePair<string, TValue>> pairs)
        {
            var attributes = new Dictionary<string, object?>();
            foreach (var (key, value) in pairs)
                attributes[key] = value;
            return attributes;
        }
    }
}
