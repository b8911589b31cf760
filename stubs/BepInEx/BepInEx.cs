// Stand-in for the BepInEx mod loader (a plain stand-in, not the loader): the plug-in attribute and
// base class, its paths, its logger, its config file in the loader's plain text format, and the
// chainloader that puts each plug-in on a game object.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] fails here with a null reference in this stub, while
            // BepInEx throws an InvalidOperationException that names the missing attribute.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    /// <summary>
    /// ConfigPath rests on the host's working folder in this stub, while BepInEx builds it from the
    /// folder of the game's executable.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game folder is the host's working folder.</summary>
        public static string ConfigPath => System.IO.Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// This stub loads plug-ins from one given assembly and puts each on its own game object, with
    /// no dependency ordering. BepInEx scans its plugins folder, sorts plug-ins by their
    /// dependencies and puts them all on one manager object.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Each [BepInPlugin] class goes on a new game object, so its Awake runs.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                new GameObject(t.GetCustomAttribute<BepInPlugin>().Name).AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only three levels, while BepInEx's LogLevel is a flags enum that also has
    /// Fatal, Message and Debug, among others.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Nothing here checks that min is not above max, while BepInEx throws an ArgumentException
        /// in that case.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string Describe() => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object Default { get; }
        public abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, T value)
        {
            _file = file; Section = section; Key = key; _default = defaultValue; Description = description;
            _value = Clamped(value);
        }

        public override Type SettingType => typeof(T);
        public override object Default => _default;
        public override object Boxed => _value;

        private T Clamped(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        /// <summary>Setting a new value saves the file.</summary>
        public T Value
        {
            get { return _value; }
            // This stub saves the file directly and raises no SettingChanged event. In BepInEx the
            // event is raised, and saving also depends on the file's SaveOnConfigSet.
            set
            {
                T v = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                _file.Save();
            }
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int i = line.IndexOf('=');
                    _read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The file's value wins over the default; one that can't be read falls back to it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry in this stub, while
            // BepInEx returns the entry that is already bound.
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static object Read(string text, Type t) =>
            t.IsEnum ? Enum.Parse(t, text, true) : TypeDescriptor.GetConverter(t).ConvertFromInvariantString(text);

        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        /// <summary>
        /// Only bound entries are written here, so keys read from the file but never bound are
        /// dropped. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.Default)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# Acceptable value range: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
