// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, a logger, a config
// file that is really written and read (sections, keys, defaults, descriptions, clamped ranges),
// and a chain loader that finds the [BepInPlugin] class in a plug-in DLL and adds it to a
// GameObject. Only what src/ and the start program use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
    }

    /// <summary>As in BepInEx, the plug-in's config file and logger exist before its Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        /// <summary>Loads every DLL in the plugins folder and adds each [BepInPlugin] class to a new GameObject.</summary>
        public static List<BaseUnityPlugin> LoadPlugins()
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f))
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(dll));
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    // Each plug-in type gets its own new GameObject in this stub, while BepInEx
                    // adds all plug-ins to one shared manager object. Load order here follows only
                    // the sorted file names, with no dependency sorting or duplicate-GUID check.
                    var host = new GameObject("BepInEx_Manager");
                    loaded.Add((BaseUnityPlugin)host.AddComponent(type));
                }
            }

            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Each line goes straight to standard error here. In BepInEx, a log source only raises an
        /// event, and the registered log listeners write it out.
        /// </summary>
        private void Write(string level, object data) => Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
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

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal object DefaultBoxed;
        internal ConfigDescription Description;
        internal Type SettingType;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;

        /// <summary>Setting a value clamps it to the entry's range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // No SettingChanged event is raised in this stub, unlike BepInEx, where setting a
                // value raises it for subscribers.
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }

        internal override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = Value" lines. Bind takes a saved value over the
    /// default, and the file is written back with every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (var raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // In this stub, binding the same section and key a second time creates and saves
            // another entry. BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>
            {
                Section = section, Key = key, DefaultBoxed = defaultValue, Description = configDescription, SettingType = typeof(T)
            };
            T value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    value = defaultValue;
                }
            }

            entry.Value = value;
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description?.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultBoxed)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }

            // Saved values of keys not bound yet are kept, so binding in order never drops them.
            foreach (var kv in _saved.Where(kv => !_entries.Any(e => e.Section == kv.Key.Item1 && e.Key == kv.Key.Item2)))
            {
                sb.Append('[').Append(kv.Key.Item1).Append("]\n").Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
