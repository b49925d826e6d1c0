namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Who is calling: the account resolved from the request's credentials, its project and its
/// permissions (name to "CRUD" scope). Filters store it in HttpContext.Items["ContextMetaData"].
/// </summary>
public interface IAuthContextMetaData
{
    Dictionary<string, string> Permissions { get; }

    string ProjectId { get; }

    string Project { get; }

    string AccountId { get; }

    AuthApiAccountType AccountType { get; }
}
