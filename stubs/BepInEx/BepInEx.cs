/*
 * Stand-in for BepInEx: the plug-in attribute and base class, the paths that the loader sets, the
 * log source, and the config file with its entries, written and read back as BepInEx's own text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub ignores the version argument; BepInEx keeps it as the attribute's Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder; the start sets it.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// As in BepInEx, the plug-in's log, config and location exist before its Awake runs.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        public override string ToString() => "From " + ConfigFile.Text(_min) + " to " + ConfigFile.Text(_max);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class KeyboardShortcut
    {
        private readonly KeyCode _main;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _main = mainKey;
            _modifiers = modifiers;
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(_main) && _modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", _modifiers.Append(_main));

        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;

        internal abstract string Text();
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) => (_file, _value) = (file, value);

        /// <summary>Kept within the entry's range; setting it writes the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Setting the value here saves the file but raises no SettingChanged event, which
                // the BepInEx entry raises on each change.
                _value = Clamp(value);
                _file.Save();
            }
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string Text() => ConfigFile.Text(_value);

        /// <summary>Text that does not parse leaves the value as it was.</summary>
        internal override void Load(string text)
        {
            try { _value = Clamp((T)ConfigFile.Parse(text, typeof(T))); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values in the file by "section/key", bound or not, so none is lost on writing.</summary>
        private readonly Dictionary<string, string> _onDisk = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that is already bound adds a second entry in this stub,
            // while BepInEx hands back the entry it already holds.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            if (_onDisk.TryGetValue(section + "/" + key, out string text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase e in _entries)
                if (_onDisk.TryGetValue(e.Section + "/" + e.Key, out string text)) e.Load(text);
        }

        private void Read()
        {
            _onDisk.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _onDisk[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            foreach (ConfigEntryBase e in _entries) _onDisk[e.Section + "/" + e.Key] = e.Text();
            var lines = new List<string>();
            foreach (var section in _onDisk.GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('/'))))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var kv in section)
                {
                    string key = kv.Key.Substring(section.Key.Length + 1);
                    ConfigEntryBase e = _entries.FirstOrDefault(b => b.Section == section.Key && b.Key == key);
                    lines.Add("");
                    // Each setting is written here with only its description and range. BepInEx
                    // also writes a setting type line and a default value line above each key.
                    if (e != null) lines.Add("## " + e.Description.Description);
                    if (e?.Description.AcceptableValues != null) lines.Add("# Acceptable value range: " + e.Description.AcceptableValues);
                    lines.Add(key + " = " + kv.Value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
