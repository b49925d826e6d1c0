/*
 * Request metadata with the admin flag that ApiAdminAuthorization checks.
 */
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Model;

namespace Jalvavik.Api.Auth.Identity
{
    public sealed class AuthContextMetaData : ContextMetaData, IContextMetaData
    {
        public required bool IsApiAdmin { get; set;}
    }
}
