using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.OAuth2;

public sealed class OAuth2InitLoginResponse : BaseApiResponseDto
{
    /// <summary>
    /// Returned to the client so it can match the later callback to this login.
    /// </summary>
    public required string LoginVerificationToken { get; set; }

    /// <summary>
    ///     Redirect to provider login url
    /// </summary>
    public required string RedirectUrl { get; set; }
}
