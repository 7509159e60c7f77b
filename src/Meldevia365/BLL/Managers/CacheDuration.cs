/*
 * Cache lifetime choices passed to ICacheManager; one value exists.
 */
namespace Meldevia365.BLL.Managers
{
    public enum CacheDuration
    {
        Long
    }
}
