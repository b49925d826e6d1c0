/*
 * Holds a process-wide list of activated feature names, which callers append to and query by
 * string or enum name.
 */
using System;
using System.Linq;

namespace Jalvavik.Api.Auth.Identity
{
    public static class ApiAuthActivatedFeatures
    {
        /// <summary>
        /// List of activated features
        /// </summary>
        public static string[] ActivatedFeatures { get; private set; } = [];

        /// <summary>
        /// Append features to ActivatedFeatures
        /// </summary>
        public static void AppendActivatedFeature(params string[] features)
        {
            // Concat builds a new array and keeps duplicates, so appending "A" twice yields two
            // "A" entries.
            ActivatedFeatures = ActivatedFeatures.Concat(features).ToArray();
        }

        public static bool IsFeatureActivated(string feature)
        {
            return ActivatedFeatures.Contains(feature);
        }
        public static bool IsFeatureActivated(Enum feature)
        {
            // An enum value is matched by its name, so a member Red matches the string "Red".
            return ActivatedFeatures.Contains(feature.ToString());
        }
    }
}
