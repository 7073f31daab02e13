// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its Config and Logger, a
// ConfigFile that reads BepInEx/config/<GUID>.cfg under the working folder, and a log source that
// prints to the console.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) => this.path = path;

        /// <summary>The value that the file sets under [section] as `key = value`, else the default. Only enum values are read.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            string current = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith("[")) current = text.Trim('[', ']');
                else if (current == section && equals > 0 && text.Substring(0, equals).Trim() == key)
                    entry.Value = (T)Enum.Parse(typeof(T), text.Substring(equals + 1).Trim(), true);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
    }
}
