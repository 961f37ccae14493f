// Stand-in of BepInEx's configuration: entries bound to a real INI file, written by Bind or Save
// (never by the constructor) and read back by Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>
        /// Read-only in this stub; in BepInEx, Value also has a setter that raises SettingChanged
        /// and saves the file when SaveOnConfigSet is true.
        /// </summary>
        public T Value => _value;

        /// <summary>A value from the file or the default, held to the acceptable range.</summary>
        internal override object Boxed
        {
            get => _value;
            set => _value = (T)(Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value));
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file that no entry is bound to yet; kept on save.</summary>
        private readonly Dictionary<(string, string), string> _orphans = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Boxed = _orphans.Remove((section, key), out var raw) && TryParse(raw, typeof(T), out var read) ? read : defaultValue;
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                var equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals <= 0) continue;
                var key = line[..equals].Trim();
                var value = line[(equals + 1)..].Trim();
                if (_entries.TryGetValue((section, key), out var entry))
                { if (TryParse(value, entry.Boxed.GetType(), out var read)) entry.Boxed = read; }
                else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var rows = _entries.Select(e => (e.Key, Text: Format(e.Value.Boxed), e.Value.Description.Description))
                .Concat(_orphans.Select(o => (o.Key, Text: o.Value, Description: (string)null)));
            foreach (var group in rows.GroupBy(r => r.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var row in group)
                {
                    // Only the description is written above each entry here; BepInEx also writes
                    // the setting type, default value and acceptable values as # lines.
                    if (row.Description != null) text.Append("## ").AppendLine(row.Description.Replace("\n", " "));
                    text.Append(row.Key.Item2).Append(" = ").AppendLine(row.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format(object value) =>
            value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(string) ? text
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
