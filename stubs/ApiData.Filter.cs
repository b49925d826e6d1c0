// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data.Filter): the action
// filter that ends the unit of work of a request.

using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Data.Filter;

/// <summary>
/// Commits the request's unit of work (registered under the key) after a successful action, and
/// rolls it back when the action throws or answers with an error status (400 and above).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class UnitOfWorkAttribute<T>(string key) : Attribute, IAsyncActionFilter where T : class
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var executed = await next();
        var unitOfWork = context.HttpContext.RequestServices.GetRequiredKeyedService<IUnitOfWork<T>>(key);

        var failed = executed.Exception != null ||
                     executed.Result is IStatusCodeActionResult { StatusCode: >= 400 };
        if (failed)
            unitOfWork.RollbackActiveTransaction();
        else
            unitOfWork.CommitActiveTransaction();
    }
}
