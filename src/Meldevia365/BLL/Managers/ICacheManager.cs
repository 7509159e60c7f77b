/*
 * Abstraction over keyed caching of computed values, with explicit removal.
 */
using System;

namespace Meldevia365.BLL.Managers
{
    public interface ICacheManager
    {
        T ExecuteCached<T>(Func<T> action, CacheDuration duration, string key);

        void Remove(string key);
    }
}
