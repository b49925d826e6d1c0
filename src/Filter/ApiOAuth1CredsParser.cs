/*
 * Verifies OAuth 1.0 signed requests: the oauth_ values and signature come from an "OAuth "
 * Authorization header or else the query string, and GetToken rebuilds the signature base string
 * from them, the other query parameters, the method and the URL, signs it with the secret derived
 * from the consumer key, and compares. A matching request is accepted once only, through a nonce
 * cache shared by all requests in the process; on success the consumer key is the token.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Monitoring;
using Jalvavik.Monitoring.Extensions;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;


namespace Jalvavik.Api.Auth.Identity.Filter
{
    internal static class ApiOAuth1CredsParser
    {
        public static bool GetToken(AuthorizationFilterContext context, [NotNullWhen(true)] out string? apiToken)
        {
            apiToken = null;
            var request = context.HttpContext.Request;
            var parameters = GetOAuthParameters(request, out string? signature);
            if (parameters == null || signature == null)
            {
                return false;
            }

            // Query pairs not already among the OAuth parameters are signed too, one pair per
            // value; in query-string mode every key is already present, so this list is empty.
            var additionalParams = request.Query
                .Where(q => !parameters!.ContainsKey(q.Key))
                .SelectMany(q => q.Value.Select(v => new KeyValuePair<string, string>(q.Key, v ?? string.Empty)))
                .ToList();

            // The signature is excluded from its own base string; additionalParams was built
            // first, so a query oauth_signature is not re-added.
            parameters!.Remove("oauth_signature");

            var allParams = parameters.Concat(additionalParams).ToList();

            // The signed URL is Host plus Path with no query string, http when the host contains
            // "localhost" and https otherwise; the client must sign exactly this form.
            var scheme = request.Host.ToString().Contains("localhost") ? "http" : "https";
            var fullUrl = $"{scheme}://{request.Host}{request.Path}";

            var baseString = GenerateSignatureBaseString(request.Method, fullUrl, allParams);
            // Signing key is the percent-encoded consumer secret and "&" with an empty token
            // secret; the method name is lowercased, so "HMAC-SHA1" selects the hmac-sha1 branch.
            var signingKey = Uri.EscapeDataString(parameters["oauth_consumer_key"].GetApiKeyConsumerSecret()) + "&";
            var validSignature = ComputeHMACSHA(baseString, signingKey, parameters["oauth_signature_method"].ToLower());

            allParams.GetObjectLogAttributes();
            // && short-circuits, so a nonce is recorded only for requests whose signature already
            // matched.
            if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(validSignature), Encoding.UTF8.GetBytes(signature)) && IsFirstUse(parameters))
            {
                apiToken = parameters["oauth_consumer_key"];
                return true;
            }
            return false;
        }
        /// <summary>
        /// A signed request is taken once (RFC 5849 3.3): its timestamp must lie within the window
        /// around now, and its nonce must not have come before with the same key and timestamp.
        /// </summary>
        private static bool IsFirstUse(Dictionary<string, string> parameters)
        {
            // Example: at now = 1000 the timestamp must lie in 700..1300; a missing or non-numeric
            // timestamp or a missing nonce also rejects.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!parameters.TryGetValue("oauth_timestamp", out var timestamp) || !long.TryParse(timestamp, out var seconds) ||
                seconds < now - TimestampWindowSeconds || seconds > now + TimestampWindowSeconds ||
                !parameters.TryGetValue("oauth_nonce", out var nonce))
                return false;

            // Locking makes the lookup and insert one step, so two concurrent copies of the same
            // request cannot both pass.
            lock (UsedNonces)
            {
                var key = $"{parameters["oauth_consumer_key"]}&{timestamp}&{nonce}";
                if (UsedNonces.TryGetValue(key, out _)) return false;
                // Expiry at timestamp + 300 matches the point where the window check alone rejects
                // a replay.
                UsedNonces.Set(key, true, DateTimeOffset.FromUnixTimeSeconds(seconds + TimestampWindowSeconds));
                return true;
            }
        }

        private const long TimestampWindowSeconds = 300;

        // Nonces of accepted requests, each kept until its timestamp leaves the window.
        private static readonly MemoryCache UsedNonces = new(new MemoryCacheOptions());

        private static Dictionary<string, string>? GetOAuthParameters(HttpRequest request, out string? signature)
        {
            signature = null;
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            if (request.Headers.TryGetValue("Authorization", out StringValues authHeader))
            {
                var headerString = authHeader.ToString();
                if (headerString.StartsWith("OAuth "))
                {
                    // Parts split on ',' then '='; a part without exactly one '=' is dropped, so
                    // values must arrive percent-encoded. Quotes are trimmed from values before
                    // unescaping.
                    var parts = headerString.Substring("OAuth ".Length).Split(',');
                    foreach (var part in parts)
                    {
                        var trimmed = part.Trim();
                        var keyValue = trimmed.Split('=');
                        if (keyValue.Length == 2)
                        {
                            var key = Uri.UnescapeDataString(keyValue[0].Trim());
                            var value = Uri.UnescapeDataString(keyValue[1].Trim('"'));
                            parameters[key] = value;
                        }
                    }

                    // Once the header starts with "OAuth ", the query string is never consulted,
                    // even when required values are missing.
                    if (!parameters.ContainsKey("oauth_consumer_key") ||
                        !parameters.ContainsKey("oauth_signature_method"))
                    {
                        signature = null;
                        return null;
                    }
                    
                    parameters.TryGetValue("oauth_signature", out signature);
                    return parameters;
                }
            }

            // Query mode needs consumer key, signature and method; a repeated query key becomes
            // one comma-joined value here.
            if (!request.Query.TryGetValue("oauth_consumer_key", out _) ||
                !request.Query.TryGetValue("oauth_signature", out StringValues querySignature) ||
                !request.Query.ContainsKey("oauth_signature_method")) return null;

            foreach (var q in request.Query)
            {
                parameters[q.Key] = q.Value.ToString();
            }

            signature = querySignature;
            return parameters;
        }

        private static string GenerateSignatureBaseString(
            string method,
            string baseUrl,
            List<KeyValuePair<string, string>> parameters)
        {
            // Ordinal sort by key then value, each side percent-encoded: b=2 and a=1 give
            // "a=1&b=2", which the base string encodes once more.
            var sortedParams = parameters
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .ThenBy(kv => kv.Value, StringComparer.Ordinal)
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));

            var paramString = string.Join("&", sortedParams);

            return $"{method.ToUpperInvariant()}&{Uri.EscapeDataString(baseUrl)}&{Uri.EscapeDataString(paramString)}";
        }

        private static string ComputeHMACSHA(string data, string key, string algo)
        {

            string signature;
            switch (algo)
            {
                case "hmac-sha1":
                {
                    using var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key));
                    signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(data)));
                    break;
                }
                case "hmac-sha256":
                {
                    using var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(key));
                    signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(data)));
                    break;
                }
                case "hmac-sha512":
                {
                    using var hmac = new HMACSHA512(Encoding.ASCII.GetBytes(key));
                    signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(data)));
                    break;
                }
                default:
                    MonitoringService.Instance.LogWarning("Unexpected algo {algoName} for OAuth1 implementation", algo);
                    // An unknown method is logged and answered with a random string that won't
                    // equal the client's signature, so the request fails.
                    return "Invalid unexpected hash" + TokensUtil.GenerateRandomString(64);
            }

            return signature;
        }
    }
}
