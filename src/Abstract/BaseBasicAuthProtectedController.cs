/*
 * Abstract base for controllers behind the basic-auth filter, using the ApiAuthUnitOfWork unit of
 * work and AuthContextMetaData context.
 */
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Data.Filter;

namespace Jalvavik.Api.Auth.Identity.Abstract;

[ApiBasicAuthFilter]
[UnitOfWork<System.Data.IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseBasicAuthProtectedController : BaseVersionedController<AuthContextMetaData>
{
}
