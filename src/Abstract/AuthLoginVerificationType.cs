/*
 * Names the ways a login can be verified; EnumUtils maps each to an email template.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

public enum AuthLoginVerificationType
{
    MagicLink,
    OtpCode
}
