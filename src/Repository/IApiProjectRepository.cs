using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiProjectRepository
/// </summary>
internal interface IApiProjectRepository
{
    /// <summary>
    /// Projects are the top scope; accounts and workspaces are filtered by ProjectId.
    /// </summary>
    Task<IEnumerable<ProjectEntity>> GetAllProjectsAsync();
    /// <summary>
    /// One row per project and account type held by an account with this email.
    /// </summary>
    Task<IEnumerable<ProjectWithAccountTypeEntity>> GetProjectsByAccountEmailAsync(string email);
    /// <summary>
    /// Returns the first project with this name, so if names repeat only one of them is found.
    /// </summary>
    Task<ProjectEntity?> GetProjectByNameAsync(string name);
    Task<ProjectEntity?> GetProjectByIdAsync(string id);
    Task<int> CreateProjectAsync(ProjectEntity project);
    Task<int> UpdateProjectAsync(ProjectEntity project);
    Task<int> DeleteProjectAsync(string id);
}
