// Stand-in for BepInEx's config files: plain text, "[Section]" and "Key = value" lines in the
// invariant culture, each bound setting under its description, for a user to edit by hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // Every setting in the file, bound or not, as text, in the order first seen.
        private readonly Dictionary<(string Section, string Key), string> stored = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        // The value stored in the file if there is one, else the default; the file is written so that
        // the setting stands in it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again makes a new entry in this stub and replaces
            // the first; BepInEx returns the entry already bound.
            T value = stored.TryGetValue((section, key), out string text)
                ? (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture))
                : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, description, value);
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (KeyValuePair<(string, string), ConfigEntryBase> entry in entries)
            {
                stored[entry.Key] = Convert.ToString(entry.Value.BoxedValue, CultureInfo.InvariantCulture);
            }
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<(string Section, string Key), string>> section in stored.GroupBy(s => s.Key.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (KeyValuePair<(string Section, string Key), string> setting in section)
                {
                    if (entries.TryGetValue(setting.Key, out ConfigEntryBase entry))
                    {
                        // Only the description is written above a setting here, whereas BepInEx
                        // also writes the setting's type and default value.
                        text.AppendLine("# " + entry.Description);
                    }
                    text.AppendLine(setting.Key.Key + " = " + setting.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string description, Type settingType)
        {
            ConfigFile = configFile;
            Description = description;
            SettingType = settingType;
        }

        public ConfigFile ConfigFile { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string description, T value)
            : base(configFile, description, typeof(T))
        {
            this.value = value;
        }

        public event EventHandler SettingChanged;

        // A change saves the file and raises SettingChanged.
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
