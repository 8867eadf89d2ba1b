/*
 * Wraps the process-wide MemoryCache.Default. Both overloads call Set, so an existing key is
 * overwritten, either with no expiry or with an absolute one.
 */
using System;
using System.Runtime.Caching;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 进程内缓存
    /// </summary>
    public class CacheHelper
    {
        public static void Add(string key, object value)
        {
            MemoryCache.Default.Set(key, value, ObjectCache.InfiniteAbsoluteExpiration);
        }

        /// <summary>
        /// 添加缓存，expireSeconds秒后过期
        /// </summary>
        public static void Add(string key, object value, int expireSeconds)
        {
            // The expiry counts from now regardless of reads. For example, 30 removes the entry 30
            // seconds after this call.
            MemoryCache.Default.Set(key, value, DateTimeOffset.Now.AddSeconds(expireSeconds));
        }
    }
}
