// Stand-in for the host application's framework (Common.Define.Services, .Logging, .Resolver), which can't be had here:
// only the members that Common.Services.DownloadCache calls.
namespace Common.Define.Services
{
  public interface IApplicationContext
  {
    string CacheFolder { get; }
  }
}

namespace Common.Define.Services.Logging
{
  public interface ILogService
  {
  }

  public static class WorkspaceLogger
  {
    public static void Debug(string message)
    {
      Console.Error.WriteLine($"Debug: {message}");
    }

    public static void Warning(string message)
    {
      Console.Error.WriteLine($"Warning: {message}");
    }

    public static void Error(Exception exception)
    {
      Console.Error.WriteLine($"Error: {exception}");
    }
  }
}

namespace Common.Define.Services.Resolver
{
  public sealed class UsedByResolverAttribute : Attribute
  {
  }

  public interface IRootTypeResolver
  {
  }

  public interface ITypeRegistrar
  {
    void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService;
  }
}
