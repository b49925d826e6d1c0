/*
 * Converts a login verification type into the email template that sends its token: MagicLink
 * becomes EmailMagicLink, OtpCode becomes EmailOtpCode.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Exceptions;

namespace Jalvavik.Api.Auth.Identity.Extensions;

static class EnumUtils
{
    public static AuthTokenEmailTemplatesType ToTemplateType(this AuthLoginVerificationType verificationType)
    {
        // Any other value, such as an undefined integer cast to the enum, throws ApiFatalException
        // instead of yielding a template.
        return verificationType switch
        {
            AuthLoginVerificationType.MagicLink => AuthTokenEmailTemplatesType.EmailMagicLink,
            AuthLoginVerificationType.OtpCode => AuthTokenEmailTemplatesType.EmailOtpCode,
            _ => throw new ApiFatalException($"Unexpected AuthLoginVerificationType {verificationType}")
        };
    }
}
