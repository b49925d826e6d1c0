// Stand-in for the package Jalvavik.Api.Core (maker's framework, not available here):
// TypedString, a closed set of named string values that compare by value and travel as strings.

using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Core.Types;

/// <summary>
/// A string value with a type of its own. Two instances are equal when type and value are equal.
/// </summary>
public abstract class TypedString : IEquatable<TypedString>
{
    private static readonly Dictionary<Type, List<TypedString>> _registry = [];

    public string Value { get; internal set; } = string.Empty;

    /// <summary>
    /// Every value declared with Init on T, in declaration order.
    /// </summary>
    public static IEnumerable<T> EnumerateTypes<T>() where T : TypedString
    {
        RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        lock (_registry)
        {
            return _registry.TryGetValue(typeof(T), out var values) ? values.Cast<T>().ToArray() : [];
        }
    }

    internal static void Register(TypedString value)
    {
        lock (_registry)
        {
            if (!_registry.TryGetValue(value.GetType(), out var values))
                _registry[value.GetType()] = values = [];
            values.Add(value);
        }
    }

    public bool Equals(string? other, StringComparison comparison) => string.Equals(Value, other, comparison);

    public bool Equals(TypedString? other) =>
        other is not null && other.GetType() == GetType() && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is TypedString other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;

    public static implicit operator string?(TypedString? typed) => typed?.Value;

    public static bool operator ==(TypedString? left, TypedString? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(TypedString? left, TypedString? right) => !(left == right);
}

/// <summary>
/// Base of a concrete typed string; its values are declared with Init.
/// </summary>
public abstract class TypedString<T> : TypedString where T : TypedString<T>, new()
{
    protected static T Init(string value)
    {
        T typed = new() { Value = value };
        Register(typed);
        return typed;
    }
}

public static class TypedStringExtensions
{
    /// <summary>
    /// The declared value of T equal to this string (null for null); a value that T does not
    /// declare still gets an instance of T, so it compares and serializes like the others.
    /// </summary>
    public static T AsTyped<T>(this string value) where T : TypedString<T>, new() =>
        value is null
            ? null!
            : TypedString.EnumerateTypes<T>().FirstOrDefault(t => t.Value == value) ?? new T { Value = value };
}

/// <summary>
/// Reads and writes a typed string as a plain JSON string.
/// </summary>
public sealed class TypedStringJsonConverter<T> : JsonConverter<T> where T : TypedString<T>, new()
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? null : reader.GetString()!.AsTyped<T>();

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}
