/*
 * Converts a stats entity into a two-level response of projects, each holding its workspaces, and
 * copies ids, names, active flags and account counts.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiStatsMapperCase : IMapperFromCase<ApiStatsResponse, ApiStatsEntity>
{
    public ApiStatsResponse MapFromModel(ApiStatsEntity entity, object? context)
    {
        // Both levels are turned into lists here, so the response holds finished lists rather than
        // deferred queries over the entity.
        var projects = entity.Projects.Select(ep => new ApiProjectStatsResponse
        {
            Id = ep.ProjectId,
            Name = ep.ProjectName,
            IsActive = ep.ProjectIsActive,
            AccountCount = ep.ProjectAccountCount,
            Workspaces = ep.Workspaces.Select(ew => new ApiWorkspaceStatsResponse
            {
                Id = ew.WorkspaceId,
                Name = ew.WorkspaceName,
                IsActive = ew.WorkspaceIsActive,
                AccountCount = ew.WorkspaceAccountCount
            }).ToList()
        }).ToList();

        return new ApiStatsResponse { Projects = projects };
    }
}
