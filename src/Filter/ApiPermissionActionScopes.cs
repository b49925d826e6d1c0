namespace Jalvavik.Api.Auth.Identity.Filter;

/// <summary>
/// Maps an HTTP request / controller action to a permission action scope,e.g "R","C","U","D" to compare against a permission e.g "MyProject.MyPermission.CUD"
/// </summary>
internal static class ApiPermissionActionScopes
{
    /// <summary>
    /// The match is case-sensitive, so only uppercase method names map to a scope. Both POST and
    /// PUT count as create. Other methods such as HEAD or OPTIONS give null.
    /// </summary>
    internal static string? FromHttpMethod(string httpMethod)
    {
        return httpMethod switch
        {
            "POST" => "C",
            "PUT" => "C",
            "GET" => "R",
            "PATCH" => "U",
            "DELETE" => "D",
            _ => null
        };
    }
}
