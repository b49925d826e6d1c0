/*
 * A read-only mapper that copies an access token entity's id, account id, device, expiry date and
 * token string unchanged into the API response.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiTokenMapperCase : IMapperFromCase<ApiAccessTokenResponse, AccessTokenEntity>
{
    public ApiAccessTokenResponse MapFromModel(AccessTokenEntity entity, object? context)
    {
        return new ApiAccessTokenResponse
        {
            Id = entity.Id,
            AccountId = entity.AccountId,
            Device = entity.Device,
            ExpiryDate = entity.ExpiryDate,
            Token = entity.Token
        };
    }
}
