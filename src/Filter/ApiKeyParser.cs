/*
 * Takes the token as-is from the x-api-key header; success also requires the value to pass
 * IsValidStr.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Filter
{
    internal static class ApiKeyParser
    {
        public static bool GetToken(AuthorizationFilterContext context, [NotNullWhen(true)] out string? apiToken)
        {
            apiToken = null;
            if (!context.HttpContext.Request.Headers.TryGetValue("x-api-key", out StringValues apiKey)) return false;

            // StringValues converts implicitly to string, so several header values arrive as one
            // joined string.
            apiToken = apiKey;
            return apiToken.IsValidStr();
        }
    }
}
