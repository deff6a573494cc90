/*
 * Tests the download cache against real files. Each test gets a new temporary cache folder,
 * registers the host services and the cache through Initializer.Add as the host does, and resolves
 * IDownloadCache. The tests then read, corrupt or rewrite the .json info file kept for each entry
 * under Download/<host>. xUnit creates a new instance for each test, so the constructor and
 * Dispose bracket every test.
 */
using System.Net;
using System.Text.Json.Nodes;
using Common.Define.Services;
using Common.Define.Services.DownloadCache;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Common.Services.DownloadCache;
using Host;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
  public sealed class DownloadCacheTests : IDisposable
  {
    // The standard Base64 of each URL's MD5 holds a '/': both are kept only under a file-name-safe hash.
    private const string Url = "https://example.com/c";
    private const string OtherUrl = "https://example.org/c";

    /// <summary>
    /// Giving each instance its own folder keeps tests from seeing each other's entries; Dispose
    /// deletes the folder with everything in it.
    /// </summary>
    private readonly string _cacheFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly IDownloadCache _cache;

    public DownloadCacheTests()
    {
      var services = new ServiceCollection();
      services.AddSingleton<IApplicationContext>(new ApplicationContext(_cacheFolder));
      services.AddSingleton<ILogService, LogService>();
      services.AddSingleton<IRootTypeResolver, RootTypeResolver>();
      // The cache must be registered before BuildServiceProvider, because the provider only
      // resolves what the collection held when it was built.
      Initializer.Add(new ServiceCollectionRegistrar(services));
      _cache = services.BuildServiceProvider().GetRequiredService<IDownloadCache>();
    }

    public void Dispose()
    {
      Directory.Delete(_cacheFolder, true);
    }

    private string InfoFile(string host)
    {
      // Single throws unless exactly one info file lies anywhere under that host's folder, so
      // callers need exactly one stored entry for the host.
      return Directory.GetFiles(Path.Combine(_cacheFolder, "Download", host), "*.json", SearchOption.AllDirectories).Single();
    }

    private void RewriteInfo(string key, JsonNode value)
    {
      // Always edits the example.com entry, which is the one stored for Url.
      var infoFile = InfoFile("example.com");
      var info = JsonNode.Parse(File.ReadAllText(infoFile));
      info[key] = value;
      File.WriteAllText(infoFile, info.ToJsonString());
    }

    [Fact]
    public void SetThenGetReturnsTheBytesOfEachUrl()
    {
      _cache.Set(Url, [1, 2]);
      _cache.Set(OtherUrl, [3]);

      Assert.Equal([1, 2], _cache.Get(Url, DownloadServiceCacheMode.Forever, out var updateTime));
      Assert.NotNull(updateTime);
      Assert.Equal([3], _cache.Get(OtherUrl, DownloadServiceCacheMode.Forever, out _));
      Assert.Null(_cache.Get("https://example.com/d", DownloadServiceCacheMode.Forever, out _));
      var infoFile = InfoFile("example.org");
      var glossaryFolder = Path.GetDirectoryName(infoFile);
      // The info file lies in a subfolder named by its own first character in upper case; a name
      // starting with 'q' would sit under Download/example.org/Q.
      Assert.Equal(Path.Combine(_cacheFolder, "Download", "example.org", Path.GetFileName(infoFile)[..1].ToUpper()), glossaryFolder);
    }

    /// <summary>
    /// ageInMinutes moves the stored update time back. Each mode is served at age 0 and missed at
    /// exactly its period (1440, 60, 10 or 1 minutes). NeverCache misses at once, and Forever still
    /// serves after ten years.
    /// </summary>
    [Theory]
    [InlineData(DownloadServiceCacheMode.NeverCache, 0, false)]
    [InlineData(DownloadServiceCacheMode.CachedDay, 0, true)]
    [InlineData(DownloadServiceCacheMode.CachedDay, -24 * 60, false)]
    [InlineData(DownloadServiceCacheMode.Daily, 0, true)]
    [InlineData(DownloadServiceCacheMode.Daily, -24 * 60, false)]
    [InlineData(DownloadServiceCacheMode.Hourly, 0, true)]
    [InlineData(DownloadServiceCacheMode.Hourly, -60, false)]
    [InlineData(DownloadServiceCacheMode.Every10Minute, 0, true)]
    [InlineData(DownloadServiceCacheMode.Every10Minute, -10, false)]
    [InlineData(DownloadServiceCacheMode.EveryMinute, 0, true)]
    [InlineData(DownloadServiceCacheMode.EveryMinute, -1, false)]
    [InlineData(DownloadServiceCacheMode.Forever, -10 * 365 * 24 * 60, true)]
    public void GetServesAnEntryOnlyWhileFreshForTheMode(DownloadServiceCacheMode cacheMode, int ageInMinutes, bool served)
    {
      _cache.Set(Url, [1]);
      var updateTime = DateTime.Now;
      // On a weekend CachedDay serves the entries of the Friday before.
      while (cacheMode == DownloadServiceCacheMode.CachedDay && updateTime.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        updateTime = updateTime.AddDays(-1);
      // Overwriting UpdateTime in the info file ages the entry without waiting.
      RewriteInfo("UpdateTime", updateTime.AddMinutes(ageInMinutes));

      Assert.Equal(served, _cache.Get(Url, cacheMode, out _) != null);
    }

    [Fact]
    public void LocalHostsAreNeitherStoredNorServed()
    {
      foreach (var url in new[] { "http://localhost/a", "http://127.0.0.1/a" })
      {
        _cache.Set(url, [1]);
        Assert.Null(_cache.Get(url, DownloadServiceCacheMode.Forever, out _));
      }
      // No Download folder means Set wrote nothing for either loopback address.
      Assert.False(Directory.Exists(Path.Combine(_cacheFolder, "Download")));
    }

    [Fact]
    public void ACorruptInfoFileIsAMiss()
    {
      _cache.Set(Url, [1]);
      File.WriteAllText(InfoFile("example.com"), "{ not json");

      // Info that cannot be parsed gives null rather than an exception.
      Assert.Null(_cache.Get(Url, DownloadServiceCacheMode.Forever, out _));
    }

    [Fact]
    public void AnInfoFileOfAnotherUrlStillServesItsBytes()
    {
      _cache.Set(Url, [1]);
      RewriteInfo("Url", "https://example.com/other");

      // Get still returns the bytes, so the Url kept in the info file is not compared with the
      // requested one.
      Assert.Equal([1], _cache.Get(Url, DownloadServiceCacheMode.Forever, out _));
    }

    [Fact]
    public void ANotFoundUrlThrowsItsMessageAndLosesItsData()
    {
      _cache.Set(Url, [1]);
      _cache.SetNotFound(Url, "gone");

      var exception = Assert.ThrowsAny<HttpRequestException>(() => _cache.Get(Url, DownloadServiceCacheMode.Daily, out _));
      Assert.Equal(HttpStatusCode.NotFound, exception.StatusCode);
      Assert.Equal("gone", exception.Message);
      // The bytes stored earlier are deleted, so no .bin file is left anywhere under the cache
      // folder.
      Assert.Empty(Directory.GetFiles(_cacheFolder, "*.bin", SearchOption.AllDirectories));
    }
  }
}
