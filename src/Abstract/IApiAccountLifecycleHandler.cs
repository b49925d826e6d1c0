using Jalvavik.Api.Auth.Identity.Dto;

namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Implemented by a host to follow account changes; every registered handler is called, in
/// registration order, after the change has been written.
/// </summary>
public interface IApiAccountLifecycleHandler
{
    /// <summary>
    /// Called when an account is activated or deactivated; not called when the state stays the same.
    /// </summary>
    Task OnAccountActivationStateChangedAsync(ApiAccountLifecycleContext context, bool isActive);

    /// <summary>
    /// Called after an account and everything it owns has been deleted.
    /// </summary>
    Task OnAccountDeletedAsync(ApiAccountLifecycleContext context);
}
