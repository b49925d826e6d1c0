#region

using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Localization;

#endregion

namespace Jalvavik.Api.Auth.Identity.Filter;

/// <summary>
/// Multiple instances may be applied, and each one runs its own check, so a request must pass every
/// one of them.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class ApiRequireOneOfAccountTypeAttribute : ActionFilterAttribute
{

	private readonly string[] _targetAccounts;

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="targetAccounts">List of accepted accounts</param>
	public ApiRequireOneOfAccountTypeAttribute(params string[] targetAccounts)
	{
		this._targetAccounts = targetAccounts;
	}

	/// <summary>
	/// Checks if requesting account is allowed to do the call. If not,
	/// HTTP 403 is returned and the HTTP-Message "Invalid Access level".
	/// </summary>
	public override void OnActionExecuting(ActionExecutingContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		base.OnActionExecuting(context);

		// The metadata must already be in HttpContext.Items under "ContextMetaData". If it is
		// missing or has another type, setting Result stops the action with a fatal response.
		if (context.HttpContext.Items["ContextMetaData"] is not IAuthContextMetaData metaData)
		{
			context.Result = ApiControllerResponses.FatalResponse(
				"BaseApiPermissionAttribute.InvalidMetadata".Translate()
			);

			return;
		}

		foreach (string? item in _targetAccounts)
		{
			// The comparison is ordinal and ignores case. The first match returns without setting
			// Result, so the action runs.
			if (metaData.AccountType.Equals(item, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
		}

		// This is reached when nothing matches, including when no account types were given.
		context.Result = ApiControllerResponses.ForbiddenResponse(
			"Invalid Access level, missing roles " + string.Join(',', _targetAccounts)
		);
	}
}
