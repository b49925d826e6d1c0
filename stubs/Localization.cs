// Stand-in for the package Jalvavik.Localization: translations read from a JSON resource
// ("translations.json", a flat object of key -> English text) embedded in an assembly.

using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Localization;

/// <summary>
/// Looks keys up in the loaded translations; an unknown key returns the key itself.
/// </summary>
public static class Translator
{
    private static readonly ConcurrentDictionary<string, string> Translations = new(StringComparer.Ordinal);

    /// <summary>The translation of key.</summary>
    public static string T(string key) => Translations.TryGetValue(key, out var text) ? text : key;

    /// <summary>The translation of key with {0}, {1}, ... filled from args.</summary>
    public static string TF(string key, params object?[] args) =>
        args.Length == 0 ? T(key) : string.Format(CultureInfo.InvariantCulture, T(key), args);

    internal static void Load(Assembly assembly)
    {
        using var stream = assembly.GetManifestResourceStream("translations.json")
                           ?? throw new InvalidOperationException(
                               $"{assembly.GetName().Name} embeds no translations.json resource");
        var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        foreach (var (key, text) in entries)
            Translations[key] = text;
    }
}

/// <summary>
/// The same look-ups as <see cref="Translator"/>, as extension methods on the key.
/// </summary>
public static class TranslatorExtension
{
    public static string Translate(this string key) => Translator.T(key);

    /// <summary>
    /// The same as the extension form; `using static` imports no extension method for an
    /// unqualified call, so <c>Translate("key")</c> lands here.
    /// </summary>
    public static string Translate(string key, params object?[] args) => Translator.TF(key, args);

    public static string TranslateFmt(this string key, params object?[] args) => Translator.TF(key, args);

    /// <summary>Loads the translations embedded in assembly as "translations.json".</summary>
    public static IServiceCollection AddTranslationsFromResource(this IServiceCollection services, Assembly assembly)
    {
        Translator.Load(assembly);
        return services;
    }
}
