/*
 * Inserts many rows with multi-row INSERT statements, one statement per chunk of items, all on the
 * caller's transaction. A caller-supplied binder adds each item's values as parameters named
 * column_index to match the generated placeholders. The method returns the sum of rows affected by
 * all chunks.
 */
using Dapper;
using Dapper.Transaction;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal static class BulkInsertHelper
    {
        /// <summary>
        /// Table and column names are placed into the SQL text as given, and only the values become
        /// parameters. Empty items produce no statement and return 0.
        /// </summary>
        internal static async Task<int> ExecuteMultiRowInsertAsync<T>(
            IDbTransaction transaction,
            string tableName,
            string[] columns,
            IEnumerable<T> items,
            Action<T, int, DynamicParameters> paramBinder,
            int chunkSize = 1000)
        {
            var queryHeader = $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES";

            int totalInserted = 0;
            foreach (var chunk in items.Chunk(chunkSize))
            {
                var parametersList = new DynamicParameters();
                var valueRows = new string[chunk.Length];

                for (int i = 0; i < chunk.Length; i++)
                {
                    paramBinder(chunk[i], i, parametersList);
                    // Example: columns Id and Name with two items give "(@Id_0, @Name_0), (@Id_1,
                    // @Name_1)".
                    valueRows[i] = "(" + string.Join(", ", columns.Select(c => $"@{c}_{i}")) + ")";
                }

                string fullQuery = queryHeader + " " + string.Join(", ", valueRows);
                // Each chunk uses a fresh DynamicParameters, so the indexes can restart at 0
                // without clashing.
                totalInserted += await transaction.ExecuteAsync(fullQuery, parametersList);
            }

            return totalInserted;
        }
    }

}
