// Stand-in for the BepInEx 5 plugin loader: the BepInPlugin attribute, BaseUnityPlugin with its Logger
// and Config, a console log source, and a .cfg-backed ConfigFile with ConfigEntry<T>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the plugin's BepInPlugin attribute: the log source takes its name, the config file its GUID.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] text" lines to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue()
        {
            return BoxedValue switch
            {
                bool flag => flag ? "true" : "false",
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                object value => value.ToString()
            };
        }

        /// <summary>Parses the text as the setting's type; throws when it can't.</summary>
        public void SetSerializedValue(string text)
        {
            // Parse failures propagate here; BepInEx catches them instead, logs a warning and
            // keeps the old value.
            BoxedValue = Parse(text, SettingType);
        }

        internal static object Parse(string text, Type type)
        {
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), description)
        {
            _value = defaultValue;
        }

        /// <summary>Setting it saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // This assigns and saves even when the value is unchanged; BepInEx returns early
                // when the new value equals the old one.
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values already in the file, if it exists.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int equals = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry bound under that section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key] => _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        /// <summary>Takes the file's value when there is a readable one, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)ConfigEntryBase.Parse(text, typeof(T));
                }
                catch (Exception)
                {
                }
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, description);
            // A second Bind of the same section and key adds another entry in this stub, whereas
            // BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
