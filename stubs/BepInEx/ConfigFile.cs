// Stand-in for BepInEx's config file: entries are read from BepInEx/config/<GUID>.cfg under the
// working directory when the plugin is constructed, and the file is written again, with every
// bound entry, whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract Type SettingType { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract object ValueBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value, T defaultValue)
        {
            _file = file;
            _value = value;
            _default = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting Value stores it unchecked and saves. BepInEx's entry also clamps it to its
            // acceptable values and raises SettingChanged.
            set { _value = value; _file.Save(); }
        }

        internal override Type SettingType => typeof(T);
        internal override object DefaultBoxed => _default;
        internal override object ValueBoxed => _value;
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and both are written.
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_saved.TryGetValue(section + "\n" + key, out string text) && TryParse(text, out T parsed))
                value = parsed;
            var entry = new ConfigEntry<T>(this, value, defaultValue) { Section = section, Key = key, Description = description };
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Save writes only bound entries, so a key read from the file but never bound is dropped
        /// from it. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
            sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append("\n[").Append(section).Append("]\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    sb.Append("\n## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultBoxed)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.ValueBoxed)).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
