/*
 * Constraints passed into an auth operation, covering setter, target, constraint pairs and entity
 * state. HasConstraints is true only when the setter id passes IsValidUUID and at least one
 * constraint exists, so a valid setter with an empty array gives false.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Dto;

public sealed class AuthOperationConstraints
{
    public required string SetterAccountId { get; set; }

    public required (SetterConstrainType, string)[] Constraints { get; set; }

    public required AuthOperationEntityState EntityState { get; set; }

    public required string TargetAccountId { get; set; }

    public string ProjectName { get; set; }

    public AuthApiAccountType AccountType { get; set; }

    public bool HasConstraints => SetterAccountId.IsValidUUID() && Constraints.Length != 0;
}
