/*
 * Stops a controller or action with a forbidden response unless every listed feature is activated
 * in ApiAuthActivatedFeatures. Both constructors store the features as strings, so enum and string
 * arguments reach the same check.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ApiRequireFeatureAttribute : Attribute, IAuthorizationFilter
{
    private readonly string[] _requiredFeatures;
    
    public ApiRequireFeatureAttribute(params AuthFeatures[] requiredFeatures)
    {
        // Each enum value is kept as its name, the same form the string constructor stores
        // directly.
        _requiredFeatures = requiredFeatures.Select(x=>x.ToString()).ToArray();
    }
    
    ///<inheritdoc cref="ApiRequireFeatureAttribute.ApiRequireFeatureAttribute(AuthFeatures[])"/>
    public ApiRequireFeatureAttribute(params string[] requiredFeatures)
    {
        _requiredFeatures = requiredFeatures;
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // With an empty feature list the loop does nothing and the request is not blocked here.
        foreach (var requiredFeature in _requiredFeatures)
        {
            if (!ApiAuthActivatedFeatures.IsFeatureActivated(requiredFeature))
            {
                // The message lists every required feature, not only the disabled one, and the
                // early return skips the remaining checks.
                context.Result = ApiControllerResponses.ForbiddenResponse("ApiRequireFeatureAttribute.FeaturesAreDisabled".TranslateFmt(string.Join(" ", _requiredFeatures)));
                return;
            }
        }
    }
}
