// Does the host's part: registers its services, calls Initializer.Add, resolves IDownloadCache and runs one command.
//   CACHE_FOLDER set URL FILE            stores FILE's bytes for URL
//   CACHE_FOLDER notfound URL MESSAGE    records that URL answered 404 with MESSAGE
//   CACHE_FOLDER get URL MODE            prints the update time and the cached bytes as text, or "not cached"
using System.Text;
using Common.Define.Services;
using Common.Define.Services.DownloadCache;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Common.Services.DownloadCache;
using Host;
using Microsoft.Extensions.DependencyInjection;

// Arguments are not checked: a command with too few of them ends in IndexOutOfRangeException.
var services = new ServiceCollection();
services.AddSingleton<IApplicationContext>(new ApplicationContext(args[0]));
services.AddSingleton<ILogService, LogService>();
services.AddSingleton<IRootTypeResolver, RootTypeResolver>();
Initializer.Add(new ServiceCollectionRegistrar(services));
// The provider is built only after Initializer.Add, because it sees only the registrations made
// before BuildServiceProvider.
var cache = services.BuildServiceProvider().GetRequiredService<IDownloadCache>();

switch (args[1])
{
  case "set":
    cache.Set(args[2], File.ReadAllBytes(args[3]));
    break;
  case "notfound":
    cache.SetNotFound(args[2], args[3]);
    break;
  case "get":
    try
    {
      // Enum.Parse takes a member name, case-sensitively, or a number; any other text throws
      // ArgumentException.
      var data = cache.Get(args[2], Enum.Parse<DownloadServiceCacheMode>(args[3]), out var updateTime);
      Console.WriteLine(data == null ? "not cached" : $"{updateTime:O}\n{Encoding.UTF8.GetString(data)}");
    }
    catch (HttpRequestException ex)
    {
      Console.WriteLine($"{ex.Message} ({ex.StatusCode})");
    }
    break;
  default:
    Console.Error.WriteLine("usage: CACHE_FOLDER set URL FILE | CACHE_FOLDER notfound URL MESSAGE | CACHE_FOLDER get URL MODE");
    return 1;
}
return 0;
