/*
 * Reads and writes Account rows for a project through a keyed unit of work, using Dapper SQL
 * inside transactions that the unit of work supplies. Reads join Project for its name, and the
 * link-loading queries also left-join WorkspaceLink and Workspace, folding one row per link back
 * into a single account per id. Writes run through WriteAsync and return the affected-row count
 * from Dapper. Composite-id lookup splits its input into chunks and checks the database result
 * against the request.
 */
using System.Data;
using Dapper;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Extensions;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// ApiAccountRepository
/// </summary>
internal class ApiAccountRepository : IApiAccountRepository
{
    /// <summary>
    /// Resolved from the "ApiAuthUnitOfWork" keyed registration; every query and command below runs
    /// inside a transaction handed over by its ReadAsync or WriteAsync callback.
    /// </summary>
    private readonly IUnitOfWork<IDbTransaction> _unitOfWork;
    /// <summary>
    /// Upper bound on ids per IN clause in GetExistingAccountCompositeIdsAsync, and so on the
    /// parameters one chunk's query binds.
    /// </summary>
    private const int CompositeIdLookupChunkSize = 1000;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApiAccountRepository"/> class.
    /// </summary>
    /// <param name="unitOfWork">The unit of work.</param>
    public ApiAccountRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>Returns which <paramref name="compositeIds"/> match an existing account (trimmed concatenation of username, API key, email, phone);
    /// one read per chunk so the query never sees an oversized IN clause.</summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="compositeIds">The composite ids.</param>
    public async Task<HashSet<string>> GetExistingAccountCompositeIdsAsync(string projectId, IEnumerable<string> compositeIds)
    {
        // Duplicates are removed first so no id is bound twice across chunks, and the array is
        // kept for the final intersection.
        string[] distinctCompositeIds = compositeIds.Distinct().ToArray();
        var existingCompositeIds = new HashSet<string>();
        // Empty input returns an empty set without touching the database.
        if (distinctCompositeIds.Length == 0)
            return existingCompositeIds;

        // Example: 2500 distinct ids give chunks of 1000, 1000 and 500, so three separate reads.
        foreach (string[] chunk in distinctCompositeIds.Chunk(CompositeIdLookupChunkSize))
        {
            // Each chunk opens its own ReadAsync callback; rows from all chunks are gathered into
            // one set.
            IEnumerable<AccountCompositeIdRow> rows = await _unitOfWork.ReadAsync<IEnumerable<AccountCompositeIdRow>>(async transaction =>
            {
                (string inClause, Dictionary<string, object> parameters) = SqlExtensions.BuildInClause(chunk, "compositeIds");
                // ProjectId is added to the dictionary BuildInClause returned, so one parameter
                // set serves both the IN list and the project filter.
                parameters.Add("ProjectId", projectId);
                // The SQL rebuilds the composite key by removing spaces from all four fields,
                // lowercasing only Email and treating nulls as empty, so it can be compared to the
                // requested ids.
                string query = $@"
                    SELECT a.Username, a.ApiKey, a.Email, a.PhoneNumber
                    FROM Account a
                    WHERE a.ProjectId = @ProjectId
                      AND CONCAT(
                            COALESCE(REPLACE(a.Username, ' ', ''), ''),
                            COALESCE(REPLACE(a.ApiKey, ' ', ''), ''),
                            COALESCE(LOWER(REPLACE(a.Email, ' ', '')), ''),
                            COALESCE(REPLACE(a.PhoneNumber, ' ', ''), '')
                          ) IN ({inClause})";
                return await transaction.QueryAsync<AccountCompositeIdRow>(query, parameters);
            });

            foreach (AccountCompositeIdRow row in rows)
            {
                // The key is rebuilt in C# from the raw columns rather than returned from SQL, so
                // the set holds what BuildCompositeId produces for each row.
                existingCompositeIds.Add(AccountEntityExtensions.BuildCompositeId(row.Username, row.ApiKey, row.Email, row.PhoneNumber));
            }
        }

        // Keeps only ids that were actually requested; a row whose C#-built key differs from the
        // caller's string is dropped here.
        existingCompositeIds.IntersectWith(distinctCompositeIds);
        return existingCompositeIds;
    }

