/*
 * Carries what SendTokenEmailAsync needs to build a token email: the verification token, the
 * request origin and the account it is sent to; every property is required, so an object
 * initializer must set all three.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Data;
using Jalvavik.Core.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

public class ApiAuthEmailData
{
    public required string VerificationToken { get; set; }
    public required string RequestOrigin { get; set; }
    public required ApiCompleteAccountResponse Account { get; set; }
}
