/*
 * Fetches aggregated counts from the stats repository and maps them to the response DTO. A null
 * result from the repository yields NotFound with a translated message.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Repository;
using Enums = Jalvavik.Api.Core.Enums;
using Jalvavik.Core.Mapper;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using System.Threading.Tasks;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Services;

internal class ApiStatsService(ITypeMapper mapper, IApiStatsRepository statsRepository) : IApiStatsService
{
	public async Task<IApiResponse<ApiStatsResponse>> ApiGetCountsAsync()
	{
		var stats = await statsRepository.ApiGetCountsAsync();
		if (stats != null)
		{
			// The entity type is written as Identity.Entity.ApiStatsEntity because this file does
			// not import that namespace.
			var response = mapper.MapFromModel<ApiStatsResponse, Identity.Entity.ApiStatsEntity>(stats);
			return ApiResponseFactory.Create(Enums.ResponseErrorCode.Success, response);
		}
		return ApiResponseFactory.Create<ApiStatsResponse>(Enums.ResponseErrorCode.NotFound, TranslatorExtension.Translate("ApiStatsService.StatsNotFound"));
	}
}
