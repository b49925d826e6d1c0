/*
 * Derives an API key's expected secret by salted hashing, and turns a JSON object of permission
 * names and scope strings into a dictionary.
 */
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Core.Extensions;
using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Extensions
{
    internal static class StringUtils
    {
        public static string GetApiKeyConsumerSecret(this string apiKey) { return TokensUtil.Hash(apiKey, "API_KEY_SALT_PLACEHOLDER".ToBase64()); }
        public static Dictionary<string, string> ParsePermissions(this string json, bool setNamesToLower)
        {
            var result = new Dictionary<string, string>();

            if (json.IsValidStr())
            {
                using var document = JsonDocument.Parse(json);
                var element = document.RootElement;

                foreach (var prop in element.EnumerateObject())
                {
                    // The root must be a JSON object or EnumerateObject throws; repeated names,
                    // including ones that become equal once lowered, make Add throw.
                    result.Add(setNamesToLower ? prop.Name.ToLower() : prop.Name, prop.Value.ToString()!);
                }
            }
            return result;
        }
    }
}
