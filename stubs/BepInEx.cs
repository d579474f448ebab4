// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the loader's paths, a
// ConfigFile that reads and writes "[Section]" / "Key = Value" files, and a log source that prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    /// <summary>Set by the host before it adds a plug-in.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = "plugins";
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike BepInEx.
        /// </summary>
        public T Value { get; set; } = default!;
        internal override string Serialized => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Values read from the file win over the defaults that Bind is given; Save writes every bound entry.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (File.Exists(path))
            {
                var section = "";
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is var equals and > 0)
                        _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_read.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Binding here writes nothing, unlike BepInEx, which saves the file after each Bind
            // while SaveOnConfigSet is on, as it is by default.
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            using var writer = new StreamWriter(_path);
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section) writer.WriteLine($"\n## {entry.Description}\n{entry.Key} = {entry.Serialized}");
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
