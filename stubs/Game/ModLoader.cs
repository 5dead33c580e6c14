// Stand-in for the BepInEx mod loader (plugin attributes, settings file, log), Photon's PhotonView and
// Zorro's Singleton: only what the plugin uses. Not those libraries, and not the plugin's logic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The flags and GUID are dropped, so nothing orders plugins by dependency. BepInEx's
        /// chainloader loads a plugin's dependencies first.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Reads "[Section]" and "Key = Value" lines if the file exists; "#" starts a comment.
        /// </summary>
        public ConfigFile(string path)
        {
            // This stub only reads the file. BepInEx also writes it, creating it with the bound
            // defaults when it is missing.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Split('#')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains('=')) {
                    string[] pair = line.Split('=', 2);
                    values[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription);
            entry.Value = values.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null) { AcceptableValues = acceptableValues; }

        public object AcceptableValues { get; }
    }

    public class AcceptableValueRange<T>
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        internal T Clamp(T value) =>
            Comparer<T>.Default.Compare(value, min) < 0 ? min : Comparer<T>.Default.Compare(value, max) > 0 ? max : value;
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigDescription description) { this.description = description; }

        public T Value
        {
            get => value;
            // Setting Value raises no SettingChanged event here, unlike BepInEx.
            set => this.value = description.AcceptableValues is AcceptableValueRange<T> range ? range.Clamp(value) : value;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string name;

        internal ManualLogSource(string name) { this.name = name; }

        /// <summary>
        /// Messages go straight to the console, whereas BepInEx hands them to its registered log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info:{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }
    }
}
