/*
 * Abstract base with no members that puts ApiOAuth1AuthFilter and the ApiAuthUnitOfWork unit of
 * work over IDbTransaction on versioned controllers whose T is an IAuthContextMetaData class.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Response;
using Jalvavik.Core.Extensions;
using Jalvavik.Api.Data.Filter;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Abstract;

[ApiOAuth1AuthFilter]
[UnitOfWork<IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseOAuth1AuthProtectedController<T>
    : BaseVersionedController<T> where T : class, IAuthContextMetaData
{
}