    /// <summary>
    /// Gets all accounts with their associated workspace links, optionally filtered by account types and workspaces.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="accountTypes">The account types.</param>
    /// <param name="workspaces">The workspaces.</param>
    /// <returns>
    /// Sequence of AccountWithLinksEntity instances.
    /// </returns>
    public async Task<IEnumerable<AccountWithLinksEntity>> GetAllAccountsWithLinksAsync(string projectId, AuthApiAccountType[] accountTypes, string[] workspaces)
    {        
        // The callback returns the dictionary's value collection, so each account appears once
        // however many link rows it had.
        return await _unitOfWork.ReadAsync<Dictionary<string, AccountWithLinksEntity>.ValueCollection>(async transaction =>
        {
            (string accountTypesClause, var parameters) = SqlExtensions.BuildInClause(accountTypes.Select(x => x.Value).ToArray(), "accountTypes");
            // The LEFT JOINs yield one row per workspace link, or one row with null link columns
            // for an account with none; the Link-prefixed aliases feed WorkspaceLinkEntityRaw.
            string query = $@"
                        SELECT a.*,
                               p.Name AS ProjectName,
                               wl.Id AS LinkId,
                               wl.AccountId AS LinkAccountId,
                               wl.WorkspaceId AS LinkWorkspaceId,
                               w.Name AS LinkWorkspaceName,
                               w.Description AS LinkWorkspaceDescription,
                               wl.CreatedAt AS LinkCreatedAt,
                               wl.UpdatedAt AS LinkUpdatedAt
                        FROM Account a
                        JOIN Project p ON a.ProjectId = p.Id
                        LEFT JOIN WorkspaceLink wl ON a.Id = wl.AccountId
                        LEFT JOIN Workspace w ON wl.WorkspaceId = w.Id
                        WHERE a.ProjectId = @ProjectId AND a.AccountType IN ({accountTypesClause})";

            // Conditionally add workspace filtering
            if (workspaces.Any())
            {                
                (string workspaceClause, parameters) = SqlExtensions.BuildInClause(workspaces, "workspaces", parameters);
                // This filter sits on the left-joined Workspace in WHERE, so accounts with no link
                // to a listed workspace are excluded, and only matching links are collected for
                // the rest.
                query += $" AND w.Name IN ({workspaceClause})";
            }

            // Add project ID filtering
            parameters.Add("ProjectId", projectId);

            // Keyed by account id, it merges the repeated account columns from multiple link rows
            // into one entity.
            var accountDictionary = new Dictionary<string, AccountWithLinksEntity>();

            // splitOn "LinkId" maps columns before LinkId to the account and from LinkId onward to
            // the raw link; the returned value from the lambda is ignored because results are
            // taken from the dictionary.
            await transaction.QueryAsync<AccountWithLinksEntity, WorkspaceLinkEntityRaw, AccountWithLinksEntity>(query, (account, workspaceLink) =>
            {
                if (!accountDictionary.TryGetValue(account.Id, out var accountEntry))
                {
                    accountEntry = account;
                    accountDictionary.Add(accountEntry.Id, accountEntry);
                }

                // Rows produced by an account with no links carry null link columns and are
                // skipped here, leaving that account's WorkspaceLinks as it was first mapped.
                if (workspaceLink != null && workspaceLink.LinkAccountId.IsValidUUID()) // Check if workspaceLink is valid
                {
                    accountEntry.WorkspaceLinks.Add(workspaceLink.ToWorkspaceLinkEntity());
                }

                return accountEntry;
            }, parameters, splitOn: "LinkId");

            // The ValueCollection is a live view of the dictionary and is returned without
            // copying.
            return accountDictionary.Values;
        });
    }

