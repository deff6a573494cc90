/*
 * Stores downloaded bytes or a not-found answer per URL and hands them back while fresh.
 */
namespace Common.Define.Services.DownloadCache
{
  public interface IDownloadCache
  {
    byte[] Get(string requestUri, DownloadServiceCacheMode cacheMode, out DateTime? cacheUpdateTime);

    void Set(string requestUri, byte[] data);

    void SetNotFound(string requestUri, string errorMessage);
  }
}
