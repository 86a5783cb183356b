using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class CommandLineMapper
  {
    public static class CLI
    {
      /// <summary>
      /// The product with the program's version, and a copyright line from the birth year to the
      /// program's build.
      /// </summary>
      [NotNull]
      public static string GreetingOf([NotNull] string product, int birthYear)
      {
        var assembly = typeof(CommandLineMapper).Assembly;
        return string.Format("JetBrains {0} (v{1}){2}Copyright (C) {3}-{4:yyyy} JetBrains s.r.o. All rights reserved.",
          product, assembly.GetName().Version, Environment.NewLine, birthYear, assembly.GetPath().FileModificationTimeUtc);
      }
    }
  }
}
