// Stand-in for the BepInEx mod loader (namespaces BepInEx, BepInEx.Configuration), which can't be had
// here. It holds only the members that the plug-in calls: the plug-in attribute, the paths that the
// host sets, a logger that writes to standard output and a config file that is really read and written.
using System;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A file of "[Section]" headers and "Key = Value" lines. A key that the file lacks is appended
    /// with its default and description, so a player can edit it before the next start.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (string rawLine in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = rawLine.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && separator > 0 && current == section && line.Substring(0, separator).Trim() == key)
                {
                    string text = line.Substring(separator + 1).Trim();
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
                }
            }

            string defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            File.AppendAllText(path, "[" + section + "]\n\n## " + description + "\n# Default value: " + defaultText + "\n" +
                key + " = " + defaultText + "\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
