/*
 * Stands in for MelonLoader: the mod base class and its logger, the MelonInfo registration
 * attribute, the preferences that live in UserData/MelonPreferences.cfg, and the loader's
 * environment. The host (example/) plays the loader that creates the mod and calls its hooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MelonLoader
{
    /// <summary>Names the mod's class, name and version for the loader; the author is not kept.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Writes a line prefixed with the mod's name.</summary>
    public sealed class MelonLogger
    {
        private readonly string _name;

        public MelonLogger(string name)
        {
            _name = name;
        }

        public void Msg(string message)
        {
            Console.WriteLine("[" + _name + "] " + message);
        }
    }

    public abstract class MelonMod
    {
        private MelonLogger _logger;

        /// <summary>Read from the MelonInfo attribute of the mod's assembly.</summary>
        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();

        public MelonLogger LoggerInstance => _logger ??= new MelonLogger(Info?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    /// <summary>
    /// The preferences file: "[Category]" lines, then "Identifier = value" lines, strings quoted.
    /// Each category reads the file when it is created; entries missing from it are added with their
    /// defaults and the file is written again.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = new MelonPreferences_Category(identifier, ReadSection(identifier));
            Categories[identifier] = category;
            return category;
        }

        /// <summary>The entry of a created category, or null.</summary>
        public static MelonPreferences_Entry GetEntry(string category, string identifier)
        {
            return Categories.TryGetValue(category, out MelonPreferences_Category c) ? c.GetEntry(identifier) : null;
        }

        private static Dictionary<string, string> ReadSection(string identifier)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return values;
            string section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (section == identifier && eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>Adds a missing line at the end of the category's section, or a new section.</summary>
        internal static void AppendToSection(string identifier, string line)
        {
            List<string> file = File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
            int start = file.FindIndex(l => l.Trim() == "[" + identifier + "]");
            if (start < 0)
            {
                if (file.Count > 0) file.Add("");
                file.Add("[" + identifier + "]");
                start = file.Count - 1;
            }
            int end = start + 1;
            while (end < file.Count && !file[end].Trim().StartsWith("[")) end++;
            while (end > start + 1 && file[end - 1].Trim().Length == 0) end--;
            file.Insert(end, line);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, string.Join("\n", file) + "\n", new UTF8Encoding(false));
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly Dictionary<string, string> _stored;
        private readonly Dictionary<string, MelonPreferences_Entry> _entries = new Dictionary<string, MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> stored)
        {
            _identifier = identifier;
            _stored = stored;
        }

        /// <summary>The stored value when the file has one that reads as T, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName, string description, bool isHidden, bool dontSaveDefault, Preferences.ValueValidator validator, string oldIdentifier)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(defaultValue);
            if (!_stored.TryGetValue(identifier, out string text))
            {
                MelonPreferences.AppendToSection(_identifier, identifier + " = " + entry.Text);
            }
            else
            {
                try { entry.BoxedValue = MelonPreferences_Entry.FromText(text, typeof(T)); }
                catch (FormatException) { }
            }
            _entries[identifier] = entry;
            return entry;
        }

        internal MelonPreferences_Entry GetEntry(string identifier)
        {
            return _entries.TryGetValue(identifier, out MelonPreferences_Entry entry) ? entry : null;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is string s ? "\"" + s + "\"" : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture).ToLowerInvariant();

        /// <summary>Reads a value as the file writes it; quotes around a string are optional.</summary>
        public static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}

namespace MelonLoader.Preferences
{
    /// <summary>Checks a preference's value; the mod passes none.</summary>
    public abstract class ValueValidator
    {
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the working directory, where the loader keeps mods' files.</summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
