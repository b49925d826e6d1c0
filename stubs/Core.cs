// Stand-in for the package Jalvavik.Core (namespaces Jalvavik.Core.Extensions, Jalvavik.Core.Utils):
// string helpers, activation and service registration helpers.

using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Jalvavik.Core.Extensions;

public static class StringExtensions
{
    /// <summary>True when the string is neither null, empty nor only white space.</summary>
    public static bool IsValidStr([NotNullWhen(true)] this string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>True when the string parses as a UUID.</summary>
    public static bool IsValidUUID([NotNullWhen(true)] this string? value) => Guid.TryParse(value, out _);

    /// <summary>Base64 of the string's UTF-8 bytes.</summary>
    public static string ToBase64(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
}
