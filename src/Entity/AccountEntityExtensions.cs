using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Composite id and pseudo of an account or of an account request.
/// </summary>
internal static class AccountEntityExtensions
{
    /// <summary>
    /// Built the same way as the SQL side of <c>GetExistingAccountCompositeIdsAsync</c>: spaces are
    /// stripped from every field, only the email is lowercased, a null field adds nothing, and the
    /// fields are concatenated as username, API key, email, phone.
    /// </summary>
    public static string BuildCompositeId(string? username, string? apiKey, string? email, string? phoneNumber)
    {
        return StripSpaces(username)
            + StripSpaces(apiKey)
            + StripSpaces(email).ToLowerInvariant()
            + StripSpaces(phoneNumber);
    }

    public static string GetCompositeId(this AccountEntity account)
        => BuildCompositeId(account.Username, account.ApiKey, account.Email, account.PhoneNumber);

    /// <summary>
    /// A request carries no API key, so that field adds nothing.
    /// </summary>
    public static string GetCompositeId(this ApiAccountRequest request)
        => BuildCompositeId(request.Username, null, request.Email, request.Phone);

    /// <summary>
    /// The first login field given, in the form the account stores it: the trimmed username, else the
    /// trimmed lowercased email, else the trimmed phone; empty when none is given.
    /// </summary>
    public static string GetPseudo(this ApiAccountRequest request)
    {
        string? username = request.Username?.Trim();
        if (username.IsValidStr())
            return username!;

        string? email = request.Email?.Trim().ToLowerInvariant();
        if (email.IsValidStr())
            return email!;

        return request.Phone?.Trim() ?? string.Empty;
    }

    private static string StripSpaces(string? value) => value?.Replace(" ", string.Empty) ?? string.Empty;
}
