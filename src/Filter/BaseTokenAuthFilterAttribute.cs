using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Filters;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Filter;

/// <summary>
/// Abstract Class storing the logic of basic token authorisation. A token can be parsed from various formats/content types (header/query params,body/form)....
/// </summary>
public abstract class BaseTokenAuthFilterAttribute : ApiContextFilterAttribute
{
    /// <summary>
    /// Common logic for the token parsing and resolving works here. Retrievel of the token should be overrided in the extentended class
    /// </summary>
    /// <param name="context">request context</param>
    /// <param name="apiToken">Request's api-token</param>
    /// <returns>Whether a token was found</returns>
    protected abstract bool GetToken(AuthorizationFilterContext context, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string apiToken);

    /// <summary>
    /// Runs the base filter first, then skips anonymous endpoints, requires a token, resolves its
    /// metadata and stores it on the request; any failure sets context.Result and stops.
    /// </summary>
    public async override Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        await base.OnAuthorizationAsync(context);

        // Compares exact types, so a subclass of AllowAnonymousAttribute does not skip the token
        // check.
        if (context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(AllowAnonymousAttribute)))
        {
            return;
        }

        // A false return means no token was found in the request, so the caller gets Forbidden
        // rather than Unauthorized.
        if (!GetToken(context, out var apiToken))
        {
            context.Result = ApiControllerResponses.ForbiddenResponse("Access creds missing");
            return;
        }

        // Resolved per request from RequestServices, since an attribute instance cannot take
        // constructor injection.
        var tokenResolver = context.HttpContext.RequestServices.GetService<IApiMetadataResolver>();

        if (tokenResolver == null)
        {
            context.Result = ApiControllerResponses.FatalResponse("Fatal error, could not retrieve services, call support!");
            return;
        }
        
        var metadataResponse = await tokenResolver.ResolveMetadataAsync(apiToken);

        // Item1 null means the token is unknown; Item2 carries the reason shown to the caller.
        if (metadataResponse.Item1 == null)
        {
            context.Result = ApiControllerResponses.ForbiddenResponse(metadataResponse.Item2);
            return;
        }

        // Only reached when metadata resolved, so later code reading it can expect it set.
        context.HttpContext.SetContextMetaData(metadataResponse.Item1);
    }
}
