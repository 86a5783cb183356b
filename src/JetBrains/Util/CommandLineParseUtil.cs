using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class CommandLineParseUtil
  {
    private static readonly Regex ourOption = new Regex(@"^/(?<name>[^=:+-]+)((?<sign>[+-])|[=:](?<value>.*))?$");

    /// <summary>
    /// Calls the handler for each "/name", "/name+", "/name-", "/name=value" or "/name:value"
    /// argument and returns the other arguments.
    /// </summary>
    [NotNull]
    public static string[] Parse([NotNull] string[] args, [NotNull] Action<Option> handler)
    {
      var rest = new List<string>();
      foreach (var arg in args)
      {
        var match = ourOption.Match(arg);
        if (match.Success)
        {
          var value = match.Groups["value"];
          handler(new Option(match.Groups["name"].Value, match.Groups["sign"].Value, value.Success ? value.Value : null));
        }
        else
          rest.Add(arg);
      }
      return rest.ToArray();
    }

    /// <summary>
    /// One option; a value of another kind than the one asked for is an error that names it.
    /// </summary>
    public sealed class Option
    {
      private readonly string myName;
      private readonly string mySign;
      private readonly string myValue;

      public Option([NotNull] string name, [NotNull] string sign, string value)
      {
        myName = name;
        mySign = sign;
        myValue = value;
      }

      public bool MatchIgnoreCase([NotNull] params string[] names)
      {
        return names.Any(name => string.Equals(name, myName, StringComparison.OrdinalIgnoreCase));
      }

      /// <summary>
      /// True for an option given with no value.
      /// </summary>
      public bool NoneValue
      {
        get
        {
          if (mySign.Length > 0 || myValue != null)
            throw Error("takes no value");
          return true;
        }
      }

      [NotNull]
      public string StringValue
      {
        get
        {
          if (myValue == null)
            throw Error("needs a value");
          return myValue;
        }
      }

      /// <summary>
      /// True for no value, '+' or '-'.
      /// </summary>
      public bool IsBooleanValue
      {
        get { return myValue == null; }
      }

      /// <summary>
      /// False for '-', true for '+' or no value.
      /// </summary>
      public bool BooleanValue
      {
        get
        {
          if (!IsBooleanValue)
            throw Error("takes only '+' or '-'");
          return mySign != "-";
        }
      }

      [NotNull]
      private Exception Error([NotNull] string text)
      {
        return new ApplicationException(string.Format("Option '/{0}' {1}", myName, text));
      }
    }
  }
}
