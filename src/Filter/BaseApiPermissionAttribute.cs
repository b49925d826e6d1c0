using Microsoft.AspNetCore.Mvc.Filters;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Filter
{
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

            var metaData = context.HttpContext.Items["ContextMetaData"] as IAuthContextMetaData;
            if (metaData != null)
            {
                var actionScope = ApiPermissionActionScopes.FromHttpMethod(context.HttpContext.Request.Method);
                if (actionScope == null)
                {
                    context.Result = ApiControllerResponses.FatalResponse("BaseApiPermissionAttribute.UnexpectedHttpMethodCall");
                    return;
                }
                var (isAllowed, allowanceTimeOp) = IsAllowedForPermissions(metaData, _targetPermissions, actionScope);
                if (!isAllowed)
                {
                    context.Result = ApiControllerResponses.ForbiddenResponse(allowanceTimeOp!);
                    return;
                }
            }
            else
            {
                context.Result = ApiControllerResponses.FatalResponse("BaseApiPermissionAttribute.InvalidMetadata".Translate());
                return;
            }
        }

        protected abstract (bool, string?) IsAllowedForPermissions(IAuthContextMetaData metaData, string[] targetPermissions, string actionScope);
    }
}
