// Stand-in for BepInEx.Configuration: a real text config file ("[Section]", "# description",
// "Key = value"), written with defaults when missing and read back typed on the next load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract string Serialized();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public T DefaultValue { get; }
        public T Value { get => value; set { this.value = value; file.Save(); } }

        internal ConfigEntry(ConfigFile file, T defaultValue, T value) { this.file = file; DefaultValue = defaultValue; this.value = value; }
        public override string Serialized() => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
            {
                try { value = Parse<T>(text); } catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                    sb.Append("# ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Serialized()).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
