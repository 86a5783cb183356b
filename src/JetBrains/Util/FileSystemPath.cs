/*
 * Holds a path string made absolute, and offers its file name, its last write time and a '/'
 * operator that joins a relative part. An empty input stays empty instead of reaching
 * Path.GetFullPath, and FileSystemPathEx tests for that case and for null.
 */
using System;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// An absolute file system path; a backslash separates its parts as a slash does.
  /// </summary>
  public class FileSystemPath
  {
    public FileSystemPath([NotNull] string path)
    {
      // Backslashes become the platform separator first, so on Linux "a\\b" resolves as a/b under
      // the current directory.
      FullPath = path.Length == 0 ? "" : Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
    }

    [NotNull]
    public string FullPath { get; private set; }

    [NotNull]
    public string Name
    {
      get { return Path.GetFileName(FullPath); }
    }

    public DateTime FileModificationTimeUtc
    {
      get { return File.GetLastWriteTimeUtc(FullPath); }
    }

    [NotNull]
    public static FileSystemPath Parse([NotNull] string path)
    {
      return new FileSystemPath(path);
    }

    [NotNull]
    public static FileSystemPath operator /([NotNull] FileSystemPath path, [NotNull] string relativePath)
    {
      return new FileSystemPath(Path.Combine(path.FullPath, relativePath));
    }
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path)
    {
      return path == null || path.FullPath.Length == 0;
    }
  }
}