    /// <summary>
    /// Gets the account by id.
    /// </summary>
    /// <param name="id">The id.</param>
    public async Task<AccountWithLinksEntity> GetAccountByIdWithLinkAsync(string id)
    {
        // Uses the same join and multi-mapping as GetAllAccountsWithLinksAsync, restricted to one
        // account id.
        return await _unitOfWork.ReadAsync<AccountWithLinksEntity>(async transaction =>
        {
            string query = $@"
                        SELECT a.*,
                               p.Name AS ProjectName,
                               wl.Id AS LinkId,
                               wl.AccountId AS LinkAccountId,
                               wl.WorkspaceId AS LinkWorkspaceId,
                               w.Name AS LinkWorkspaceName,
                               w.Description AS LinkWorkspaceDescription,
                               wl.CreatedAt AS LinkCreatedAt,
                               wl.UpdatedAt AS LinkUpdatedAt
                        FROM Account a
                        JOIN Project p ON a.ProjectId = p.Id
                        LEFT JOIN WorkspaceLink wl ON a.Id = wl.AccountId
                        LEFT JOIN Workspace w ON wl.WorkspaceId = w.Id
                        WHERE a.Id = @Id";

            var accountDictionary = new Dictionary<string, AccountWithLinksEntity>();

            await transaction.QueryAsync<AccountWithLinksEntity, WorkspaceLinkEntityRaw, AccountWithLinksEntity>(query, (account, workspaceLink) =>
            {
                if (!accountDictionary.TryGetValue(account.Id, out var accountEntry))
                {
                    accountEntry = account;
                    accountDictionary.Add(accountEntry.Id, accountEntry);
                }

                if (workspaceLink != null && workspaceLink.LinkAccountId.IsValidUUID()) // Check if workspaceLink is valid
                {
                    accountEntry.WorkspaceLinks.Add(workspaceLink.ToWorkspaceLinkEntity());
                }

                return accountEntry;
            }, new { Id = id }, splitOn: "LinkId");

            // All rows share one id, so the dictionary holds at most one entry; no matching row
            // gives null.
            return accountDictionary.Values.FirstOrDefault();
        });
    }

