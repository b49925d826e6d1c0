using Jalvavik.Api.Auth.Identity.Dto;

namespace Example;

/// <summary>The example's permissions: the library's own, nothing added.</summary>
public sealed class ExamplePermissions : BaseApiPermissions;
