// Stand-in for BepInEx, the game's plug-in loader: BaseUnityPlugin with its Config and Logger,
// the BepInPlugin attribute, a ConfigFile that reads and writes BepInEx/config/<GUID>.cfg
// ("[Section]", "Key = Value") under the working directory, and ManualLogSource.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal string Section, Key, Description;
        internal T DefaultValue;
        /// <summary>
        /// Setting Value here only stores it. Unlike BepInEx, no SettingChanged event is raised and
        /// the file is not saved again until the next Bind.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<(string Section, string Key, Func<string> Text)> bound = new List<(string, string, Func<string>)>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = Parse<T>(text); }
                catch (Exception) { Debug.Log($"[Warning: BepInEx] {key} = {text} is not a valid value; the default is used."); }
            }
            // Binding the same section and key twice adds a second entry and writes the key twice,
            // whereas BepInEx returns the entry that is already bound.
            bound.Add((section, key, () =>
                $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n"));
            Save();
            return entry;
        }

        static T Parse<T>(string text) => typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = string.Join("\n", bound.GroupBy(b => b.Section)
                .Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(b => b.Text()))));
            File.WriteAllText(path, text);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        void Log(string level, object data) => Debug.Log($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
