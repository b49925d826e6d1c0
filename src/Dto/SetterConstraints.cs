/*
 * Two sealed holders each pair a setter account id with typed constraint and value pairs, and each
 * reports having constraints only when the id passes IsValidUUID and the array is not empty.
 */
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public sealed class PermissionSetterConstraints
    {
            public required string SetterAccountId { get; set; }
            public required (SetterConstrainType constraintType, string value)[] Constraints { get; set; }
            /// <summary>
            /// A valid id with zero constraints gives false; because &amp;&amp; short-circuits, an
            /// invalid id returns false without reading Constraints.
            /// </summary>
            public bool HasConstraints => SetterAccountId.IsValidUUID() && Constraints.Length != 0;
    }

    public sealed class AccountSetterConstraints
    {
            public required string SetterAccountId { get; set; }
            public required (SetterConstrainType constraintType, string value)[] Constraints { get; set; }
            /// <summary>
            /// Uses the same rule as PermissionSetterConstraints, so a change to one check does not
            /// carry over to the other.
            /// </summary>
            public bool HasConstraints => SetterAccountId.IsValidUUID() && Constraints.Length != 0;
    }
}
