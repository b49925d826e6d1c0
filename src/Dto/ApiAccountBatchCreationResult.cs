using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Outcome of a batch account setup: the accounts created, and the requests skipped because an
/// account with the same login fields already exists in the project.
/// </summary>
public sealed class ApiAccountBatchCreationResult : BaseApiResponseDto
{
    public List<ApiCompleteAccountResponse> CreatedAccounts { get; set; } = [];

    public List<ApiCreateAccountRequest> AlreadyExistsAccounts { get; set; } = [];
}
