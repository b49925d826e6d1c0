// Stand-in for the package Jalvavik.Api.Core (maker's framework, not available here):
// IApiMemoryCache, an in-process cache whose entries expire after DataExpirationSeconds.

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Core.Cache;

/// <summary>
/// A cached value and the time it stops being served.
/// </summary>
public sealed class ApiMemoryCacheEntry<TValue>
{
    public required TValue Content { get; init; }

    public required DateTime ExpiresAt { get; init; }
}

public sealed class ApiMemoryCacheOptions
{
    /// <summary>
    /// Seconds an entry is served after it was added or updated; 0 or less caches nothing.
    /// </summary>
    public int DataExpirationSeconds { get; set; }
}

public interface IApiMemoryCache<TKey, TValue> where TKey : notnull
{
    bool TryGetValue(TKey key, [MaybeNullWhen(false)] out ApiMemoryCacheEntry<TValue> entry);

    void AddOrUpdate(TKey key, TValue value);

    void Remove(TKey key);

    /// <summary>
    /// Removes every entry whose value matches.
    /// </summary>
    void Remove(Func<TValue, bool> predicate);
}

internal sealed class ApiMemoryCache<TKey, TValue>(ApiMemoryCacheOptions options) : IApiMemoryCache<TKey, TValue> where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, ApiMemoryCacheEntry<TValue>> _entries = new();

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out ApiMemoryCacheEntry<TValue> entry)
    {
        if (_entries.TryGetValue(key, out entry))
        {
            if (entry.ExpiresAt > DateTime.UtcNow)
                return true;

            // Expired: dropped unless another thread has replaced it meanwhile.
            _entries.TryRemove(new KeyValuePair<TKey, ApiMemoryCacheEntry<TValue>>(key, entry));
        }

        entry = null;
        return false;
    }

    public void AddOrUpdate(TKey key, TValue value)
    {
        if (options.DataExpirationSeconds <= 0)
            return;

        RemoveExpired();
        var entry = new ApiMemoryCacheEntry<TValue>
        {
            Content = value,
            ExpiresAt = DateTime.UtcNow.AddSeconds(options.DataExpirationSeconds),
        };
        _entries[key] = entry;
    }

    public void Remove(TKey key) => _entries.TryRemove(key, out _);

    public void Remove(Func<TValue, bool> predicate)
    {
        foreach (var pair in _entries)
        {
            if (predicate(pair.Value.Content))
                _entries.TryRemove(pair);
        }
    }

    private void RemoveExpired()
    {
        DateTime now = DateTime.UtcNow;
        foreach (var pair in _entries)
        {
            if (pair.Value.ExpiresAt <= now)
                _entries.TryRemove(pair);
        }
    }
}

public static class ApiMemoryCacheServiceCollectionExtensions
{
    /// <summary>
    /// Registers one IApiMemoryCache&lt;TKey, TValue&gt; for the whole application.
    /// </summary>
    public static IServiceCollection AddApiMemoryCacheSupport<TKey, TValue>(this IServiceCollection services, Action<ApiMemoryCacheOptions>? configure = null)
        where TKey : notnull
    {
        var options = new ApiMemoryCacheOptions();
        configure?.Invoke(options);
        services.AddSingleton<IApiMemoryCache<TKey, TValue>>(new ApiMemoryCache<TKey, TValue>(options));
        return services;
    }
}
