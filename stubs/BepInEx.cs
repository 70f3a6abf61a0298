// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attribute and base
// class, the .cfg settings, the log, and the loader's part that creates a plug-in in a game folder.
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
    public class BepInPlugin : Attribute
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

    public class PluginInfo
    {
        public string Location { get; internal set; }
        internal BepInPlugin Metadata;
        internal string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Loader.loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Info.ConfigPath);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(string text)
        {
            return text == null || text.Trim().Length == 0;
        }
    }

    /// <summary>
    /// The loader's part: finds the [BepInPlugin] class in an assembly and creates it as a game
    /// folder's BepInEx would, placed in BepInEx/plugins/&lt;its name&gt;/ with its settings in
    /// BepInEx/config/&lt;its GUID&gt;.cfg; creating it runs its Awake.
    /// </summary>
    public static class Loader
    {
        internal static PluginInfo loading;

        public static BaseUnityPlugin Load(string gameFolder, Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            string bepInEx = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            string pluginFolder = Directory.CreateDirectory(Path.Combine(bepInEx, "plugins", metadata.Name)).FullName;
            loading = new PluginInfo
            {
                Location = Path.Combine(pluginFolder, Path.GetFileName(assembly.Location)),
                Metadata = metadata,
                ConfigPath = Path.Combine(bepInEx, "config", metadata.GUID + ".cfg")
            };
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, while BepInEx's ConfigEntry saves the file and raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads "[Section]" headers and "Key = Value" lines; a setting not in the file keeps its
    /// default.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (text.Contains("=") && !text.StartsWith("#"))
                {
                    int index = text.IndexOf('=');
                    saved[section + "\n" + text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
                }
            }
        }

        /// <summary>
        /// BepInEx writes a bound setting, with its default and description, into the .cfg file;
        /// this stub only reads the file, ignores the description and never creates or saves it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue(section + "\n" + key, out string value))
            {
                entry.Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level}: {source}] {data}");
        }
    }
}
