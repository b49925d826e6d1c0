/*
 * Builds a new account entity from a create-account request with these defaults: a fresh GUID id,
 * an active Standard type, empty project fields and no API key. Contact fields are trimmed, email
 * is also lower-cased, and timestamps use local time.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiCreateAccountMapperCase : IMapperToCase<ApiCreateAccountRequest, AccountEntity>
{
    public AccountEntity MapToModel(ApiCreateAccountRequest request, object? context)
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
