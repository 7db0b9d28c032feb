// Stand-in for BepInEx (BepInEx.dll), the plugin loader, which can't be had here: only the members
// the plugin calls, with plain bodies. Not shipped with the plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName;
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        /// <summary>The plugin's file: BepInEx/config/GUID.cfg below the game's folder.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Only prints to the console, unlike BepInEx, which hands the message to its log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Reads "[Section]" and "Key = Value" lines; a key the file lacks keeps its default.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<Action> bound = new List<Action>();

        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// The description is ignored and the file is never written, unlike BepInEx, which saves a
        /// missing entry with its default and description and returns the existing entry when a key
        /// is bound twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>();
            Action load = () =>
            {
                string text = Read(section, key);
                entry.Value = text == null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            };
            load();
            bound.Add(load);
            return entry;
        }

        /// <summary>Reads the file again into every bound entry.</summary>
        public void Reload()
        {
            foreach (Action load in bound) load();
        }

        string Read(string section, string key)
        {
            if (!File.Exists(path)) return null;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && equals > 0 && line.Substring(0, equals).Trim() == key) return line.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}
