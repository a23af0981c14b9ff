/*
 * Parses command-line arguments into typed settings and reads them back. Config keeps a list of
 * ConfigItem, and parseArguments works in three steps: it clears every Value, hands the text of
 * each -key=value argument to the virtual Parse of every item with that key, and then checks the
 * required items. The indexer reads a result by name or key and falls back to Default. Items must
 * be in Items before parseArguments runs, or their keys count as unknown. The static Instance
 * gives one shared Config. Subclasses set Default and replace Parse with stricter checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lordalix.Config
{
    /*
    * ConfigItem
    */
    public class ConfigItem
    {
        public ConfigItem(string name, string key, string description, bool required = false)
        {
            Name = name;
            Key = key;
            Description = description;
            Required = required;
        }

        public string Name { get; }
        public string Key { get; }
        public string Description { get; }
        public bool Required { get; }
        /// <summary>
        /// Only subclasses can set this, so a plain ConfigItem has a null default: its help line
        /// shows none, and the indexer gives null while it is unset.
        /// </summary>
        public object Default { get; protected set; }
        /// <summary>
        /// Stays null until parseArguments assigns it, and each parseArguments call clears it
        /// first.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Turns the text after "-key=" into the item's value, or throws with the reason.
        /// </summary>
        public virtual object Parse(string text)
        {
            // Any text is accepted unchanged, including the empty string that a bare "-key" with
            // no "=" produces.
            return text;
        }
    }

    public class ConfigItemInteger : ConfigItem
    {
        public ConfigItemInteger(string name, string key, string description, int defaultValue) : base(name, key, description)
        {
            Default = defaultValue;
        }

        /// <summary>
        /// Both bounds are inclusive, and these defaults let every int pass the range check.
        /// </summary>
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;

        public override object Parse(string text)
        {
            // Text that is not an integer fails here, and so does a value that overflows an int,
            // such as "3000000000".
            if (!int.TryParse(text, out int value))
            {
                throw new FormatException($"\"{text}\" is not an integer");
            }
            if (value < Minimum || value > Maximum)
            {
                // For example, with Minimum 1 and Maximum 10 the text "11" fails with "11 is not
                // between 1 and 10".
                throw new FormatException($"{value} is not between {Minimum} and {Maximum}");
            }
            return value;
        }
    }

    public class ConfigItemEnum<T> : ConfigItem where T : struct
    {
        public ConfigItemEnum(string name, string key, string description) : base(name, key, description)
        {
        }

        public override object Parse(string text)
        {
            // Matching ignores case, so "readdata" gives ReadData. IsDefined rejects a numeric
            // text that parses to no member, such as "99" for a three-member enum.
            if (!Enum.TryParse(text, true, out T value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new FormatException($"\"{text}\" is none of {string.Join(", ", Enum.GetNames(typeof(T)))}");
            }
            return value;
        }
    }

    /*
    * Config
    */
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        /// <summary>
        /// An item is found by its name or its key, in any case; an unset item gives its default.
        /// </summary>
        public object this[string name]
        {
            get
            {
                // A match on the name is tried before any match on the key. Among duplicates the
                // first item in the list wins.
                var item = Items.FirstOrDefault(i => name.Equals(i.Name, StringComparison.OrdinalIgnoreCase))
                    ?? Items.FirstOrDefault(i => name.Equals(i.Key, StringComparison.OrdinalIgnoreCase));
                // An item that was parsed to "" keeps "" here, because only null falls back to
                // Default.
                return item == null ? null : item.Value ?? item.Default;
            }
        }

        /// <summary>
        /// Reads arguments of the form -key=value. Every item with that key takes the value, so an
        /// item added twice stays consistent.
        /// </summary>
        public bool parseArguments(string[] args, out string err)
        {
            err = "";
            // Clearing first keeps values from an earlier call from surviving into this one.
            Items.ForEach(i => i.Value = null);
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                // Any number of leading '-' or '/' is removed, so "--port=5" and "/port=5" give
                // the same key. Only the first '=' splits, so "-q=a=b" gives the text "a=b".
                var key = (separator < 0 ? arg : arg.Substring(0, separator)).TrimStart('-', '/');
                var text = separator < 0 ? "" : arg.Substring(separator + 1);
                var items = Items.Where(i => key.Equals(i.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (items.Count == 0)
                {
                    err = $"Unknown argument \"{arg}\"";
                    // Parsing stops at the first unknown argument, and the values set before it
                    // are kept.
                    return false;
                }
                try
                {
                    // When Parse throws for a later item with the same key, the earlier items
                    // already hold the new value. Only FormatException is caught here; any other
                    // exception propagates.
                    items.ForEach(i => i.Value = i.Parse(text));
                }
                catch (FormatException e)
                {
                    err = $"Invalid value for -{key}: {e.Message}";
                    return false;
                }
            }
            // A required item given "-key" or "-key=" still counts as missing, because the base
            // Parse stores "". An integer item stores an int, so it is never "" here.
            var missing = Items.FirstOrDefault(i => i.Required && (i.Value == null || "".Equals(i.Value)));
            if (missing != null)
            {
                err = $"Missing required argument -{missing.Key}";
                return false;
            }
            return true;
        }

        public string getHelpText()
        {
            var sb = new StringBuilder("Arguments:");
            foreach (var item in Items)
            {
                sb.AppendLine();
                // For example, key "port", description "Port" and default 5 give the line "
                // -port=<value>\tPort (default: 5)".
                sb.AppendFormat("  -{0}=<value>\t{1}{2}{3}", item.Key, item.Description,
                    item.Required ? " (required)" : "", item.Default != null ? $" (default: {item.Default})" : "");
            }
            return sb.ToString();
        }
    }
}