    /// <summary>
    /// Gets the account by id.
    /// </summary>
    /// <param name="id">The id.</param>
    public async Task<AccountEntity> GetAccountByIdAsync(string id)
    {        
        // The inner JOIN to Project means an account whose project row is absent is not returned.
        return await _unitOfWork.ReadAsync<AccountEntity>(async transaction =>
        {
            string query = @"
                SELECT a.*, p.Name AS ProjectName
                FROM Account a
                JOIN Project p ON a.ProjectId = p.Id
                WHERE a.Id = @Id";
            // Returns null when no account has that id.
            return await transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { Id = id });
        });
    }

    /// <summary>Creates the account async.</summary>
    /// <param name="account">The account.</param>
    public async Task<int> CreateAccountAsync(AccountEntity account)
    {
        // Dapper binds each @name from the AccountEntity property of the same name.
        string query = @"
            INSERT INTO Account (Id, ProjectId, AliasName, ApiKey, Username, Email, PhoneNumber, AccountType, IsActive, CreatedAt, UpdatedAt)
            VALUES (@Id, @ProjectId, @AliasName, @ApiKey, @Username, @Email, @PhoneNumber, @AccountType, @IsActive, @CreatedAt, @UpdatedAt)";

        return await _unitOfWork.WriteAsync(async transaction =>
        {
            // Returns the rows inserted by the command.
            return await transaction.ExecuteAsync(query, account);
        }, false);
    }

    /// <summary>Bulk-inserts accounts using multi-row VALUES chunks (one round-trip per chunk) instead of one INSERT per row.</summary>
    public async Task<int> BatchCreateAccountsAsync(IEnumerable<AccountEntity> accounts)
    {
        // BulkInsertHelper receives the column list and a callback that binds each row's values.
        return await _unitOfWork.WriteAsync(async transaction =>
            await BulkInsertHelper.ExecuteMultiRowInsertAsync(
                transaction,
                "Account",
                ["Id", "ProjectId", "AliasName", "ApiKey", "Username", "Email", "PhoneNumber", "AccountType", "IsActive", "CreatedAt", "UpdatedAt"],
                accounts,
                (a, i, p) =>
                {
                    // Each row adds eleven parameters, one per listed column, suffixed with its
                    // index i, so row 3's id is Id_3 and rows in one statement don't collide.
                    p.Add($"Id_{i}", a.Id);
                    p.Add($"ProjectId_{i}", a.ProjectId);
                    p.Add($"AliasName_{i}", a.AliasName);
                    p.Add($"ApiKey_{i}", a.ApiKey);
                    p.Add($"Username_{i}", a.Username);
                    p.Add($"Email_{i}", a.Email);
                    p.Add($"PhoneNumber_{i}", a.PhoneNumber);
                    p.Add($"AccountType_{i}", a.AccountType);
                    p.Add($"IsActive_{i}", a.IsActive);
                    p.Add($"CreatedAt_{i}", a.CreatedAt);
                    p.Add($"UpdatedAt_{i}", a.UpdatedAt);
                },
                1000), false);
    }

    /// <summary>
    /// Updates the account async.
    /// </summary>
    /// <param name="account">The account.</param>
    public async Task<int> UpdateAccountAsync(AccountEntity account)
    {
        // Every column except Id and CreatedAt is overwritten, so callers must pass a fully
        // populated entity or the other fields are cleared.
        string query = @"
            UPDATE Account
            SET ProjectId = @ProjectId, AliasName = @AliasName, ApiKey = @ApiKey, Username = @Username, Email = @Email, PhoneNumber = @PhoneNumber, AccountType = @AccountType, IsActive = @IsActive, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";

        return await _unitOfWork.WriteAsync(async transaction =>
        {
            // Returns 0 when no account has the given Id.
            return await transaction.ExecuteAsync(query, account);
        }, false);
    }

    /// <summary>
    /// Deletes the account async.
    /// </summary>
    /// <param name="id">The id.</param>
    public async Task<int> DeleteAccountAsync(string id)
    {
        string query = @"DELETE FROM Account WHERE Id = @Id";

        return await _unitOfWork.WriteAsync(async transaction =>
        {
            // Returns 0 when nothing matched the id.
            return await transaction.ExecuteAsync(query, new { Id = id });
        }, false);
    }

    /// <summary>
    /// Gets the account by pseudo async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="pseudo">The pseudo.</param>
    public async Task<AccountEntity> GetAccountByPseudoAsync(string projectId, string pseudo)
    {
        return await _unitOfWork.ReadAsync<AccountEntity>(async transaction =>
        {
            // Pseudo is tested against username, email, phone and API key, so any one of the four
            // identifies the account.
            string query = @"
                SELECT a.*, p.Name AS ProjectName
                FROM Account a
                JOIN Project p ON a.ProjectId = p.Id";

            // Conditionally add projectId filtering
            if(projectId.IsValidStr())
            {
                // Email is lowercased on both sides; the other three identifiers are matched
                // exactly as stored.
                query += " WHERE a.ProjectId = @ProjectId AND (a.Username = @Pseudo OR LOWER(a.Email) = LOWER(@Pseudo) OR a.PhoneNumber = @Pseudo OR a.ApiKey = @Pseudo)";
                return await transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { ProjectId = projectId, Pseudo = pseudo });
            }
            else
            {
                // Without a usable project id the search spans all projects; with no ORDER BY, if
                // several accounts match, which one comes back is not specified.
                query += " WHERE a.Username = @Pseudo OR LOWER(a.Email) = LOWER(@Pseudo) OR a.PhoneNumber = @Pseudo OR a.ApiKey = @Pseudo";
                return await transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { Pseudo = pseudo });
            }
        });
    }

    /// <summary>Checks the account existence async.</summary>
    /// <param name="account">The account.</param>
    public async Task<bool> CheckAccountExistAsync(AccountEntity account)
    {
        // True when any account in the same project shares at least one of username, email, phone
        // number or API key with the given entity.
        return await _unitOfWork.ReadAsync(async transaction =>
        {
            string query = @"
                SELECT a.*, p.Name AS ProjectName
                FROM Account a
                JOIN Project p ON a.ProjectId = p.Id
                WHERE a.ProjectId = @ProjectId AND (a.Username = @Username OR LOWER(a.Email) = LOWER(@Email) OR a.PhoneNumber = @PhoneNumber OR a.ApiKey = @ApiKey)";

            // Parameters bind from the entity's properties; a null identifier compares with =
            // NULL, which never matches, so only non-null fields can cause a hit.
            var accountCurrent = await transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, account);

            // Only existence matters; the loaded row and its ProjectName are discarded.
            return accountCurrent is not null;
        });
    }

    /// <summary>
    /// Receives the four raw columns from the composite-id query; they are nullable because any of
    /// them may be NULL in the Account table.
    /// </summary>
    private sealed class AccountCompositeIdRow
    {
        public string? Username { get; set; }

        public string? ApiKey { get; set; }

        public string? Email { get; set; }

        public string? PhoneNumber { get; set; }
    }
}
