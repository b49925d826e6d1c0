namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Whether the target account of an operation is being created or already exists.
/// </summary>
public enum AuthOperationEntityState
{
    /// <summary>
    /// The target does not exist yet; project and account type come from the constraints.
    /// </summary>
    New,

    /// <summary>
    /// The target exists and is looked up by its id.
    /// </summary>
    Existing
}
