using System.Collections.Concurrent;

namespace Platform.Sync.Cache
{
  public interface ICacheable
  {
    string GetCacheKey();
    bool HasValidId();
  }

  /// <summary>
  /// In-process cache keyed by GetCacheKey(). An item without a valid id is kept but not served.
  /// </summary>
  public static class CacheManager
  {
    private static readonly ConcurrentDictionary<string, ICacheable> items = new ConcurrentDictionary<string, ICacheable>();

    public static T Get<T>(string key) where T : class, ICacheable
    {
      ICacheable item;
      var found = items.TryGetValue(key, out item) ? item as T : null;
      return found != null && found.HasValidId() ? found : null;
    }

    public static void Set<T>(T item) where T : ICacheable
    {
      items[item.GetCacheKey()] = item;
    }
  }
}
