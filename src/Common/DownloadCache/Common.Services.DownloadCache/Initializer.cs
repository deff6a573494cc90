/*
 * Registers the disk download cache as the single shared IDownloadCache, so every consumer uses
 * one lock and one cache folder.
 */
using Common.Define.Services.Resolver;

using Lib.NetExtension.Attributes.Code;

namespace Common.Services.DownloadCache
{
  [ExportedType]
  public static class Initializer
  {
    public static void Add(this ITypeRegistrar container)
    {
      container.RegisterSingleton<Common.Define.Services.DownloadCache.IDownloadCache, Common.Services.DownloadCache.DownloadCache>();
    }
  }
}
