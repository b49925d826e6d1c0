/*
 * Provides read, create, update, delete and activation changes for project records, mapping
 * between entities and response DTOs through the type mapper. Create and update first require the
 * metadata to be absent or a JSON object. Deleting a project and successfully deactivating one
 * evict its cached auth metadata and auth responses through a static helper, which the purge
 * service also calls so both paths evict the same entries. Repository results with more than zero
 * affected rows count as success.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Enums = Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Core.Mapper;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Services;

internal class ApiProjectService(
	ITypeMapper mapper,
	IApiProjectRepository projectRepository,
	IApiMemoryCache<string, IAuthContextMetaData> metaDataCache,
	IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache) : IApiProjectService
{
	// Deactivation must not wait for the cached entries to expire: every cached auth
	// metadata/response entry of the project is evicted.
	internal static void InvalidateAuthCachesForProject(
		IApiMemoryCache<string, IAuthContextMetaData> metaDataCache,
		IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache,
		string projectId)
	{
		// Predicate-based removal drops every cached entry whose ProjectId matches, whatever its
		// key.
		metaDataCache.Remove(x => x.ProjectId == projectId);
		authInfoMemoryCache.Remove(x => x.ProjectId == projectId);
	}

	public async Task<IApiListResponse<ApiProjectResponse>> ListAsync()
	{
		var entities = await projectRepository.GetAllProjectsAsync();
		// Maps the whole list; an empty repository result gives a successful empty list.
		var response = mapper.MapManyFromModels<ApiProjectResponse, ProjectEntity>(entities);

		return ApiResponseFactory.CreateListResponse(Enums.ResponseErrorCode.Success, response);
	}

	public async Task<IApiResponse<ApiProjectResponse>> GetProjectAsync(string name)
	{
		// Looks up by name, while GetProjectByIdAsync below looks up by id; both answer NotFound
		// on a miss.
		var entity = await projectRepository.GetProjectByNameAsync(name);
		if (entity == null)
			return ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiProjectService.ProjectNotFound"));
		
		var response = mapper.MapFromModel<ApiProjectResponse, ProjectEntity>(entity);
		return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, response);
	}

	public async Task<IApiResponse<ApiProjectResponse>> GetProjectByIdAsync(string id)
	{
		var entity = await projectRepository.GetProjectByIdAsync(id);
		if (entity == null)
			return ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiProjectService.ProjectNotFound"));

		var response = mapper.MapFromModel<ApiProjectResponse, ProjectEntity>(entity);
		return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, response);
	}

	public async Task<IApiResponse<ApiProjectResponse>> CreateProjectAsync(ApiProjectRequest request)
	{
		// Validation runs before any repository call, so invalid metadata writes nothing.
		if (!IsValidMetadata(request.Metadata))
			return ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.ValidationFailure, TranslatorExtension.Translate("ApiProjectService.InvalidMetadata"));

		var resultEntity = mapper.MapToModel<ApiProjectRequest, ProjectEntity>(request);
		var affectedRows = await projectRepository.CreateProjectAsync(resultEntity);
		
		// The response is mapped from the entity handed to the repository, so values it sets
		// during the insert appear in the answer.
		return affectedRows > 0
			? ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, mapper.MapFromModel<ApiProjectResponse, ProjectEntity>(resultEntity))
			: ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.InternalError);
	}

	public async Task<IApiResponseMessage> DeleteProjectAsync(string id)
	{
		var affectedRows = await projectRepository.DeleteProjectAsync(id);
		// Caches are evicted only when a row was actually deleted.
		if (affectedRows > 0)
			InvalidateAuthCachesForProject(metaDataCache, authInfoMemoryCache, id);
		return ApiResponseFactory.Create(affectedRows > 0 ? Enums.ResponseErrorCode.Success : Enums.ResponseErrorCode.InternalError);
	}
	
	public async Task<IApiResponseMessage> SetProjectActivationStateAsync(string id, bool isActive)
	{
		var project = await projectRepository.GetProjectByIdAsync(id);
		if (project != null)
		{
			project.IsActive = isActive;
			project.UpdatedAt = DateTime.Now;
			var affectedRows = await projectRepository.UpdateProjectAsync(project);
			// Only a successful deactivation needs the caches cleared (a failed or re-activating
			// update must leave valid cache entries untouched).
			if (affectedRows > 0 && !isActive)
				InvalidateAuthCachesForProject(metaDataCache, authInfoMemoryCache, id);
			return ApiResponseFactory.Create(affectedRows > 0 ? Enums.ResponseErrorCode.Success : Enums.ResponseErrorCode.InternalError);
		}
		
		// A missing project is answered with the not-found message under the InternalError code.
		return ApiResponseFactory.Create(Enums.ResponseErrorCode.InternalError, TranslatorExtension.Translate("ApiProjectService.ProjectNotFound"));
	}
	
	public async Task<IApiResponse<ApiProjectResponse>> UpdateProjectAsync(string id, ApiProjectRequest request)
	{
		if (!IsValidMetadata(request.Metadata))
			return ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.ValidationFailure, TranslatorExtension.Translate("ApiProjectService.InvalidMetadata"));

		var currentProject = await projectRepository.GetProjectByIdAsync(id);
		if (currentProject != null)
		{
			// Name and Description are replaced with the request values as given, and absent
			// metadata clears the stored value; metadata {"a":1} is stored as its serialized JSON
			// text.
			currentProject.Description = request.Description;
			currentProject.Name = request.Name;
			currentProject.Metadata = request.Metadata.HasValue ? JsonSerializer.Serialize(request.Metadata.Value) : null;
			currentProject.UpdatedAt = DateTime.Now;

			var affectedRows = await projectRepository.UpdateProjectAsync(currentProject);

			return affectedRows > 0
				? ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, mapper.MapFromModel<ApiProjectResponse, ProjectEntity>(currentProject))
				: ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.InternalError);
		}

		return ApiResponseFactory.Create<ApiProjectResponse>(Enums.ResponseErrorCode.InternalError, TranslatorExtension.Translate("ApiProjectService.ProjectNotFound"));
	}

	/// <summary>
	/// Metadata must be a JSON object or absent/null.
	/// </summary>
	private static bool IsValidMetadata(JsonElement? metadata)
	{
		// Absent metadata gives true, {"x":1} gives true, and [1,2] or "text" give false.
		return !metadata.HasValue || metadata.Value.ValueKind == JsonValueKind.Object;
	}
}
