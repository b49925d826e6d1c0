namespace Jalvavik.Api.Auth.Identity.Abstract
{
    /// <summary>
    /// Represents the type of an API authentication token or credential.
    /// <para>
    /// This record defines various token types used in authentication and authorization,
    /// including standard tokens, API keys, OAuth2 tokens, and specialized two-factor authentication tokens.
    /// </para>
    /// </summary>
    public sealed record AuthApiCredentialType
    {
        /// <summary>
        /// The constructor is private, so the five static fields are the only instances that can
        /// exist. The record's generated equality therefore compares them by Value, and no new kind
        /// can be added from outside this class.
        /// </summary>
        private AuthApiCredentialType(string value)
        {
            // Value is never null for the shown instances, and GetHashCode relies on that because
            // it calls Value.GetHashCode() without a null check. Equal values give equal hashes,
            // which keeps the record usable as a dictionary key.
            Value = value;
        }

        /// <summary> Gets the string representation of the token type. </summary>
        public string Value { get; }

        /// <summary> Gets the standard authentication token (default). </summary>
        /// <returns> A new instance of <see cref="AuthApiCredentialType"/> with the value "standard". </returns>
        public static readonly AuthApiCredentialType Standard = new("standard");
        /// <summary> Gets the API key token. </summary>
        /// <returns> A new instance of <see cref="AuthApiCredentialType"/> with the value "api_key". </returns>
        public static readonly AuthApiCredentialType ApiKey = new("api_key");
        /// <summary> Gets the OAuth2 token. </summary>
        /// <returns> A new instance of <see cref="AuthApiCredentialType"/> with the value "oauth2". </returns>
        public static readonly AuthApiCredentialType OAuth2 = new("oauth2");
        /// <summary> Gets the two-factor authentication (2FA) token. </summary>
        /// <returns> A new instance of <see cref="AuthApiCredentialType"/> with the value "2fa". </returns>
        public static readonly AuthApiCredentialType Auth2fa = new("2fa");
        /// <summary> Gets the guest access token. </summary>
        /// <returns> A new instance of <see cref="AuthApiCredentialType"/> with the value "guest". </returns>
        public static readonly AuthApiCredentialType Guest = new("guest");

        /// <summary>
        /// Returns a string that represents the current <see cref="AuthApiCredentialType"/> instance.
        /// </summary>
        /// <returns>
        /// A string representation of the authentication token type, equal to <see cref="Value"/>.
        /// </returns>
        public override string ToString() => Value;

        /// <summary>
        /// Compares an instance to a string.
        /// </summary>
        public static bool operator ==(AuthApiCredentialType? left, string? right) => left?.Value == right;

        /// <inheritdoc cref="operator ==(AuthApiCredentialType?, string?)"/>
        public static bool operator !=(AuthApiCredentialType? left, string? right) => !(left == right);

        /// <inheritdoc cref="operator ==(AuthApiCredentialType?, string?)"/>
        public static bool operator ==(string? left, AuthApiCredentialType? right) => right == left;


        /// <inheritdoc cref="operator ==(AuthApiCredentialType?, string?)"/>
        public static bool operator !=(string? left, AuthApiCredentialType? right) => !(right == left);

        /// <summary>
        /// Returns the hash code for the token value.
        /// </summary>
        /// <returns>An integer hash code.</returns>
        public override int GetHashCode() => Value.GetHashCode();
        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <param name="value">An <see cref="AuthApiCredentialType"/></param>
        /// <returns>String</returns>
        public static implicit operator string(AuthApiCredentialType value) => value.Value;
    }
}
