/*
 * Reads Basic credentials from the Authorization header and accepts them when the secret equals
 * the hash derived from the key, yielding the key as the token; GetCredentials only decodes and
 * splits.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Core.Extensions;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Jalvavik.Api.Auth.Identity.Filter
{
    internal static class ApiBasicCredsParser
    {
        public static bool GetToken(AuthorizationFilterContext context, [NotNullWhen(true)] out string? apiToken)
        {
            apiToken = null;
            if (!context.HttpContext.Request.Headers.TryGetValue("Authorization", out StringValues auth)) return false;

            var authHeader = auth.ToString();
            if (!authHeader.IsValidStr()) return false;
            // The prefix match is case-sensitive, so "basic " is rejected.
            if (!authHeader.StartsWith("Basic ")) return false;

            var creds = GetCredentials(authHeader.Substring("Basic ".Length));
            if (creds == null) return false;
            var (apiKey, apiSecret) = creds.Value;

            // FixedTimeEquals returns false on unequal lengths and otherwise takes time
            // independent of where the bytes differ.
            if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(apiKey.GetApiKeyConsumerSecret()), Encoding.UTF8.GetBytes(apiSecret)))
            {
                apiToken = apiKey;
                return true;
            }
            return false;
        }
        private static (string, string)? GetCredentials(string encodedCredentials)
        {
            try
            {
                var data = Convert.FromBase64String(encodedCredentials);
                var creds = Encoding.UTF8.GetString(data).Split(":");

                // Splitting on every colon means a key or secret containing ":" yields more than
                // two parts and is rejected.
                if (creds.Length != 2)
                    return null;

                return (creds[0], creds[1]);
            }
            catch
            {
                return null;
            }
        }
    }
}
