/*
 * Gates an action on named permissions after authentication: it reads the account metadata stored
 * on the HttpContext, maps the HTTP method to an action scope, and asks the subclass's
 * IsAllowedForPermissions for a decision. Every decision, allowed or denied, goes to the audit
 * publisher before a denial short-circuits the action with a forbidden result.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Jalvavik.Api.Audit;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Audit;
using Jalvavik.Api.Core.Response;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Filter
{
    /// <summary>
    /// AllowMultiple lets several instances stack; each checks its own permission list and any one
    /// denial stops the action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public abstract class BaseApiPermissionAttribute : ActionFilterAttribute
    {

        private readonly string[] _targetPermissions;

        public BaseApiPermissionAttribute(params string[] requiredPermissions)
        {
            _targetPermissions = requiredPermissions;
        }

        public IReadOnlyList<string> RequiredPermissions => _targetPermissions;

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            base.OnActionExecuting(context);

            // A missing item, or one that is not IAuthContextMetaData, produces a fatal response
            // rather than forbidden.
            var metaData = context.HttpContext.Items["ContextMetaData"] as IAuthContextMetaData;
            if (metaData != null)
            {
                // A method with no mapped scope also ends in a fatal response.
                var actionScope = ApiPermissionActionScopes.FromHttpMethod(context.HttpContext.Request.Method);
                if (actionScope == null)
                {
                    context.Result = ApiControllerResponses.FatalResponse("BaseApiPermissionAttribute.UnexpectedHttpMethodCall".Translate());
                    return;
                }
                var (isAllowed, message) = IsAllowedForPermissions(metaData, _targetPermissions, actionScope);

                // The audit call comes before the result is set, so denials are recorded though
                // the action never runs; permissions are comma-joined and reason is set only on
                // denial.
                AuthAuditPublisher.TryPublish(
                    AuditService.Instance,
                    "permission_decision",
                    AuditEventCategory.Access,
                    metaData: metaData,
                    permission: string.Join(",", _targetPermissions),
                    decision: isAllowed ? AuditDecision.Allowed : AuditDecision.Denied,
                    reason: isAllowed ? null : message,
                    tags: BuildPermissionTags(context, actionScope));

                if (!isAllowed)
                {
                    context.Result = ApiControllerResponses.ForbiddenResponse(message!);
                    return;
                }
            }
            else
            {
                context.Result = ApiControllerResponses.FatalResponse("BaseApiPermissionAttribute.InvalidMetadata".Translate());
                return;
            }
        }

        /// <summary>
        /// Tags carry the derived action scope next to the raw method and path, with an empty
        /// string when the path has no value.
        /// </summary>
        private static Dictionary<string, string> BuildPermissionTags(ActionExecutingContext context, string actionScope)
        {
            var request = context.HttpContext.Request;
            return new Dictionary<string, string>
            {
                ["action_scope"] = actionScope,
                ["http_method"] = request.Method,
                ["path"] = request.Path.Value ?? string.Empty
            };
        }

        protected abstract (bool isAllowed, string message) IsAllowedForPermissions(IAuthContextMetaData metaData, string[] targetPermissions, string actionScope);
    }
}
