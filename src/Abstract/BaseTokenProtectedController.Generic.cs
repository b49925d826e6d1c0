/*
 * Abstract base with no members that puts ApiTokenAuthFilter and the ApiAuthUnitOfWork unit of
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

[ApiTokenAuthFilter]
[UnitOfWork<IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseTokenProtectedController<T>
    : BaseVersionedController<T> where T : class, IAuthContextMetaData
{
}
