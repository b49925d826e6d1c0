// Stand-in for the package Dapper.Transaction (not served by NuGet): the IDbTransaction extension
// methods the library calls, each handing on to Dapper on the transaction's connection.

using System.Data;

namespace Dapper.Transaction;

/// <summary>
/// Dapper calls on an <see cref="IDbTransaction"/>: they run on <c>transaction.Connection</c>
/// with the transaction set.
/// </summary>
public static class TransactionExtensions
{
    private static IDbConnection ConnectionOf(IDbTransaction transaction) =>
        transaction.Connection ?? throw new InvalidOperationException("The transaction has no open connection");

    public static int Execute(this IDbTransaction transaction, string sql, object? param = null) =>
        ConnectionOf(transaction).Execute(sql, param, transaction);

    public static Task<int> ExecuteAsync(this IDbTransaction transaction, string sql, object? param = null) =>
        ConnectionOf(transaction).ExecuteAsync(sql, param, transaction);

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbTransaction transaction, string sql, object? param = null) =>
        ConnectionOf(transaction).QueryAsync<T>(sql, param, transaction);

    public static Task<IEnumerable<TReturn>> QueryAsync<TFirst, TSecond, TReturn>(this IDbTransaction transaction,
        string sql, Func<TFirst, TSecond, TReturn> map, object? param = null, string splitOn = "Id") =>
        ConnectionOf(transaction).QueryAsync(sql, map, param, transaction, splitOn: splitOn);

    public static Task<T?> QueryFirstOrDefaultAsync<T>(this IDbTransaction transaction, string sql, object? param = null) =>
        ConnectionOf(transaction).QueryFirstOrDefaultAsync<T>(sql, param, transaction);
}
