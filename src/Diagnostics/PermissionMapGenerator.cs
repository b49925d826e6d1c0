/*
 * Reflects over the included controllers and lists each action with its route, HTTP method, action
 * scope and permission requirement. It then inverts that list into a map from permission claim to
 * actions. ScanActions emits one entry per permission attribute in effect, or a single entry with
 * no claims. GenerateByPermission then files each entry under every claim it lists, so one action
 * can appear under many keys. No state is kept between calls.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;

using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Controllers;

using System.Reflection;

namespace Jalvavik.Api.Auth.Identity.Diagnostics;

/// <summary>
/// A single endpoint action with its effective route and permission requirement.
/// </summary>
public sealed class PermissionMapAction
{
    public required string Controller { get; init; }
    public required string Action { get; init; }
    public required string HttpMethod { get; init; }
    /// <summary>
    /// Holds the scope from ApiPermissionActionScopes.FromHttpMethod, or "?" when that returns
    /// null.
    /// </summary>
    public required string ActionScope { get; init; }
    public required string Route { get; init; }
    /// <summary>
    /// None when no attribute applies, OneOf for ApiRequireOneOfPermissionAttribute, and RequireAll
    /// for any other permission attribute.
    /// </summary>
    public required PermissionRequirementKind RequirementKind { get; init; }
    public required IReadOnlyList<string> RequiredPermissions { get; init; }
}

/// <summary>
/// Generates the reverse of the declarative permission design: for every claim,
/// the endpoints that require it. Actions without any permission attribute are
/// grouped under the "(none)" key.
/// </summary>
public static class PermissionMapGenerator
{
    /// <summary>
    /// Because keys are compared ordinally, this key collides only with a claim spelled exactly
    /// "(none)".
    /// </summary>
    private const string NoPermissionKey = "(none)";

    /// <summary>
    /// Groups all known API actions by the permission claim they require.
    ///
    /// A single action can appear under multiple keys, as soon as its declaration
    /// enforces several permissions.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<PermissionMapAction>> GenerateByPermission()
    {
        // With the ordinal comparer, claims that differ only in case become separate keys.
        Dictionary<string, List<PermissionMapAction>> byPermission = new Dictionary<string, List<PermissionMapAction>>(StringComparer.Ordinal);

        foreach (PermissionMapAction action in ScanActions())
        {
            // An entry with an empty claim list goes under "(none)", whether it has no attribute
            // or an attribute with no claims.
            if (action.RequiredPermissions.Count == 0)
            {
                AddTo(byPermission, NoPermissionKey, action);
                continue;
            }

            // With claims [A, B], the same entry is added to both the A and B lists; a claim
            // repeated within one entry adds it twice to that list.
            foreach (string claim in action.RequiredPermissions)
            {
                AddTo(byPermission, claim, action);
            }
        }

        // Only the dictionary is new; each value is the same list object, typed as read-only.
        return byPermission.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<PermissionMapAction>)kv.Value);
    }

    /// <summary>
    /// Scans all known API actions and returns one entry per effective permission set.
    ///
    /// A definition attribute overrides the need for permissions on the class level (See <see cref="BaseApiPermissionAttribute"/>).
    /// </summary>
    public static IReadOnlyList<PermissionMapAction> ScanActions()
    {
        List<PermissionMapAction> actions = new List<PermissionMapAction>();

        foreach (TypeInfo controllerType in ApiControllerExclusionFeatureProvider.IncludedControllers)
        {
            string routePrefix = GetRoutePrefix(controllerType);
            // Passing true also collects permission attributes declared on base controller
            // classes.
            BaseApiPermissionAttribute[] classPermissions = [.. controllerType.GetCustomAttributes(typeof(BaseApiPermissionAttribute), true).Cast<BaseApiPermissionAttribute>()];

            // DeclaredMethods skips inherited methods, so actions defined only on a base
            // controller are not listed.
            foreach (MethodInfo method in controllerType.DeclaredMethods)
            {
                // Property accessors and operators are special names, and they are skipped
                // together with static and non-public methods.
                if (!method.IsPublic || method.IsSpecialName || method.IsStatic)
                    continue;

                // Only methods carrying an HTTP method attribute count as actions; if there are
                // several, the first one found is used.
                IActionHttpMethodProvider? httpMethodProvider = method.GetCustomAttributes(true).OfType<IActionHttpMethodProvider>().FirstOrDefault();

                if (httpMethodProvider is null)
                    continue;

                // Only the first method of the attribute is reported, so an attribute allowing
                // several verbs yields one entry.
                string httpMethod = httpMethodProvider.HttpMethods.First();
                string actionScope = ApiPermissionActionScopes.FromHttpMethod(httpMethod) ?? "?";

                // The template comes from the same attribute; when it is null or empty, the route
                // is just the controller prefix.
                string? actionTemplate = (httpMethodProvider as IRouteTemplateProvider)?.Template;
                string route = CombineRoute(routePrefix, actionTemplate);

                BaseApiPermissionAttribute[] methodPermissions = [.. method.GetCustomAttributes(typeof(BaseApiPermissionAttribute), true).Cast<BaseApiPermissionAttribute>()];
                // Method attributes replace class attributes entirely. For example, a class
                // requiring Projects with a method requiring Accounts gives Accounts only.
                BaseApiPermissionAttribute[] permissions = methodPermissions.Length > 0 ? methodPermissions : classPermissions;

                if (permissions.Length == 0)
                {
                    actions.Add(new PermissionMapAction
                    {
                        Controller = controllerType.Name,
                        Action = method.Name,
                        HttpMethod = httpMethod,
                        ActionScope = actionScope,
                        Route = route,
                        RequirementKind = PermissionRequirementKind.None,
                        RequiredPermissions = Array.Empty<string>()
                    });
                    continue;
                }

                // Each attribute becomes its own entry, so two attributes on one method give two
                // entries with the same route.
                foreach (BaseApiPermissionAttribute permission in permissions)
                {
                    actions.Add(new PermissionMapAction
                    {
                        Controller = controllerType.Name,
                        Action = method.Name,
                        HttpMethod = httpMethod,
                        ActionScope = actionScope,
                        Route = route,
                        RequirementKind = permission is ApiRequireOneOfPermissionAttribute
                            ? PermissionRequirementKind.OneOf
                            : PermissionRequirementKind.RequireAll,
                        RequiredPermissions = permission.RequiredPermissions
                    });
                }
            }
        }

        return actions;
    }

    private static void AddTo(Dictionary<string, List<PermissionMapAction>> map, string key, PermissionMapAction action)
    {
        if (!map.TryGetValue(key, out List<PermissionMapAction>? list))
        {
            list = new List<PermissionMapAction>();
            map[key] = list;
        }

        list.Add(action);
    }

    /// <summary>
    /// Walks from the controller up through its base types, and the first RouteAttribute found
    /// wins. For example, "api/[controller]" on ApiAuthController becomes "api/ApiAuth"; with no
    /// attribute the prefix is empty.
    /// </summary>
    private static string GetRoutePrefix(TypeInfo controllerType)
    {
        for (Type? t = controllerType; t is not null; t = t.BaseType)
        {
            // Passing false for inherit limits each lookup to one level, so the nearest
            // declaration is found first.
            RouteAttribute? route = t.GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>().FirstOrDefault();
            if (route is not null)
            {
                string controllerName = controllerType.Name.EndsWith("Controller", StringComparison.Ordinal)
                    ? controllerType.Name[..^"Controller".Length]
                    : controllerType.Name;

                return route.Template.Replace("[controller]", controllerName, StringComparison.OrdinalIgnoreCase);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Joins with exactly one slash, so "api/auth/" and "/login" give "api/auth/login". Tokens
    /// other than [controller] are left unchanged.
    /// </summary>
    private static string CombineRoute(string prefix, string? actionTemplate)
    {
        if (string.IsNullOrEmpty(actionTemplate))
            return prefix;

        return string.IsNullOrEmpty(prefix)
            ? actionTemplate
            : prefix.TrimEnd('/') + "/" + actionTemplate.TrimStart('/');
    }
}
