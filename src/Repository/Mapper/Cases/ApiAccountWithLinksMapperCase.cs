/*
 * A read-only mapper from an account entity with its workspace links to a response. The account
 * fields are copied as in the plain account mapping, and each link becomes an
 * ApiWorkspaceLinkResponse holding its id, name and description.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Mapper;

using System.Linq;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiAccountWithLinksMapperCase : IMapperFromCase<ApiAccountWithLinksResponse, AccountWithLinksEntity>
{
    /// <summary>
    /// The links are copied into a list at mapping time, so an account with no links gives an empty
    /// list rather than a deferred query.
    /// </summary>
    public ApiAccountWithLinksResponse MapFromModel(AccountWithLinksEntity entity, object? context)
    {
        return new ApiAccountWithLinksResponse
        {
            AccountId = entity.Id,
            AccountType = entity.AccountType.AsTyped<AuthApiAccountType>(),
            IsActive = entity.IsActive,
            Email = entity.Email,
            Phone = entity.PhoneNumber,
            Username = entity.Username,
            ApiKey = entity.ApiKey,
            ApiKeyAlias = entity.AliasName,
            Project = entity.ProjectName,
            ProjectId = entity.ProjectId,
            LinkedWorkspaces = entity.WorkspaceLinks.Select(x => new ApiWorkspaceLinkResponse
            {
                WorkspaceId = x.WorkspaceId,
                WorkspaceName = x.WorkspaceName,
                WorkspaceDescription = x.WorkspaceDescription
            }).ToList()
        };
    }
}
