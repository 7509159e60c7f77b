/*
 * Runs a factory on a cache miss and keeps its result in memory under the given string key.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace Meldevia365.BLL.Managers
{
    public class CacheManager : ICacheManager
    {
        private static readonly TimeSpan _longDuration = TimeSpan.FromHours(12);
        /// <summary>
        /// Each CacheManager has its own MemoryCache, so only code sharing one instance sees the
        /// same entries.
        /// </summary>
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public T ExecuteCached<T>(Func<T> action, CacheDuration duration, string key)
        {
            // On a hit the action is not called; each entry expires twelve hours after it is
            // created, whatever duration is passed.
            return _cache.GetOrCreate(key, entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = _longDuration;
                return action();
            });
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}
