// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data.Provider): the
// database drivers a unit of work can open.

using System.Data.Common;
using MySqlConnector;
using Npgsql;

namespace Jalvavik.Api.Data.Provider;

/// <summary>
/// The database behind a unit of work.
/// </summary>
public enum UnitOfWorkDriverType
{
    /// <summary>MySQL or MariaDB, through MySqlConnector.</summary>
    MySql,

    /// <summary>PostgreSQL, through Npgsql.</summary>
    PostgreSql
}

internal static class DbConnectionFactory
{
    /// <summary>
    /// The PostgreSQL columns are TIMESTAMP while the code writes both local and UTC times, which
    /// only Npgsql's legacy timestamp behaviour accepts; it must be on before Npgsql is first used.
    /// </summary>
    public static void SetUp(UnitOfWorkDriverType driverType)
    {
        if (driverType == UnitOfWorkDriverType.PostgreSql)
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public static DbConnection Create(UnitOfWorkDriverType driverType, string connectionString) => driverType switch
    {
        UnitOfWorkDriverType.MySql => new MySqlConnection(connectionString),
        UnitOfWorkDriverType.PostgreSql => new NpgsqlConnection(connectionString),
        _ => throw new NotSupportedException($"Unexpected driver type {driverType}")
    };
}
