// Stand-in for BepInEx: BaseUnityPlugin with Config and Logger, a real ConfigFile (<ConfigPath>/<GUID>.cfg, values with
// their descriptions, read back on the next start, kept inside their AcceptableValueRange) and the chainloader.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }
    public class PluginInfo { public BepInPlugin Metadata { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } }
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string name) { source = name; }
        /// <summary>
        /// Prints straight to standard output; BepInEx's ManualLogSource instead raises a log event
        /// that its registered listeners, such as the console and the log file, receive.
        /// </summary>
        public void LogWarning(object m) => Console.WriteLine($"[Warning:{source}] {m}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        /// <summary>Names the game folder: BepInEx lives in its BepInEx/ and configuration in BepInEx/config/.</summary>
        public static void Initialize(string gamePath)
        {
            Paths.BepInExRootPath = Path.Combine(gamePath, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            PluginInfos.Clear();
        }
        /// <summary>Loads plug-ins after their hard dependencies, each as a new GameObject with the plug-in added; one whose hard dependency is missing is skipped.</summary>
        public static void Load(params Type[] plugins)
        {
            var waiting = plugins.ToList();
            while (waiting.Count > 0)
            {
                var ready = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => d.Flags == BepInDependency.DependencyFlags.SoftDependency ||
                    PluginInfos.ContainsKey(d.DependencyGUID) || !waiting.Any(w => w.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                if (ready == null) break;
                waiting.Remove(ready);
                var meta = ready.GetCustomAttribute<BepInPlugin>();
                var missing = ready.GetCustomAttributes<BepInDependency>().FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Console.WriteLine($"[Error  :BepInEx] {meta.Name} needs {missing.DependencyGUID}; skipped"); continue; }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                // Each plug-in gets its own GameObject named by its GUID, whereas BepInEx adds all
                // plug-ins to one shared manager object.
                var host = new GameObject(meta.GUID);
                info.Instance = (BaseUnityPlugin)host.AddComponent(ready);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; } public string Section { get; } public string Key { get; }
        public ConfigDescription Description { get; } public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, defaultValue, description) => value = (T)Clamp(defaultValue);
        object Clamp(object v) => Description.AcceptableValues?.Clamp(v) ?? v;
        public T Value
        {
            get => value;
            // Saves on every change but raises no SettingChanged event, which BepInEx raises on
            // both the entry and its file.
            set { var clamped = (T)Clamp(value); if (Equals(clamped, this.value)) return; this.value = clamped; ConfigFile.Save(); }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<ConfigEntryBase> entries = new();
        /// <summary>
        /// saveOnInit is ignored, so a missing file is first written by Bind; BepInEx writes it at
        /// once when the flag is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('=')) stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // A key already bound with another type gets a second entry here, where BepInEx throws
            // an ArgumentException.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            Save();
            return entry;
        }
        /// <summary>
        /// Writes only bound entries, so values read from disk whose key is never bound are lost;
        /// BepInEx keeps them as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    text.Append("## ").AppendLine(e.Description.Description);
                    text.Append("# Setting type: ").AppendLine(e.DefaultValue.GetType().Name);
                    text.Append("# Default value: ").AppendLine(Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.Append(e.Key).Append(" = ").AppendLine(Write(e.BoxedValue)).AppendLine();
                }
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
