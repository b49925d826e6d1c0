/*
 * Action filter that lets a method run only when the metadata stored in HttpContext.Items under
 * "ContextMetaData" marks the caller as an API admin; a missing or differently typed item counts
 * as not admin.
 */
using Jalvavik.Api.Auth.Identity;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Jalvavik.Api.Auth.Identity.Attribute
{
    [AttributeUsage(AttributeTargets.Method,
    AllowMultiple = false)]
    public class ApiAdminAuthorization : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            base.OnActionExecuting(context);

            // Get the context metadata
            var metaData = context.HttpContext.Items["ContextMetaData"] as AuthContextMetaData;

            // Verify admin access level
            var authorized = metaData != null ? metaData.IsApiAdmin : false;
            if (!authorized)
            {
                // Setting Result short-circuits the pipeline, so the action never executes.
                context.Result = ApiControllerResponses.UnauthorizedResponse("Invalid Access level");
                return;
            }
        }
    }
}
