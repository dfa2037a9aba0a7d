// Stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in attributes, the base
// class that gives a plug-in its logger and settings file, the console logger and the settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public static class Paths
    {
        // BepInEx/config under the working directory, unless the host sets another folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        /// <summary>
        /// This writes only to the console; BepInEx passes messages to its log listeners, which
        /// also write the log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check of the bounds here; BepInEx throws ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string SerializedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                // No SettingChanged event is raised here; BepInEx raises one on each change.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string SerializedValue
        {
            get => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
            set
            {
                // A value that does not parse leaves the default in place.
                try { _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet; they are written back as they are.
        private readonly Dictionary<(string Section, string Key), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a setting again returns the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_unbound.TryGetValue((section, key), out string saved))
            {
                entry.SerializedValue = saved;
                _unbound.Remove((section, key));
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Every section, ordered by name; each entry under its description.
        public void Save()
        {
            // No file header and no setting type, default value or range lines are written, unlike
            // BepInEx.
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.SerializedValue).AppendLine();
                }
                foreach (var unbound in _unbound.Where(u => u.Key.Section == section))
                    text.Append(unbound.Key.Key).Append(" = ").AppendLine(unbound.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
