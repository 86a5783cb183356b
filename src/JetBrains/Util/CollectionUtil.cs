/*
 * Emptiness checks written as extensions. IsNullOrEmpty works on a null string, because an
 * extension call passes its receiver as an ordinary argument.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class CollectionUtil
  {
    public static bool IsEmpty<T>([NotNull] this IEnumerable<T> collection)
    {
      return !collection.Any();
    }
  }

  public static class StringUtil
  {
    public static bool IsNullOrEmpty(this string value)
    {
      return string.IsNullOrEmpty(value);
    }
  }
}
