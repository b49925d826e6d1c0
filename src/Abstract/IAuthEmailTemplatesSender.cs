/*
 * Contract for sending a token email built from the chosen template and the account, token and
 * origin in ApiAuthEmailData.
 */
using Jalvavik.Api.Auth.Identity.Dto;

namespace Jalvavik.Api.Auth.Identity.Abstract;

public interface IAuthEmailTemplatesSender
{
    public Task<bool> SendTokenEmailAsync(AuthTokenEmailTemplatesType templatesType, ApiAuthEmailData data);
}
