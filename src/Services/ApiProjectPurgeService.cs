/*
 * Handles scheduled project purges. A request checks the project, stores a pending job whose due
 * time is now plus the configured per-project delay, deactivates the project and evicts its cached
 * auth entries; cancelling marks the job cancelled and restores the activation state remembered in
 * the job. On the runner side, GetDuePurgeProjectIdsAsync lists due project ids, and
 * ExecutePurgeAsync re-reads the pending job, collects member account ids, runs every registered
 * handler and then the repository delete, and marks the job completed. RecordFailureAsync counts a
 * failed attempt and keeps its error text. Every step finds its job through the pending-purge
 * lookup by project id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Enums = Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Utils;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Services;

/// <summary>
/// Requesting a purge deactivates the project and schedules a purge job. The runner executes due
/// jobs: it walks the <see cref="IApiProjectPurgeHandler"/> chain, removes the project's data via
/// the repository and marks the job completed. The job row is retained as the audit record.
/// </summary>
internal class ApiProjectPurgeService(
	ServiceConfiguratorProvider<IApiAuthConfigurator> authConfiguratorProvider,
	IApiProjectPurgeRepository purgeRepository,
	IApiProjectRepository projectRepository,
	IEnumerable<IApiProjectPurgeHandler> purgeHandlers,
	IApiMemoryCache<string, IAuthContextMetaData> metaDataCache,
	IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache)
	: IApiProjectPurgeService, IApiProjectPurgeRunner
{
	/// <summary>
	/// Cap on the characters stored in LastError; a 5000-character error text keeps only its first
	/// 2000.
	/// </summary>
	private const int MaxErrorLength = 2000;

	/// <summary>
	/// Resolved through the provider on each access; it supplies the protected default project name
	/// and the purge delay.
	/// </summary>
	private IApiAuthConfigurator AuthConfigurator => authConfiguratorProvider.GetInstance();

	//-----------------------

	#region IApiProjectPurgeService

	public async Task<IApiResponse<ApiProjectPurgeResponse>> RequestPurgeAsync(string projectId, string requestedByAccountId)
	{
		var project = await projectRepository.GetProjectByIdAsync(projectId);
		if (project == null)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiProjectService.ProjectNotFound"));

		// Compared by name with ordinal string equality, so a project whose name differs only in
		// case is not protected.
		if (project.Name == AuthConfigurator.DefaultAccount.Project.Name)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.ValidationForbidden, TranslatorExtension.Translate("ApiProjectPurgeService.CannotPurgeDefaultProject"));

		// A second request while a job is still pending is refused with a conflict instead of
		// adding another row.
		if (await purgeRepository.GetPendingPurgeAsync(projectId) != null)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.ValidationStateConflict, TranslatorExtension.Translate("ApiProjectPurgeService.PurgeAlreadyRequested"));

		// One timestamp feeds RequestedAt, UpdatedAt and the due time, so they agree; with a 7-day
		// delay, a request at time T gives PurgeAt T + 7 days.
		var now = DateTime.UtcNow;
		// WasActive keeps the pre-request activation state so that cancelling can put it back.
		var purge = new ProjectPurgeEntity
		{
			Id = Guid.NewGuid().ToString(),
			ProjectId = project.Id,
			ProjectName = project.Name,
			Status = "pending",
			RequestedByAccountId = requestedByAccountId,
			RequestedAt = now,
			PurgeAt = now + AuthConfigurator.GetProjectPurgeDelay(project.Name),
			WasActive = project.IsActive,
			Attempts = 0,
			LastError = null,
			CompletedAt = null,
			UpdatedAt = now
		};
		// The job row is written before the project is deactivated; if the update then fails, the
		// error answer rolls back the request's unit of work, the pending row with it.
		var succeeded = await purgeRepository.CreatePurgeAsync(purge) > 0;
		// An already inactive project needs no update, so success then rests on the job insert
		// alone.
		if (succeeded && project.IsActive)
		{
			project.IsActive = false;
			project.UpdatedAt = now;
			succeeded = await projectRepository.UpdateProjectAsync(project) > 0;
		}

		if (!succeeded)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.InternalError, TranslatorExtension.Translate("ApiProjectPurgeService.FailedToUpdatePurge"));

		// The deactivation must take effect immediately, so evict the cached auth metadata/info.
		ApiProjectService.InvalidateAuthCachesForProject(metaDataCache, authInfoMemoryCache, project.Id);

		// The answer is built from the job entity just inserted, not re-read from storage.
		return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, ToResponse(purge));
	}

	/// <summary>
	/// Only a pending job can be cancelled; a completed or cancelled one yields NotFound.
	/// </summary>
	public async Task<IApiResponse<ApiProjectPurgeResponse>> CancelPurgeAsync(string projectId)
	{
		var purge = await purgeRepository.GetPendingPurgeAsync(projectId);
		if (purge == null)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiProjectPurgeService.NoPendingPurge"));

		var now = DateTime.UtcNow;
		purge.Status = "cancelled";
		purge.UpdatedAt = now;
		// The job is updated first, and the project restore below runs only if this update
		// succeeded.
		var updated = await purgeRepository.UpdatePurgeAsync(purge) > 0;

		//Restoring the prior state; the project is loaded here to detect whether an out-of-band
		//change already made the restore a no-op.
		var project = await projectRepository.GetProjectByIdAsync(projectId);
		// With WasActive true and the project now inactive, it is reactivated; if the project no
		// longer exists, the cancel still succeeds on the job update alone.
		if (updated && project != null && project.IsActive != purge.WasActive)
		{
			project.IsActive = purge.WasActive;
			project.UpdatedAt = now;
			updated = await projectRepository.UpdateProjectAsync(project) > 0;
		}

		if (!updated)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.InternalError, TranslatorExtension.Translate("ApiProjectPurgeService.FailedToUpdatePurge"));

		return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, ToResponse(purge));
	}

	public async Task<IApiResponse<ApiProjectPurgeResponse>> GetPurgeAsync(string projectId)
	{
		// Returns the latest job in any status, so completed and cancelled jobs are reported too.
		var purge = await purgeRepository.GetLatestPurgeAsync(projectId);
		if (purge == null)
			return ApiResponseFactory.Create<ApiProjectPurgeResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiProjectPurgeService.PurgeNotFound"));

		return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, ToResponse(purge));
	}

	#endregion //IApiProjectPurgeService

	//-----------------------

	#region IApiProjectPurgeRunner

	public async Task<IReadOnlyList<string>> GetDuePurgeProjectIdsAsync(int limit)
	{
		// Only project ids leave this method; ExecutePurgeAsync re-reads each pending job and
		// checks its due time again.
		var duePurges = await purgeRepository.GetDuePurgesAsync(DateTime.UtcNow, limit);
		return duePurges.Select(p => p.ProjectId).ToList();
	}

	public async Task<bool> ExecutePurgeAsync(string projectId)
	{
		var purge = await purgeRepository.GetPendingPurgeAsync(projectId);
		// Returning false instead of throwing lets the caller skip a job cancelled or finished
		// between listing and execution.
		if (purge == null || purge.PurgeAt > DateTime.UtcNow)
			return false; // already completed/cancelled/removed, or not yet due

		// The account ids must be read BEFORE the purge core removes the membership rows they
		// derive from.
		var context = new ApiProjectPurgeContext
		{
			ProjectId = purge.ProjectId,
			ProjectName = purge.ProjectName,
			AccountIds = await purgeRepository.GetProjectAccountIdsAsync(purge.ProjectId)
		};

		// Handlers run in the injected collection's order and before the core delete, so they
		// still see the project's rows; an exception from any of them propagates and leaves the
		// job pending.
		foreach (var handler in purgeHandlers)
			await handler.PurgeProjectDataAsync(context);

		await purgeRepository.DeleteProjectDataAsync(purge.ProjectId);

		var now = DateTime.UtcNow;
		purge.Status = "completed";
		// The successful run is counted as well; after two recorded failures, the job completes
		// with 3 attempts.
		purge.Attempts++;
		purge.LastError = null;
		purge.CompletedAt = now;
		purge.UpdatedAt = now;
		// The update result is not checked; true is returned once the data delete has run.
		await purgeRepository.UpdatePurgeAsync(purge);

		return true;
	}

	public async Task RecordFailureAsync(string projectId, string error)
	{
		// Without a pending job there is nothing to record the failure against.
		var purge = await purgeRepository.GetPendingPurgeAsync(projectId);
		if (purge == null)
			return;

		purge.Attempts++;
		// The range slice keeps the first 2000 characters of a longer message.
		purge.LastError = error.Length > MaxErrorLength ? error[..MaxErrorLength] : error;
		purge.UpdatedAt = DateTime.UtcNow;
		await purgeRepository.UpdatePurgeAsync(purge);
	}

	#endregion //IApiProjectPurgeRunner

	//-----------------------

	private static ApiProjectPurgeResponse ToResponse(ProjectPurgeEntity purge)
	{
		// Copies the job's fields except WasActive and UpdatedAt.
		return new ApiProjectPurgeResponse
		{
			Id = purge.Id,
			ProjectId = purge.ProjectId,
			ProjectName = purge.ProjectName,
			Status = purge.Status,
			RequestedByAccountId = purge.RequestedByAccountId,
			RequestedAt = purge.RequestedAt,
			PurgeAt = purge.PurgeAt,
			Attempts = purge.Attempts,
			LastError = purge.LastError,
			CompletedAt = purge.CompletedAt
		};
	}
}
