/*
 * A hosted loop that purges projects once their purge time has arrived. Each cycle opens one scope
 * to read the check interval and list up to 20 due project ids. It then purges each project in a
 * fresh scope with the keyed "ApiAuthUnitOfWork", committing only when the runner reports a purge
 * and rolling back otherwise. A failed purge is logged and its error is written through a separate
 * scope and transaction. Between cycles the loop waits the configured interval, and it stops when
 * the stopping token is cancelled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Data;
using Jalvavik.Monitoring.Abstract;

using System.Data;

namespace Jalvavik.Api.Auth.Identity.Jobs;

internal sealed class ApiProjectPurgeBackgroundService : BackgroundService
{
    /// <summary>
    /// Limits how many due ids one cycle asks the runner for.
    /// </summary>
    private const int MaxPurgesPerRun = 20;

    /// <summary>
    /// This is the root provider, and scoped services are resolved from a new scope for each step.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IMonitoringService<ApiProjectPurgeBackgroundService> _monitoring;

    public ApiProjectPurgeBackgroundService(
        IServiceProvider serviceProvider,
        IMonitoringService<ApiProjectPurgeBackgroundService> monitoring)
    {
        _serviceProvider = serviceProvider;
        _monitoring = monitoring;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _monitoring.LogInformation("Project purge Background Service is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Errors from the listing step are caught inside, so the loop keeps going and an
            // interval comes back even after a failure.
            var checkInterval = await RunDuePurgesAsync();

            try
            {
                // If cancellation arrives during the wait, the wait throws
                // OperationCanceledException, and the catch below uses it to leave the loop.
                await Task.Delay(checkInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Application is shutting down, stop gracefully
                break;
            }
        }

        _monitoring.LogInformation("Project purge Background Service is stopping.");
    }

    /// <summary>
    ///     Runs every project whose purge time has arrived. Each project is purged in its own
    ///     scope and transaction. Returns the interval to wait before the next check.
    /// </summary>
    private async Task<TimeSpan> RunDuePurgesAsync()
    {
        // This is the fallback interval. If the configurator can't be resolved, the cycle waits
        // one hour. If the runner fails after the configured value was read, that configured value
        // is returned.
        var checkInterval = TimeSpan.FromHours(1);

        IReadOnlyList<string> purgeProjectIds;
        using (var scope = _serviceProvider.CreateScope())
        {
            // The unit of work is resolved before the try so the catch can roll it back.
            var unitOfWork = scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>("ApiAuthUnitOfWork");
            try
            {
                var configurator = scope.ServiceProvider.GetRequiredService<IApiAuthConfigurator>();
                checkInterval = configurator.ProjectPurgeCheckInterval;

                var runner = scope.ServiceProvider.GetRequiredService<IApiProjectPurgeRunner>();
                purgeProjectIds = await runner.GetDuePurgeProjectIdsAsync(MaxPurgesPerRun);
            }
            catch (Exception ex)
            {
                // Discards whatever the listing may have started, then waits a full interval
                // before trying again.
                unitOfWork.RollbackActiveTransaction();
                _monitoring.LogException("Error listing due project purges", ex);
                return checkInterval;
            }
        }

        // Purges run one after another, only after the listing scope is disposed, and each call
        // catches its own errors, so one failing project does not stop the rest.
        foreach (var projectId in purgeProjectIds)
        {
            await PurgeProjectAsync(projectId);
        }

        return checkInterval;
    }

    /// <summary>
    ///     Purges a single project, rolling back its transaction on failure.
    /// </summary>
    private async Task PurgeProjectAsync(string projectId)
    {
        // The outer try also covers creating the scope and resolving the unit of work, which the
        // inner catch cannot reach.
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>("ApiAuthUnitOfWork");
            try
            {
                var runner = scope.ServiceProvider.GetRequiredService<IApiProjectPurgeRunner>();
                var purged = await runner.ExecutePurgeAsync(projectId);
                // A false result rolls back any partial work, with no log entry.
                if (purged)
                {
                    unitOfWork.CommitActiveTransaction();
                    _monitoring.LogInformation($"Purged project {projectId}.");
                }
                else
                {
                    unitOfWork.RollbackActiveTransaction();
                }
            }
            catch (Exception ex)
            {
                unitOfWork.RollbackActiveTransaction();
                _monitoring.LogException($"Error purging project {projectId}", ex);
                // Runs after the rollback, so the failure record is written in its own transaction
                // and is not undone with the purge.
                await RecordFailureAsync(projectId, ex.Message);
            }
        }
        catch (Exception ex)
        {
            _monitoring.LogException($"Error purging project {projectId}", ex);
        }
    }

    /// <summary>
    ///     Records the failure reason on the project in its own scope and transaction,
    ///     so that the failed transaction does not roll it back.
    /// </summary>
    private async Task RecordFailureAsync(string projectId, string error)
    {
        using var scope = _serviceProvider.CreateScope();
        var unitOfWork = scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>("ApiAuthUnitOfWork");

        try
        {
            var runner = scope.ServiceProvider.GetRequiredService<IApiProjectPurgeRunner>();
            await runner.RecordFailureAsync(projectId, error);
            // Commits only after the record is written. A failure here is logged and not retried.
            unitOfWork.CommitActiveTransaction();
        }
        catch (Exception ex)
        {
            unitOfWork.RollbackActiveTransaction();
            _monitoring.LogException($"Error recording the purge failure of project {projectId}", ex);
        }
    }
}
