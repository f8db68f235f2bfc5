// Stand-in for the BepInEx 5 loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap):
// the plug-in attributes and base class, the config file, the log source, the loader's part that finds the
// plug-in classes and creates them after the plug-ins they depend on, and the UnpatchSelf that the
// Harmony BepInEx ships adds to Lib.Harmony.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's config file lives; the host program sets it.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>Finds the BepInPlugin classes in <paramref name="assemblies"/> and creates each, after the
        /// plug-ins it depends on, as a component on a game object of its own.</summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            Plugins.Clear();
            // Two plug-ins with the same GUID make ToDictionary throw here, whereas BepInEx loads
            // only one of them.
            var found = assemblies.SelectMany(a => a.GetTypes())
                                  .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                                  .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            void Load(string guid)
            {
                if (Plugins.ContainsKey(guid) || !found.TryGetValue(guid, out var type)) return;
                // A dependency whose GUID was not found is skipped here and the dependent plug-in
                // still loads, whereas BepInEx refuses to load a plug-in with a missing hard
                // dependency. BepInProcess is not checked either.
                foreach (var dep in type.GetCustomAttributes<BepInDependency>()) Load(dep.DependencyGUID);
                Plugins[guid] = (BaseUnityPlugin)new GameObject(guid).AddComponent(type);
            }
            foreach (var guid in found.Keys) Load(guid);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Serialized { get; }
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        { Section = section; Key = key; Value = defaultValue; Description = description; }

        internal override string Serialized =>
            Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal override void Deserialize(string text)
        {
            // Only a FormatException is swallowed, so an out-of-range number or an enum type
            // throws here. BepInEx's converters handle enums and log a bad value instead of
            // throwing.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _onDisk;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _onDisk = Read();
        }

        /// <summary>The entry takes the file's value when the file has one, the default otherwise.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding never writes the file in this stub, and setting Value raises no change
            // event. BepInEx by default saves on bind and on each change.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_onDisk.TryGetValue(section + "\n" + key, out var text)) entry.Deserialize(text);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>Writes every bound entry to the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section)
                    sb.Append("## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
            _onDisk = Read();
        }

        /// <summary>Reads the file again into the bound entries.</summary>
        public void Reload()
        {
            _onDisk = Read();
            foreach (var e in _entries)
                if (_onDisk.TryGetValue(e.Section + "\n" + e.Key, out var text)) e.Deserialize(text);
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
