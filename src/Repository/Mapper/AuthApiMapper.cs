/*
 * Builds an API mapper that, when constructed, hands seven case objects to the base mapper's
 * AddCase: projects, workspaces, accounts, accounts with links, account creation, tokens and
 * stats.
 */
using Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper
{
    class AuthApiMapper : Core.ApiMapper.BaseApiMapper
    {
        public AuthApiMapper()
        {
            AddCase(new ApiProjectMapperCase());
            AddCase(new ApiWorkspaceMapperCase());
            AddCase(new ApiAccountMapperCase());
            AddCase(new ApiAccountWithLinksMapperCase());
            AddCase(new ApiCreateAccountMapperCase());
            AddCase(new ApiTokenMapperCase());
            AddCase(new ApiStatsMapperCase());
        }
    }
}
