/*
 * Adapts the process-wide MemoryCache.Default to the popularity-list interface. Each key becomes a
 * string made of this instance's prefix followed by key.ToString(), so several lists can share the
 * one cache without clashing. All entries share a single absolute expiration time set at
 * construction. The cache's removal callback keeps a local count in step with entries that expire
 * or are evicted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime;
using System.Runtime.Caching;
using PacketParser;

/// <summary>
/// This is an implementation of IPopularityList that is based on
/// cache library in the .NET Framework, named System.Runtime.Caching
/// </summary>
/// <typeparam name="TKey">Type of object to use as lookup key</typeparam>
/// <typeparam name="TValue">Type of object that is the values in the collection</typeparam>
internal sealed class MemoryCacheList<TKey, TValue> : IPopularityList<TKey, TValue> {

    private PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler popularityLost;
    private System.Runtime.Caching.MemoryCache cache;
    /// <summary>
    /// A fixed point in time, not a sliding window, so an entry added late lives for less time than
    /// one added early.
    /// </summary>
    private DateTimeOffset absoluteExpiration;
    /// <summary>
    /// Kept locally because the shared default cache's own count would include entries of other
    /// users.
    /// </summary>
    private int count;
    private string prefix;

    public MemoryCacheList(DateTimeOffset absoluteExpiration, string prefix) {
        this.cache = MemoryCache.Default;
        this.absoluteExpiration = absoluteExpiration;
        this.prefix = prefix;
        this.count = 0;
    }

    public event PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler PopularityLost {
        add {
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler originalValue = this.popularityLost;
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler comparand;
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler desiredTarget;
            // Lock-free update: if another thread changed the handler list between the read and
            // the exchange, the loop retries with the newer list.
            do {
                comparand = originalValue;
                desiredTarget = (PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler)Delegate.Combine(comparand, value);
                originalValue = Interlocked.CompareExchange(ref this.popularityLost, desiredTarget, comparand);
            } while (!ReferenceEquals(originalValue, comparand));
        }

        remove {
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler originalValue = this.popularityLost;
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler comparand;
            PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler desiredTarget;
            // Same compare-and-swap retry as add, removing the handler instead of combining it.
            do {
                comparand = originalValue;
                desiredTarget = (PacketParser.PopularityList<TKey, TValue>.PopularityLostEventHandler)Delegate.Remove(comparand, value);
                originalValue = Interlocked.CompareExchange(ref this.popularityLost, desiredTarget, comparand);
            } while (!ReferenceEquals(originalValue, comparand));
        }
    }

    public TValue this[TKey key] {
        get {
            // Returns default(TValue) when the key is missing or has expired.
            return (TValue)cache.Get(PrefixKey(key), null);
        }

        set {
            // A new key goes through Add so it gets the expiration policy and is counted; an
            // existing key is just overwritten.
            if (!this.ContainsKey(key)) {
                this.Add(key, value);
            } else {
                cache[PrefixKey(key)] = value;
            }
        }
    }

    public int Count {
        get {
            return this.count;
        }
    }

    public void Add(TKey key, TValue value) {
        lock (this.cache) {
            // MemoryCache.Add returns false for a key already present and leaves the old value, so
            // the count only rises for new entries.
            if (cache.Add(PrefixKey(key), value, new CacheItemPolicy { AbsoluteExpiration = this.absoluteExpiration, RemovedCallback = CountRemoval }, null)) {
                this.count++;
            }
        }
    }

    public bool ContainsKey(TKey key) {
        // Expired entries read as absent.
        return (null != this.cache.Get(PrefixKey(key), null));
    }

    public void Remove(TKey key) {
        lock (this.cache) {
            // MemoryCache.Remove returns null when nothing was removed, so only real removals
            // lower the count.
            if (this.cache.Remove(PrefixKey(key), null) != null) {
                this.count--;
            }
        }
    }

    /// <summary>
    /// Remove counts the entries it removes; entries that expire or that the cache evicts are
    /// counted here.
    /// </summary>
    private void CountRemoval(CacheEntryRemovedArguments arguments) {
        if (arguments.RemovedReason != CacheEntryRemovedReason.Removed) {
            lock (this.cache) {
                this.count--;
            }
        }
    }

    private String PrefixKey(TKey key) {
        return prefix + key.ToString();
    }

    public IEnumerable<TValue> GetValueEnumerator() {
        throw new NotSupportedException();
    }
}
