// Stand-in for the maker's utility library Lib.NetExtension, which can't be had here:
// only the members that Common.Services.DownloadCache calls.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Lib.NetExtension.Attributes.Code
{
  public sealed class ExportedTypeAttribute : Attribute
  {
  }

  public sealed class EntityFieldAttribute : Attribute
  {
  }
}

namespace Lib.NetExtension.Serialization
{
  public sealed class UsedBySerializerAttribute : Attribute
  {
  }
}

namespace Lib.NetExtension.Exceptions
{
  public class UnexpectedValueException : Exception
  {
    public UnexpectedValueException(object value) : base($"Unexpected value: {value}")
    {
    }
  }
}

namespace Lib.NetExtension.Extensions
{
  public static class StringExtensions
  {
    public static string Truncate(this string value, int maxLength)
    {
      return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }

    public static string ConvertToValidFileName(this string value)
    {
      foreach (var invalidChar in Path.GetInvalidFileNameChars())
        value = value.Replace(invalidChar, '_');
      return value;
    }

    public static void EnsureFileDirectoryExists(this string filePath)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(filePath));
    }
  }
}

namespace Lib.NetExtension.Helpers
{
  public static class MD5Helper
  {
    // File-name-safe Base64 ('-' and '_' for '+' and '/'): the hash is used as a file name.
    public static string GetHashAsBase64String(string value)
    {
      return Base64Url.EncodeToString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }
  }
}

namespace Lib.NetExtension.Misc
{
  public sealed class ReaderWriterLockLite
  {
    private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

    public ReaderWriterLockLite(string name)
    {
    }

    public IDisposable EnterRead()
    {
      _lock.EnterReadLock();
      return new Releaser(_lock.ExitReadLock);
    }

    public IDisposable EnterWrite()
    {
      _lock.EnterWriteLock();
      return new Releaser(_lock.ExitWriteLock);
    }

    private sealed class Releaser : IDisposable
    {
      private readonly Action _release;

      public Releaser(Action release)
      {
        _release = release;
      }

      public void Dispose()
      {
        _release();
      }
    }
  }
}
