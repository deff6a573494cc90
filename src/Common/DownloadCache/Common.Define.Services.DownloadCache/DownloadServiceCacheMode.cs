/*
 * Chooses how long a cached download counts as fresh when read.
 */
namespace Common.Define.Services.DownloadCache
{
  public enum DownloadServiceCacheMode
  {
    NeverCache,
    CachedDay,
    Daily,
    Hourly,
    Every10Minute,
    EveryMinute,
    Forever,
  }
}
