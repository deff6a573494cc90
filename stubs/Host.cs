// Plain stand-in for the host application's side: its application context, log service and type resolver,
// and its container, which hands registrations on to Microsoft.Extensions.DependencyInjection.
using Common.Define.Services;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Microsoft.Extensions.DependencyInjection;

namespace Host
{
  public sealed class ApplicationContext : IApplicationContext
  {
    public string CacheFolder { get; }

    public ApplicationContext(string cacheFolder)
    {
      CacheFolder = cacheFolder;
    }
  }

  public sealed class LogService : ILogService
  {
  }

  public sealed class RootTypeResolver : IRootTypeResolver
  {
  }

  public sealed class ServiceCollectionRegistrar : ITypeRegistrar
  {
    private readonly IServiceCollection _services;

    public ServiceCollectionRegistrar(IServiceCollection services)
    {
      _services = services;
    }

    public void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
    {
      _services.AddSingleton<TService, TImplementation>();
    }
  }
}
