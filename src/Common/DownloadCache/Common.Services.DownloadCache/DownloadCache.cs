/*
 * Caches downloaded bytes on disk, keyed by request URL plus an optional transformer name, with a
 * JSON info file beside each data file. CacheEntry turns a URL into a host folder, a one-letter
 * subfolder and a hash-based file name. ExecuteCacheWriting writes entries under a write lock, and
 * TryGetCachedData reads them under a read lock. A read succeeds only when the info file exists,
 * its transformer matches, and its update time falls in the same time window as now for the
 * requested cache mode. A stored not-found result is replayed to Get callers as an
 * HttpRequestException with status 404 instead of data.
 */
using Common.Define.Services;
using Common.Define.Services.DownloadCache;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Common.Services.DownloadCache.Properties;
using Lib.NetExtension.Exceptions;
using Lib.NetExtension.Extensions;
using Lib.NetExtension.Helpers;
using Lib.NetExtension.Misc;
using Lib.NetExtension.Serialization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Services.DownloadCache
{
  internal sealed class DownloadCache : IDownloadCache
  {
    /// <summary>
    /// Persisted as the JSON info file; an entry either names a data file or carries an error code,
    /// and reads check the error code first.
    /// </summary>
    private sealed class InfoObject
    {
      [Lib.NetExtension.Attributes.Code.EntityField]
      public string Url { get; init; }
      [Lib.NetExtension.Attributes.Code.EntityField]
      public string Transformer { get; init; }
      [Lib.NetExtension.Attributes.Code.EntityField]
      public DateTime UpdateTime { get; init; }
      /// <summary>
      /// Holds only the file name, not the folder; readers combine it with the folder derived from
      /// the request.
      /// </summary>
      [Lib.NetExtension.Attributes.Code.EntityField]
      public string DataFileName { get; set; }
      /// <summary>
      /// JsonStringEnumConverter stores the member name as text, so renaming a CachedError member
      /// makes older info files fail to deserialize, which reads log and treat as a miss.
      /// </summary>
      [Lib.NetExtension.Attributes.Code.EntityField]
      [JsonConverter(typeof(JsonStringEnumConverter))]
      public CachedError? ErrorCode { get; set; }
      [Lib.NetExtension.Attributes.Code.EntityField]
      public string ErrorMessage { get; set; }

      /// <summary>
      /// Needed by JsonSerializer for deserialization; code that creates entries uses the
      /// three-argument constructor.
      /// </summary>
      [UsedBySerializer]
      [Obsolete("Do not use default constructor for explicit entity creation. Use parameterized constructor instead")]
      public InfoObject() { }

      public InfoObject(string url, string transformer, DateTime updateTime)
      {
        Url = url;
        Transformer = transformer;
        UpdateTime = updateTime;
      }
    }

    /// <summary>
    /// new Uri throws on a relative or malformed URL, and both callers build this before their try
    /// block, so that exception reaches the caller.
    /// </summary>
    private sealed class CacheEntry
    {
      public string Host { get; }
      public string Glossary { get; }
      public string HashCode { get; }

      public CacheEntry(string url, string transformerName)
      {
        Uri uri = new Uri(url);
        Host = uri.Host;
        // With a null transformer the concatenation is just the URL, so Get, Set and SetNotFound
        // all address the same entry.
        HashCode = MD5Helper.GetHashAsBase64String(url + transformerName);
        // Groups files into subfolders by the upper-cased truncated hash; the full hash still
        // names each file, so entries sharing a subfolder stay distinct.
        Glossary = HashCode.Truncate(1).ToUpper();
      }
    }

    /// <summary>
    /// Carries the status code of a replayed cached failure so callers can handle it like a live
    /// HTTP error.
    /// </summary>
    internal class CachedHttpRequestException : HttpRequestException
    {
      public CachedHttpRequestException(string message, HttpStatusCode? statusCode) : base(message, null, statusCode)
      {
      }
    }

    private enum CachedError
    {
      HttpRequestNotFound,
    }

    private readonly string _baseFolder;
    private readonly ReaderWriterLockLite _cacheLock;

    [UsedByResolver]
    public DownloadCache(
      IApplicationContext applicationContext,
      ILogService logService,
      IRootTypeResolver typeResolver
    )
    {
      _cacheLock = new ReaderWriterLockLite(null);
      _baseFolder = Path.Combine(applicationContext.CacheFolder, "Download");
    }

    private void Verbose(string message)
    {
      WorkspaceLogger.Debug($"DownloadCache: {message}");
    }

    private string GetInfoFileName(CacheEntry cacheEntry)
    {
      var downloadCacheFolder = GetDownloadCacheFolder(cacheEntry);
      return Path.Combine(downloadCacheFolder, $"{cacheEntry.HashCode}.json");
    }

    private string GetDataFileName(CacheEntry cacheEntry)
    {
      var downloadCacheFolder = GetDownloadCacheFolder(cacheEntry);
      return Path.Combine(downloadCacheFolder, $"{cacheEntry.HashCode}.bin");
    }

    /// <summary>
    /// Gives the layout &lt;CacheFolder&gt;/Download/&lt;host&gt;/&lt;letter&gt;, holding
    /// &lt;hash&gt;.json and &lt;hash&gt;.bin.
    /// </summary>
    private string GetDownloadCacheFolder(CacheEntry cacheEntry)
    {
      var host = cacheEntry.Host.ConvertToValidFileName();
      return Path.Combine(_baseFolder, host, cacheEntry.Glossary);
    }

    /// <summary>
    /// Checked on both the read and the write path, so local hosts are never stored or served.
    /// </summary>
    private static bool IsAcceptableToCache(CacheEntry cacheEntry)
    {
      return !cacheEntry.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
             && !cacheEntry.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns (data, null) on a hit, (null, exception) for a cached error and (null, null) on any
    /// miss; exceptions inside the try, including the UnexpectedValueException throws, are logged
    /// and become a miss.
    /// </summary>
    private (byte[], Exception) TryGetCachedData(string requestUri, string transformerName, DownloadServiceCacheMode cacheMode, out DateTime? cacheUpdateTime)
    {
      cacheUpdateTime = null;
      if (cacheMode == DownloadServiceCacheMode.NeverCache)
        return (null, null);

      // Taken before the lock, so time spent waiting for a writer does not move the comparison
      // time.
      var localDateTime = DateTime.Now;
      var cacheEntry = new CacheEntry(requestUri, transformerName);
      if (!IsAcceptableToCache(cacheEntry))
        return (null, null);

      using (_cacheLock.EnterRead())
        try
        {
          var infoFileName = GetInfoFileName(cacheEntry);
          if (!File.Exists(infoFileName))
          {
            return (null, null);
          }

          var responseInfo = JsonSerializer.Deserialize<InfoObject>(File.ReadAllText(infoFileName));
          if (responseInfo == null || responseInfo.Url == null)
            return (null, null);

          // Entries written through Set have a null transformer, so they match only reads that
          // also pass null.
          if (responseInfo.Transformer != transformerName)
            return (null, null);

          // Set before the error and freshness checks, so callers get the stored time even when
          // the result is a miss.
          cacheUpdateTime = responseInfo.UpdateTime;

          // Errors are returned before any freshness check, so a stored not-found is replayed
          // whatever its age and cache mode.
          if (responseInfo.ErrorCode.HasValue)
          {
            switch (responseInfo.ErrorCode.Value)
            {
              case CachedError.HttpRequestNotFound:
                return (null, new CachedHttpRequestException(responseInfo.ErrorMessage, HttpStatusCode.NotFound));

              default:
                throw new UnexpectedValueException(responseInfo.ErrorCode.Value);
            }
          }

          if (responseInfo.DataFileName == null)
            return (null, null);

          // A mismatch only logs a warning; the entry is still served.
          if (!responseInfo.Url.Equals(requestUri, StringComparison.OrdinalIgnoreCase))
          {
            WorkspaceLogger.Warning(string.Format(Resources.DownloadService_TryGetCachedData_Cache_file_should_be_associated_with, infoFileName, requestUri, responseInfo.Url));
          }

          // For example, on Sunday the loop steps back to Friday, so data written on Friday counts
          // as fresh all weekend, and then the Daily check applies.
          if (cacheMode == DownloadServiceCacheMode.CachedDay)
          {
            // Откат на пятницу при запросе в выходные
            while (localDateTime.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
              localDateTime = localDateTime.AddDays(-1);
            cacheMode = DownloadServiceCacheMode.Daily;
          }

          if (cacheMode == DownloadServiceCacheMode.Daily)
          {
            if (localDateTime.Date != responseInfo.UpdateTime.Date)
              return (null, null);
          }
          else if (cacheMode == DownloadServiceCacheMode.Hourly)
          {
            if (localDateTime.Date != responseInfo.UpdateTime.Date ||
                localDateTime.Hour != responseInfo.UpdateTime.Hour)
              return (null, null);
          }
          else if (cacheMode == DownloadServiceCacheMode.Every10Minute)
          {
            // Minutes are bucketed by integer division: 10:31 and 10:37 both give 3 and match,
            // while 10:41 gives 4 and misses.
            if (localDateTime.Date != responseInfo.UpdateTime.Date ||
                localDateTime.Hour != responseInfo.UpdateTime.Hour ||
                localDateTime.Minute / 10 != responseInfo.UpdateTime.Minute / 10)
              return (null, null);
          }
          else if (cacheMode == DownloadServiceCacheMode.EveryMinute)
          {
            if (localDateTime.Date != responseInfo.UpdateTime.Date ||
                localDateTime.Hour != responseInfo.UpdateTime.Hour ||
                localDateTime.Minute != responseInfo.UpdateTime.Minute)
              return (null, null);
          }
          else if (cacheMode == DownloadServiceCacheMode.Forever)
          {
            // Do nothing -- accumulating to return data
          }
          else throw new UnexpectedValueException(cacheMode);

          // The stored name is resolved against the folder derived from this request, not against
          // a path kept in the info file.
          var dataCacheName = Path.Combine(GetDownloadCacheFolder(cacheEntry), responseInfo.DataFileName);
          if (!File.Exists(dataCacheName))
          {
            return (null, null);
          }

          Verbose("Cached request: " + requestUri);
          return (File.ReadAllBytes(dataCacheName), null);
        }
        catch (Exception ex)
        {
          WorkspaceLogger.Error(ex);
        }

      return (null, null);
    }

    #region IDownloadCache

    public byte[] Get(string requestUri, DownloadServiceCacheMode cacheMode, out DateTime? cacheUpdateTime)
    {
      // A null transformer matches the entries written by Set and SetNotFound.
      var (data, exception) = TryGetCachedData(requestUri, null, cacheMode, out cacheUpdateTime);
      if (exception != null)
        throw exception;
      return data;
    }

    private void ExecuteCacheWriting(string requestUri, string transformerName, Action<InfoObject, string> writeFunc)
    {
      // Stored as local time, the same clock that reads compare against.
      var localDateTime = DateTime.Now;
      var cacheEntry = new CacheEntry(requestUri, transformerName);
      if (!IsAcceptableToCache(cacheEntry))
        return;

      using (_cacheLock.EnterWrite())
        try
        {
          var infoFileName = GetInfoFileName(cacheEntry);
          // Creates the host and letter folders on the first write.
          infoFileName.EnsureFileDirectoryExists();
          var infoObject = new InfoObject(requestUri, transformerName, localDateTime);
          var dataFileName = GetDataFileName(cacheEntry);
          // Runs before the info file is written, so the info points at a data file only after
          // that file exists; if the callback throws, the previous info file stays and the error
          // is logged.
          writeFunc.Invoke(infoObject, dataFileName);
          // File.Create truncates an existing info file, replacing the previous entry.
          using var writer = File.Create(infoFileName);
          JsonSerializer.Serialize(writer, infoObject, new JsonSerializerOptions() { WriteIndented = true });
        }
        catch (Exception ex)
        {
          WorkspaceLogger.Error(ex);
        }
    }

    private void SetCachedDataAsError(string requestUri, string transformerName, CachedError errorCode, string errorMessage)
    {
      ExecuteCacheWriting(requestUri, transformerName, (infoObject, dataFileName) =>
      {
        // Removes stale data so an error entry leaves no old data file beside it.
        if (File.Exists(dataFileName))
          File.Delete(dataFileName);
        infoObject.ErrorCode = errorCode;
        infoObject.ErrorMessage = errorMessage;
      });
    }

    public void Set(string requestUri, byte[] data)
    {
      ExecuteCacheWriting(requestUri, null, (infoObject, dataFileName) =>
      {
        // Overwrites any previous data; the info written afterwards has no error code, which
        // clears an earlier not-found.
        File.WriteAllBytes(dataFileName, data);
        infoObject.DataFileName = Path.GetFileName(dataFileName);
      });
    }

    public void SetNotFound(string requestUri, string errorMessage)
    {
      // Get later rethrows this as a CachedHttpRequestException with status 404.
      SetCachedDataAsError(requestUri, null, CachedError.HttpRequestNotFound, errorMessage);
    }

    #endregion
  }
}
