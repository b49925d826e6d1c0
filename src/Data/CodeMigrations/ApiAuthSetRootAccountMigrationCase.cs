/*
 * Promotes the configured default account to the root account type as a code-driven migration
 * step. It resolves the auth configurator and the account and project repositories from the scoped
 * provider. It then finds the default project by name, finds the account by pseudo within that
 * project, reloads it by id, sets its type to the root value and saves it. Each repository call
 * blocks on Result, and a missing record or a zero update count throws.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.CodeMigrations;

internal class ApiAuthSetRootAccountMigrationCase : IApiCodeMigrationCase
{
    public string Key => "20260411000001_set_root_account";

    public void ExecuteMigration(IServiceProvider scopedProvider)
    {
        IApiAuthConfigurator apiAuthConfigurator = scopedProvider.GetRequiredService<IApiAuthConfigurator>();
        IApiAccountRepository apiAccountRepository = scopedProvider.GetRequiredService<IApiAccountRepository>();
        IApiProjectRepository apiProjectRepository = scopedProvider.GetRequiredService<IApiProjectRepository>();

        string projectName = apiAuthConfigurator.DefaultAccount.Project.Name;
        string accountPseudo = apiAuthConfigurator.DefaultAccount.Account.GetPseudo();

        ProjectEntity? projectEntity = apiProjectRepository.GetProjectByNameAsync(projectName).Result;
        if (projectEntity is null) throw new InvalidDataException("Default project not found");
        // The pseudo lookup is limited to the default project's id, so an account with the same
        // pseudo in another project is never matched.
        AccountEntity? accountEntity = apiAccountRepository.GetAccountByPseudoAsync(projectEntity.Id, accountPseudo).Result;
        if (accountEntity is null) throw new InvalidDataException("Default account not found");

        AccountEntity accountData = apiAccountRepository.GetAccountByIdAsync(accountEntity.Id).Result
            ?? throw new InvalidDataException("Default account entity not found");
        accountData.AccountType = AuthApiAccountType.Root.Value;
        // An update count of zero means no row changed, and this is treated as a failure rather
        // than leaving the account non-root.
        if (apiAccountRepository.UpdateAccountAsync(accountData).Result == 0)
        {
            throw new InvalidOperationException("Failed to update default account type to root");
        }
    }
}
