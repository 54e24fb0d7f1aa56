// Stand-in for BepInEx (a small working replacement, written from the callers): a plug-in's config
// file. Read when made, its settings are bound by the plug-in, and it is written back with every
// bound setting and every value read for a key not bound (yet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        // The settings bound so far, in the order they were bound.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Text of the values read from the file for keys not bound: taken by Bind, kept by Save.
        private readonly Dictionary<ConfigDefinition, string> storedValues =
            new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// When true, each change of a value rewrites the file.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path))
            {
                Read();
            }
        }

        /// <summary>
        /// A bound setting. Throws KeyNotFoundException when the definition is not bound.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return entries[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The setting with the value read from the file, else the default. A definition bound
        /// again gives the entry made the first time.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!ConfigValueText.Supports(typeof(T)))
            {
                throw new ArgumentException("A setting of type " + typeof(T).Name + " cannot be written to a config file.");
            }

            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new InvalidOperationException("The setting " + definition + " is already bound with the type "
                    + existing.SettingType.Name + ".");
            }

            storedValues.TryGetValue(definition, out string storedText);
            storedValues.Remove(definition);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription, storedText);
            entries.Add(definition, entry);
            return entry;
        }

        /// <summary>
        /// Drops the setting and the value read for it, so Save no longer writes the key.
        /// </summary>
        public bool Remove(ConfigDefinition key)
        {
            bool boundRemoved = entries.Remove(key);
            bool storedRemoved = storedValues.Remove(key);
            return boundRemoved || storedRemoved;
        }

        /// <summary>
        /// Writes every setting, section by section, each bound one under its description.
        /// </summary>
        public void Save()
        {
            var lines = new List<(string Section, string Key, ConfigEntryBase Entry, string Text)>();
            foreach (ConfigEntryBase entry in entries.Values)
            {
                lines.Add((entry.Definition.Section, entry.Definition.Key, entry, entry.GetSerializedValue()));
            }
            foreach (KeyValuePair<ConfigDefinition, string> stored in storedValues)
            {
                lines.Add((stored.Key.Section, stored.Key.Key, null, stored.Value));
            }

            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(line => line.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append(']').AppendLine();
                text.AppendLine();
                foreach (var line in section.OrderBy(line => line.Key, StringComparer.Ordinal))
                {
                    if (line.Entry != null)
                    {
                        AppendComments(text, line.Entry);
                    }
                    text.Append(line.Key).Append(" = ").Append(line.Text).AppendLine();
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        internal void OnValueChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private static void AppendComments(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (description.Length > 0)
            {
                foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                {
                    text.Append("## ").Append(line).AppendLine();
                }
            }
            text.Append("# Default value: ")
                .Append(ConfigValueText.ToText(entry.DefaultValue, entry.SettingType))
                .AppendLine();
            if (entry.Description.AcceptableValues != null)
            {
                text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
            }
        }

        /// <summary>
        /// "[Section]" lines open a section, "Key = Value" lines give a value, "#" lines are
        /// comments; anything else is skipped.
        /// </summary>
        private void Read()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                storedValues[new ConfigDefinition(section, key)] = value;
            }
        }
    }
}
