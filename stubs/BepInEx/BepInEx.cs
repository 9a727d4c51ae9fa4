/*
 * Stand-in for the BepInEx mod loader: the plugin attribute and base class, a console log source,
 * a config file of sections and `key = value` lines, and a chainloader that loads the plugins of an
 * assembly onto one manager object.
 */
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

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable by any caller here, unlike BepInEx, where the loader sets the config path
        /// itself and callers can only read it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only: records every [BepInPlugin] class of the assembly under its GUID, then
        /// adds each to the manager object, which outlives level loads.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // No dependency, incompatibility or process checks are made before loading here,
            // unlike the BepInEx chainloader, which checks these for each plugin.
            var plugins = assembly.GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (type, info: new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() })).ToList();
            foreach (var (_, info) in plugins) PluginInfos[info.Metadata.GUID] = info;
            foreach (var (type, info) in plugins) info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console here, whereas BepInEx passes each log event to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property here. In BepInEx the setter also checks the value against acceptable
        /// values, raises SettingChanged and, with save-on-set on, writes the file.
        /// </summary>
        public T Value { get; set; }

        internal override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values the file holds are read when it is opened; an entry bound later takes its value from
    /// them. Save writes the bound entries and the file's other values back, section by section.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string section, string key), string> stored = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Contains('=') && !line.StartsWith("#"))
                    stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding never writes the file here. BepInEx saves the file as soon as a new entry is
        /// bound while save-on-set is on, which is its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (stored.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            foreach (var (place, entry) in entries) stored[place] = entry.Text;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, stored.GroupBy(item => item.Key.section)
                .SelectMany(group => new[] { $"[{group.Key}]" }.Concat(group.Select(item => $"{item.Key.key} = {item.Value}")).Append("")));
        }
    }
}
