namespace Jalvavik.Api.Auth.Identity
{
    /// <summary>
    /// Features a configurator may enable; each maps to exclusions from the documentation.
    /// </summary>
    public enum AuthFeatures
    {
        Projects, Workspaces, GuestUsers, 
        PseudoLogin, PseudoLoginVerifyEmail, PseudoLoginVerifyPhone,
        PhoneAuthOtpCode, EmailAuthMagicLink, EmailAuthOtpCode
    }

    public interface IApiAuthConfigurator
    {
        public IEnumerable<AuthFeatures> ApiAuthFeatures { get; }
    }
}
