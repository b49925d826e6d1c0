/*
 * Registers the auth API's mapping cases on TypeMapperOptions as one extension method, pairing DTO
 * types with entity types through a case object each.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;
using Jalvavik.Core.Mapper.Dependency;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper
{
    internal static class AuthMapperCasesInjector
    {
        /// <summary>
        /// Three calls pass a request type, a response type and an entity type. The other five pass
        /// one DTO type and an entity type. Adding a new mapping means adding one AddCase line here
        /// with its case class.
        /// </summary>
        public static void AddAuthApiMapperCases(this TypeMapperOptions mapperOptions)
        {
            mapperOptions.AddCase<ApiProjectRequest, ApiProjectResponse, ProjectEntity>(new ApiProjectMapperCase());
            mapperOptions.AddCase<ApiProjectLinkResponse, ProjectWithAccountTypeEntity>(new ApiProjectLinkMapperCase());
            mapperOptions.AddCase<ApiWorkspaceRequest, ApiWorkspaceResponse, WorkspaceEntity>(new ApiWorkspaceMapperCase());
            mapperOptions.AddCase<ApiAccountRequest, ApiAccountResponse, AccountEntity>(new ApiAccountMapperCase());
            mapperOptions.AddCase<ApiAccountWithLinksResponse, AccountWithLinksEntity>(new ApiAccountWithLinksMapperCase());
            mapperOptions.AddCase<ApiCreateAccountRequest, AccountEntity>(new ApiCreateAccountMapperCase());
            mapperOptions.AddCase<ApiAccessTokenResponse, AccessTokenEntity>(new ApiTokenMapperCase());
            mapperOptions.AddCase<ApiStatsResponse, ApiStatsEntity>(new ApiStatsMapperCase());
        }
    }
}
