// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data.Migration): schema
// migrations run through Dapper, with the applied keys kept in a history table.

using System.Data;
using Dapper;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Data.Migration;

public enum MigrationResult
{
    /// <summary>The database was new: the init script built it and every case was recorded as applied.</summary>
    NothingToMigrate,

    /// <summary>The database existed: the pending cases, if any, were run.</summary>
    UpdatesApplied,

    DowngradesPerformed
}

public interface IApiDataMigrator<T> where T : class
{
    MigrationResult ApplyMigrations(IServiceProvider scopedProvider, T transaction);
}

/// <summary>A migration step run as SQL on the migration's transaction.</summary>
public interface IApiDataMigrationCase<T> where T : class
{
    /// <summary>Recorded in the history table once applied.</summary>
    string Key { get; }

    void ExecuteMigration(T transaction);
}

/// <summary>A migration step run as code against services of the migration's scope.</summary>
public interface IApiCodeMigrationCase
{
    /// <summary>Recorded in the history table once applied.</summary>
    string Key { get; }

    void ExecuteMigration(IServiceProvider scopedProvider);
}

/// <summary>
/// Keeps the applied case keys in the table <see cref="MigrationTableName"/>. Where that table is
/// missing the database is taken as new: <see cref="ApplyInitScript"/> builds the current schema,
/// every case is recorded without running, and the answer is <see cref="MigrationResult.NothingToMigrate"/>.
/// Otherwise the cases not yet recorded run in the order added and are recorded, and the answer is
/// <see cref="MigrationResult.UpdatesApplied"/>, also when none was pending.
/// </summary>
public abstract class BaseDapperDataMigrator : IApiDataMigrator<IDbTransaction>
{
    private readonly List<(string Key, Action<IServiceProvider, IDbTransaction> Execute)> _cases = [];
    private readonly string _tableExistsSql;
    private readonly string _historyColumnsSql;

    protected IMonitoringService Monitoring { get; }

    /// <summary>Name of the history table; it goes into the SQL text, so it must come from code.</summary>
    public abstract string MigrationTableName { get; }

    private protected BaseDapperDataMigrator(IMonitoringService monitoring, string tableExistsSql,
        string historyColumnsSql)
    {
        Monitoring = monitoring;
        _tableExistsSql = tableExistsSql;
        _historyColumnsSql = historyColumnsSql;
    }

    protected void AddCase(IApiDataMigrationCase<IDbTransaction> migrationCase) =>
        _cases.Add((migrationCase.Key, (_, transaction) => migrationCase.ExecuteMigration(transaction)));

    protected void AddCase(IApiCodeMigrationCase migrationCase) =>
        _cases.Add((migrationCase.Key, (scopedProvider, _) => migrationCase.ExecuteMigration(scopedProvider)));

    /// <summary>Builds the full current schema on a new database.</summary>
    protected abstract void ApplyInitScript(IDbTransaction transaction);

    public MigrationResult ApplyMigrations(IServiceProvider scopedProvider, IDbTransaction transaction)
    {
        var connection = transaction.Connection
                         ?? throw new InvalidOperationException("The transaction has no open connection");

        var tableExists = connection.ExecuteScalar<long>(_tableExistsSql,
            new { TableName = MigrationTableName }, transaction) > 0;

        if (!tableExists)
        {
            Monitoring.LogInformation($"No {MigrationTableName} table, applying the init script");
            ApplyInitScript(transaction);
            connection.Execute($"CREATE TABLE IF NOT EXISTS {MigrationTableName} ({_historyColumnsSql})",
                transaction: transaction);
            foreach (var migrationCase in _cases)
                Record(connection, transaction, migrationCase.Key);
            return MigrationResult.NothingToMigrate;
        }

        var applied = connection.Query<string>($"SELECT MigrationKey FROM {MigrationTableName}",
            transaction: transaction).ToHashSet();
        foreach (var migrationCase in _cases.Where(c => !applied.Contains(c.Key)))
        {
            Monitoring.LogInformation($"Applying migration {migrationCase.Key}");
            migrationCase.Execute(scopedProvider, transaction);
            Record(connection, transaction, migrationCase.Key);
        }

        return MigrationResult.UpdatesApplied;
    }

    private void Record(IDbConnection connection, IDbTransaction transaction, string key) =>
        connection.Execute($"INSERT INTO {MigrationTableName} (MigrationKey, AppliedAt) VALUES (@Key, @AppliedAt)",
            new { Key = key, AppliedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified) },
            transaction);
}

/// <summary>Migrator on MySQL or MariaDB.</summary>
public abstract class BaseDapperMySqlDataMigrator(IMonitoringService monitoring) : BaseDapperDataMigrator(monitoring,
    "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND LOWER(table_name) = LOWER(@TableName)",
    "MigrationKey VARCHAR(255) PRIMARY KEY, AppliedAt DATETIME NOT NULL");

/// <summary>Migrator on PostgreSQL (unquoted table names are stored in lower case).</summary>
public abstract class BaseDapperPostgreSqlDataMigrator(IMonitoringService monitoring) : BaseDapperDataMigrator(monitoring,
    "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = LOWER(@TableName)",
    "MigrationKey VARCHAR(255) PRIMARY KEY, AppliedAt TIMESTAMP NOT NULL");
