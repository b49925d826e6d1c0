/*
 * Uses the same token filter and ApiAuthUnitOfWork unit of work as the token base, but derives
 * from the XML context controller base.
 */
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Data.Filter;

namespace Jalvavik.Api.Auth.Identity.Abstract;

[ApiTokenAuthFilter]
[UnitOfWork<System.Data.IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseTokenProtectedXmlController : ApiBaseXmlContextController<AuthContextMetaData>
{
}
