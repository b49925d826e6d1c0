// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data): the unit of work.

using System.Data;
using System.Data.Common;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Data;

/// <summary>
/// One connection and one transaction per scope, opened on first use.
/// </summary>
public interface IUnitOfWork<T> where T : class
{
    /// <summary>Runs the callback on the scope's transaction.</summary>
    Task<TResult> ReadAsync<TResult>(Func<T, Task<TResult>> read);

    /// <summary>Runs the callback on the scope's transaction; with commit set, commits it right after.</summary>
    Task<TResult> WriteAsync<TResult>(Func<T, Task<TResult>> write, bool commit = false);

    /// <summary>The scope's transaction, opened if none is active.</summary>
    T GetActiveTransaction();

    /// <summary>Commits the active transaction, if any.</summary>
    void CommitActiveTransaction();

    /// <summary>Rolls back the active transaction, if any.</summary>
    void RollbackActiveTransaction();
}

/// <summary>
/// What <c>AddUnitOfWorkSupport</c> registers: the service key and how to open a connection.
/// </summary>
public sealed class ApiUnitOfWorkOptions<T> where T : class
{
    /// <summary>Key of the keyed scoped <see cref="IUnitOfWork{T}"/> registration.</summary>
    public string Key { get; set; } = string.Empty;

    public UnitOfWorkDriverType DriverType { get; set; }

    public string ConnectionString { get; set; } = string.Empty;
}

/// <summary>
/// Unit of work over an ADO.NET connection and transaction. The transaction begins on first use;
/// after a commit or rollback the next use begins a new one on the same connection. An
/// uncommitted transaction is rolled back when the scope ends.
/// </summary>
internal sealed class DbUnitOfWork(UnitOfWorkDriverType driverType, string connectionString)
    : IUnitOfWork<IDbTransaction>, IDisposable
{
    private DbConnection? _connection;
    private DbTransaction? _transaction;

    public async Task<TResult> ReadAsync<TResult>(Func<IDbTransaction, Task<TResult>> read)
    {
        return await read(await BeginAsync());
    }

    public async Task<TResult> WriteAsync<TResult>(Func<IDbTransaction, Task<TResult>> write, bool commit = false)
    {
        var result = await write(await BeginAsync());
        if (commit)
            CommitActiveTransaction();
        return result;
    }

    public IDbTransaction GetActiveTransaction()
    {
        if (_transaction != null)
            return _transaction;
        if (_connection == null)
        {
            _connection = DbConnectionFactory.Create(driverType, connectionString);
            _connection.Open();
        }
        _transaction = _connection.BeginTransaction();
        return _transaction;
    }

    public void CommitActiveTransaction()
    {
        if (_transaction == null)
            return;
        try
        {
            _transaction.Commit();
        }
        finally
        {
            _transaction.Dispose();
            _transaction = null;
        }
    }

    public void RollbackActiveTransaction()
    {
        if (_transaction == null)
            return;
        try
        {
            // A broken connection may already have ended the transaction on the server.
            if (_transaction.Connection != null)
                _transaction.Rollback();
        }
        finally
        {
            _transaction.Dispose();
            _transaction = null;
        }
    }

    public void Dispose()
    {
        try
        {
            RollbackActiveTransaction();
        }
        finally
        {
            _connection?.Dispose();
            _connection = null;
        }
    }

    private async Task<IDbTransaction> BeginAsync()
    {
        if (_transaction != null)
            return _transaction;
        if (_connection == null)
        {
            _connection = DbConnectionFactory.Create(driverType, connectionString);
            await _connection.OpenAsync();
        }
        _transaction = await _connection.BeginTransactionAsync();
        return _transaction;
    }
}
