/*
 * Authenticates a request by trying each configured credential scheme in turn, then resolving the
 * caller's account metadata from the token and storing both on the HttpContext. The first scheme
 * whose parser succeeds wins; no token or unresolved metadata ends the request as forbidden, and a
 * missing resolver service as fatal. As an authorization filter it runs before action filters such
 * as the permission attributes.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Core.Extensions;
using Jalvavik.Api.Core.Filters;
using Jalvavik.Api.Core.Response;
using Jalvavik.Localization;
using Jalvavik.Monitoring;

namespace Jalvavik.Api.Auth.Identity.Filter
{

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class AuthCredsFilterAttribute : ApiContextFilterAttribute
    {

        /// <summary>
        /// Order matters: schemes are tried in the order passed to the constructor.
        /// </summary>
        readonly ApiAuthScheme[] _supportedSchemes;
        public AuthCredsFilterAttribute(params ApiAuthScheme[] supportedSchemes)
        {
            _supportedSchemes = supportedSchemes;
        }


        private bool TryGetToken(AuthorizationFilterContext context, ApiAuthScheme scheme, [NotNullWhen(true)] out string? apiToken)
        {
            apiToken = null;
            // Unknown scheme values yield false and fall through to the next scheme.
            return scheme switch
            {
                ApiAuthScheme.ApiToken => ApiTokenParser.GetToken(context, out apiToken),
                ApiAuthScheme.ApiKey => ApiKeyParser.GetToken(context, out apiToken),
                ApiAuthScheme.Basic => ApiBasicCredsParser.GetToken(context, out apiToken),
                ApiAuthScheme.OAuth1 => ApiOAuth1CredsParser.GetToken(context, out apiToken),
                _ => false
            };
        }

        private bool ShouldSkip(AuthorizationFilterContext context)
        {
            // Exact type comparison, so a subclass of AllowAnonymousAttribute does not trigger the
            // skip; EndpointMetadata holds both controller- and action-level attributes.
            return context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(AllowAnonymousAttribute));
        }

        public override async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            await base.OnAuthorizationAsync(context);
            if (ShouldSkip(context)) return;

            string? apiToken = null;
            // Each failing parser leaves apiToken null, so after the loop it holds a value only if
            // some scheme succeeded; with no schemes configured every non-anonymous request is
            // forbidden.
            foreach (var scheme in _supportedSchemes)
            {
                if (TryGetToken(context, scheme, out apiToken))
                {
                    MonitoringLogContext.PushProperty("x-auth-scheme", scheme);
                    MonitoringService.Instance.AddTraceTag("x-auth-scheme", scheme);
                    break;
                }
            } 

            if (!apiToken.IsValidStr())
            {
                context.Result = ApiControllerResponses.ForbiddenResponse("AuthCredsFilterAttribute.InvalidAccessCreds".Translate());
                return;
            }

            var metadataResolver = context.HttpContext.RequestServices.GetService<IApiMetadataResolver>();
            if (metadataResolver == null)
            {
                context.Result = ApiControllerResponses.FatalResponse("AuthCredsFilterAttribute.FatalError".Translate());
                return;
            }

            // The resolver returns either metadata or, when that is null, a message used as the
            // forbidden response body.
            var (metaData, message) = await metadataResolver.ResolveMetadataAsync(apiToken);


            if (metaData == null)
            {
                context.Result = ApiControllerResponses.ForbiddenResponse(message!);
                return;
            }

            MonitoringLogContext.PushProperties(
                ("x-auth-account-id", metaData.AccountId),
                ("x-auth-account-type", metaData.AccountType)
            );
            MonitoringService.Instance.AddTraceTags(
                ("x-auth-account-id", metaData.AccountId),
                ("x-auth-account-type", metaData.AccountType)
            );
            // Later filters read the account metadata and token from the HttpContext, and they are
            // set here only once every check above has passed.
            context.HttpContext.SetContextMetaData(metaData);
            context.HttpContext.SetRequestToken(apiToken);
        }
    }


}
