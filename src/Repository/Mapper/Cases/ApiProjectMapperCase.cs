/*
 * Maps projects both ways. Metadata is JSON text in the entity and a JsonElement in the API.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Core.Mapper;

using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiProjectMapperCase : IBidirectionalMapperCase<ApiProjectRequest, ApiProjectResponse, ProjectEntity>
{
    /// <summary>
    /// Null metadata stays null, and any other text is parsed by JsonSerializer, which throws if
    /// the text is not valid JSON.
    /// </summary>
    public ApiProjectResponse MapFromModel(ProjectEntity entity, object? context)
    {
        return new ApiProjectResponse
        {
            Id = entity.Id,
            Description = entity.Description,
            IsActive = entity.IsActive,
            Name = entity.Name,
            Metadata = entity.Metadata != null ? JsonSerializer.Deserialize<JsonElement>(entity.Metadata) : null
        };
    }

    /// <summary>
    /// A new project gets a fresh GUID id, starts active and takes local timestamps. Metadata is
    /// serialized from the element's value, and a null request value stays null in the entity.
    /// </summary>
    public ProjectEntity MapToModel(ApiProjectRequest request, object? context)
    {
        return new ProjectEntity
        {
            Id = Guid.NewGuid().ToString(),
            Name = request.Name,
            Description = request.Description,
            IsActive = true,
            Metadata = request.Metadata != null ? JsonSerializer.Serialize(request.Metadata.Value) : null,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };
    }
}
