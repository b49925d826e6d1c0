using System.Data;
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Data.Filter;

namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// A base controller for basic authorization.
/// </summary>
/// <typeparam name="T">The type of the method results or handler used.</typeparam>
[ApiBasicAuthFilter]
[UnitOfWork<IDbTransaction>("ApiAuthUnitOfWork")]
public abstract class BaseBasicAuthFilterController<T> : BaseContextController<T> where T : class, IAuthContextMetaData
{
}
