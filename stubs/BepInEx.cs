// Stand-in for BepInEx (the plugin loader): the plugin attribute, and BaseUnityPlugin with its Info, Logger and
// Config. Settings live in BepInEx/config/GUID.cfg under the program's folder, as BepInEx keeps them under the game's.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public sealed class PluginInfo { public string Location { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value writes nothing to the file, unlike BepInEx, which saves the config when an
        /// entry's value is set.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>A settings file of [Section] headers and "Key = Value" lines, each entry under its description.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>Reads the entry's value from the file, or writes the entry there with its default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int start = lines.IndexOf("[" + section + "]"), end = start + 1;
            for (; start >= 0 && end < lines.Count && !lines[end].StartsWith("["); end++)
            {
                var parts = lines[end].Split('=', 2);
                // A second Bind of the same key gives a new, separate entry, unlike BepInEx, which
                // returns the entry already bound.
                if (parts.Length == 2 && parts[0].Trim() == key) return new ConfigEntry<T>((T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            if (start < 0) { lines.AddRange(new[] { "[" + section + "]", "" }); end = lines.Count; }
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.InsertRange(end, new[] { "## " + description, "# Setting type: " + typeof(T).Name, "# Default value: " + text, key + " = " + text, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
