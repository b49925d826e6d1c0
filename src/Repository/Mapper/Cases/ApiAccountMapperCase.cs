/*
 * Maps between account entities, account requests and account responses. Reading copies the stored
 * fields and converts the stored account type with AsTyped. Writing builds a new active Standard
 * account with a fresh GUID id.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiAccountMapperCase : IBidirectionalMapperCase<ApiAccountRequest, ApiAccountResponse, AccountEntity>
{
    public ApiAccountResponse MapFromModel(AccountEntity entity, object? context)
    {
        return new ApiAccountResponse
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
            ProjectId = entity.ProjectId
        };
    }

    public AccountEntity MapToModel(ApiAccountRequest request, object? context)
    {
        return new AccountEntity
        {
            Id = Guid.NewGuid().ToString(),
            ProjectId = string.Empty,
            ProjectName = string.Empty,
            Email = request.Email?.Trim().ToLowerInvariant(),
            PhoneNumber = request.Phone?.Trim(),
            ApiKey = null,
            AliasName = null,
            Username = request.Username?.Trim(),
            AccountType = AuthApiAccountType.Standard.Value,
            IsActive = true,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };
    }
}
