using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The account types the caller may list, create and assign in a project.
/// </summary>
public sealed class ApiTargetAccountTypesResponse : BaseApiResponseDto
{
    public required AuthApiAccountType[] TargetAccountTypes { get; set; }
}
