/*
 * Extension methods on Assembly that return its file location as a FileSystemPath and read two
 * build properties from its AssemblyMetadata attributes by key.
 */
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class AssemblyUtil
  {
    [NotNull]
    public static FileSystemPath GetPath([NotNull] this Assembly assembly)
    {
      // Location is empty for an assembly loaded from bytes, and an empty string gives an empty
      // FullPath.
      return FileSystemPath.Parse(assembly.Location);
    }

    public static string GetAssemblyCustomBuildProperty_WaveMarketingName([NotNull] this Assembly assembly)
    {
      return GetMetadata(assembly, "WaveMarketingName");
    }

    public static string GetAssemblyCustomBuildProperty_SemanticVersion([NotNull] this Assembly assembly)
    {
      return GetMetadata(assembly, "SemanticVersion");
    }

    /// <summary>
    /// The value of the assembly's AssemblyMetadata with that key, or null.
    /// </summary>
    private static string GetMetadata([NotNull] Assembly assembly, [NotNull] string key)
    {
      // The key comparison is ordinal and case-sensitive, and when several attributes share a key,
      // the first one returned wins.
      var attribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key);
      return attribute == null ? null : attribute.Value;
    }
  }
}
