/*
 * Maps a project row joined with an account type to a project-link response, converting the
 * account type with AsTyped.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Mapper;

using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiProjectLinkMapperCase : IMapperFromCase<ApiProjectLinkResponse, ProjectWithAccountTypeEntity>
{
    /// <summary>
    /// Metadata is stored as JSON text and parsed into a JsonElement. Null stays null, and text
    /// that isn't valid JSON makes JsonSerializer throw.
    /// </summary>
    public ApiProjectLinkResponse MapFromModel(ProjectWithAccountTypeEntity entity, object? context)
    {
        return new ApiProjectLinkResponse
        {
            Id = entity.Id,
            Description = entity.Description,
            IsActive = entity.IsActive,
            Name = entity.Name,
            AccountType = entity.AccountType.AsTyped<AuthApiAccountType>(),
            Metadata = entity.Metadata != null ? JsonSerializer.Deserialize<JsonElement>(entity.Metadata) : null
        };
    }
}
