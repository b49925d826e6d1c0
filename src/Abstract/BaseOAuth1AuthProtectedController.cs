/*
 * Abstract base for controllers behind the OAuth1 auth filter, using the ApiAuthUnitOfWork unit of
 * work and AuthContextMetaData context.
 */
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Data.Filter;

namespace Jalvavik.Api.Auth.Identity.Abstract;

[ApiOAuth1AuthFilter]
[UnitOfWork<System.Data.IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseOAuth1AuthProtectedController : BaseVersionedController<AuthContextMetaData>
{
}
