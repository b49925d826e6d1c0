/*
 * Holds one static, process-wide, settable collection of auth features.
 */
using Jalvavik.Api.Core.Abstract;
using System.Collections.Generic;

namespace Jalvavik.Api.Auth.Identity.Abstract
{
    public static class AuthApiSettings
    {
        /// <summary>
        /// Null until some code assigns it, so readers must handle null.
        /// </summary>
        public static IEnumerable<AuthFeatures>? ApiAuthFeatures { get; set; }
    }
}
