/*
 * Selects which token email template to send; VerifyEmail has no login verification counterpart in
 * EnumUtils.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

public enum AuthTokenEmailTemplatesType
{
    EmailMagicLink,
    EmailOtpCode,
    VerifyEmail
}
