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
/// <typeparam name="T0">Type of object to use as lookup key</typeparam>
/// <typeparam name="T1">Type of object that is the values in the collection</typeparam>
internal sealed class MemoryCacheList<T0, T1> : IPopularityList<T0, T1> {

    private PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler popularityLost;
    private System.Runtime.Caching.MemoryCache cache;
    private DateTimeOffset cacheItemPolicy;
    private int count;
    private string prefix;

    public MemoryCacheList(DateTimeOffset cacheItemPolicy, string prefix) {
        this.cache = MemoryCache.Default;
        this.cacheItemPolicy = cacheItemPolicy;
        this.prefix = prefix;
        this.count = 0;
    }

    public event PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler PopularityLost {
        // Lock-free subscription: retry the compare-and-swap until no other thread has changed the
        // handler in between.
        add {
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler originalValue = this.popularityLost;
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler comparand;
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler desiredTarget;
            do {
                comparand = originalValue;
                desiredTarget = (PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler)Delegate.Combine(comparand, value);
                originalValue = Interlocked.CompareExchange(ref this.popularityLost, desiredTarget, comparand);
            } while (!ReferenceEquals(originalValue, comparand));
        }

        remove {
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler originalValue = this.popularityLost;
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler comparand;
            PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler desiredTarget;
            do {
                comparand = originalValue;
                desiredTarget = (PacketParser.PopularityList<T0, T1>.PopularityLostEventHandler)Delegate.Remove(comparand, value);
                originalValue = Interlocked.CompareExchange(ref this.popularityLost, desiredTarget, comparand);
            } while (!ReferenceEquals(originalValue, comparand));
        }
    }

    public T1 this[T0 key] {
        get {
            // Returns default(T1) when the key is missing or has expired.
            return (T1)cache.Get(PrefixKey(key), null);
        }

        set {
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

    public void Add(T0 key, T1 value) {
        lock (this.cache) {
            // MemoryCache.Add returns false when the key already exists, so the count rises only
            // for new entries.
            if (cache.Add(PrefixKey(key), value, new CacheItemPolicy { AbsoluteExpiration = this.cacheItemPolicy, RemovedCallback = CountRemoval }, null)) {
                this.count++;
            }
        }
    }

    public bool ContainsKey(T0 key) {
        // A stored null value reads as absent.
        return (null != this.cache.Get(PrefixKey(key), null));
    }

    public void Remove(T0 key) {
        lock (this.cache) {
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

    private String PrefixKey(T0 key) {
        // A null key throws here.
        return prefix + key.ToString();
    }

    public IEnumerable<T1> GetValueEnumerator() {
        throw new NotSupportedException();
    }
}
