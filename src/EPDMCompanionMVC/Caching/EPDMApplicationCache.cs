/*
 * Wraps one process-wide MemoryCache behind static get and set methods. The static constructor
 * creates the cache and binds two delegates to its Get and Set methods. Every public method
 * reaches the cache only through those delegates, so a subclass can replace them through the
 * protected properties. Each SetValue overload builds a CacheItemPolicy and funnels into the
 * overload that takes a policy.
 */
namespace EPDMCompanionMVC.Caching
{
    using System;
    using System.Runtime.Caching;

    public class EPDMApplicationCache
    {
        protected delegate object GetCacheValue(string key, string regionName = null);

        protected static GetCacheValue GetCacheValueDelegate { get; set; }

        protected delegate void SetCacheValue(string key, object value, CacheItemPolicy policy, string regionName = null);

        protected static SetCacheValue SetCacheValueDelegate { get; set; }

        protected static MemoryCache Cache { get; set; }

        static EPDMApplicationCache()
        {
            Cache = new MemoryCache("EPDMCompanionMVC");
            GetCacheValueDelegate = Cache.Get;
            SetCacheValueDelegate = Cache.Set;
        }

        public static object GetValue(string key)
        {
            // If the delegate has been cleared, the null-conditional call returns null, the same
            // result as a cache miss.
            return GetCacheValueDelegate?.Invoke(key);
        }

        public static object GetValue(string key, string regionName)
        {
            return GetCacheValueDelegate?.Invoke(key, regionName);
        }

        public static void SetValue(string key, object value)
        {
            // Sets a one-hour sliding expiration (0 days, 1 hour, 0 minutes, 0 seconds) in the
            // default region, through the TimeSpan overload.
            SetValue(key, value, new TimeSpan(0, 1, 0, 0), null);
        }

        public static void SetValue(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            CacheItemPolicy policy = new CacheItemPolicy
            {
                AbsoluteExpiration = absoluteExpiration
            };
            SetValue(key, value, policy, regionName);
        }

        public static void SetValue(string key, object value, TimeSpan slidingExpiration, string regionName = null)
        {
            CacheItemPolicy policy = new CacheItemPolicy
            {
                SlidingExpiration = slidingExpiration
            };
            SetValue(key, value, policy, regionName);
        }

        public static void SetValue(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            SetCacheValueDelegate?.Invoke(key, value, policy, regionName);
        }
    }
}
