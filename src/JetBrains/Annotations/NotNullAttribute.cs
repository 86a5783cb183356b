using System;

namespace JetBrains.Annotations
{
  /// <summary>
  /// The value is never null.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute
  {
  }
}
