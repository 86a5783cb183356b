using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NDesk.Options {

	/// <summary>
	/// Whether an option takes no value, may take one, or must take one.
	/// </summary>
	public enum OptionValueType {
		None,
		Optional,
		Required,
	}

	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

	/// <summary>
	/// One option: its names, the kind of value it takes, its description and what it does.
	/// </summary>
	public class Option {
		public readonly string[] Names;
		public readonly OptionValueType Type;
		public readonly string Description;
		public readonly Action<string> Action;

		/// <summary>
		/// Names are joined by '|'; a trailing ':' makes the value optional, a trailing '=' required.
		/// </summary>
		public Option (string prototype, string description, Action<string> action)
		{
			Names = prototype.Split ('|').Select (n => n.TrimEnd (':', '=')).ToArray ();
			Type = prototype.EndsWith ("=") ? OptionValueType.Required
				: prototype.EndsWith (":") ? OptionValueType.Optional : OptionValueType.None;
			Description = description;
			Action = action;
		}
	}

	public class OptionException : Exception {
		public string OptionName { get; private set; }

		public OptionException (string message, string optionName)
			: base (message)
		{
			OptionName = optionName;
		}
	}

	/// <summary>
	/// Options given as "/name", "-name" or "--name"; a switch may end in '+' or '-', a value follows
	/// '=' or ':', and a required value may also be the next argument.
	/// </summary>
	public class OptionSet : List<Option> {
		private static readonly Regex ourArgument = new Regex (@"^(--|-|/)(?<name>[^:=+-][^:=]*?)(?<flag>[+-])?([:=](?<value>.*))?$");

		public void Add (string prototype, string description, Action<string> action)
		{
			Add (new Option (prototype, description, action));
		}

		/// <summary>
		/// The value is converted to T; an IEnumerable&lt;string&gt; takes a comma-separated list.
		/// </summary>
		public void Add<T> (string prototype, string description, Action<T> action)
		{
			Add (prototype, description, v => action (Convert<T> (v, prototype)));
		}

		private static T Convert<T> (string value, string prototype)
		{
			if (typeof (T) == typeof (IEnumerable<string>))
				return (T) (object) value.Split (',');
			try {
				return (T) TypeDescriptor.GetConverter (typeof (T)).ConvertFromString (null, CultureInfo.InvariantCulture, value);
			}
			catch (Exception) {
				throw new OptionException (string.Format ("Could not convert \"{0}\" to {1} for option \"{2}\"", value, typeof (T).Name, prototype), prototype);
			}
		}

		/// <summary>
		/// Runs the action of each option given and returns the arguments that are no option.
		/// </summary>
		public List<string> Parse (IEnumerable<string> arguments)
		{
			var unprocessed = new List<string> ();
			var args = arguments.ToList ();
			for (int i = 0; i < args.Count; ++i) {
				Match m = ourArgument.Match (args [i]);
				string name = m.Groups ["name"].Value;
				Option option = m.Success ? this.FirstOrDefault (o => o.Names.Contains (name)) : null;
				Group flag = m.Groups ["flag"], value = m.Groups ["value"];
				if (option == null || (option.Type == OptionValueType.None ? value.Success : flag.Success)) {
					unprocessed.Add (args [i]);
					continue;
				}
				switch (option.Type) {
				case OptionValueType.None:
					option.Action (flag.Value == "-" ? null : args [i]);
					break;
				case OptionValueType.Optional:
					option.Action (value.Success ? value.Value : null);
					break;
				default:
					if (!value.Success && i + 1 == args.Count)
						throw new OptionException (string.Format ("Missing value for option \"{0}\"", args [i]), name);
					option.Action (value.Success ? value.Value : args [++i]);
					break;
				}
			}
			return unprocessed;
		}

		public void WriteOptionDescriptions (TextWriter writer)
		{
			foreach (Option option in this) {
				string suffix = option.Type == OptionValueType.Required ? "=<value>"
					: option.Type == OptionValueType.Optional ? "[=<value>]" : "";
				writer.WriteLine ("  {0,-32} {1}", string.Join (", ", option.Names.Select (n => "/" + n + suffix)), option.Description);
			}
		}
	}
}
