namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// One condition of an <see cref="AuthOperationConstraints"/>; its paired value is a project name,
/// a workspace name or a "permission:scope" text. Setter* checks the acting account, Target* the
/// account acted on.
/// </summary>
public enum SetterConstrainType
{
    SetterHasProject,
    SetterHasWorkspace,
    SetterHasPermission,
    TargetHasProject,
    TargetHasWorkspace,
    TargetHasPermission
}
