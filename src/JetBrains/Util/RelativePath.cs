using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A relative path with '/' between its parts and none at its ends, as it stands in a URL.
  /// </summary>
  public class RelativePath
  {
    private RelativePath([NotNull] string path)
    {
      FullPath = path.Replace('\\', '/').Trim('/');
    }

    [NotNull]
    public string FullPath { get; private set; }

    [NotNull]
    public static RelativePath Parse([NotNull] string path)
    {
      return new RelativePath(path);
    }

    public static explicit operator RelativePath([NotNull] string path)
    {
      return Parse(path);
    }
  }
}
