// Stand-in for BepInEx, the plug-in loader: plug-in attributes, BaseUnityPlugin with its config file and log, and
// the loader's part (PluginLoader), which the host's part calls as the game's loader would.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public sealed class PluginInfo { public string Location { get; internal set; } public BepInPlugin Metadata { get; internal set; } }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; internal set; }
        public ConfigFile Config { get; internal set; }
        protected ManualLogSource Logger { get; private set; }
        internal void Prepare(PluginInfo info, ConfigFile config) { Info = info; Config = config; Logger = new ManualLogSource(info.Metadata.Name); }
    }

    /// <summary>The loader's part: loads a plug-in DLL, checks its dependencies and adds each plug-in to a new object so that Awake runs.</summary>
    public static class PluginLoader
    {
        /// <summary>Plug-ins the loader has; the LethalLib stand-in counts as one.</summary>
        public static readonly HashSet<string> Loaded = new HashSet<string> { "evaisa.lethallib" };
        public static BaseUnityPlugin[] Load(string dllPath, string configFolder)
        {
            // Into the load context the loader itself runs in, so each game instance of the host's part has its own copy.
            Type contexts = Type.GetType("System.Runtime.Loader.AssemblyLoadContext", true);
            object context = contexts.GetMethod("GetLoadContext").Invoke(null, new object[] { typeof(PluginLoader).Assembly });
            string assemblyName = AssemblyName.GetAssemblyName(dllPath).Name;
            var assembly = ((IEnumerable<Assembly>)contexts.GetProperty("Assemblies").GetValue(context)).FirstOrDefault(a => a.GetName().Name == assemblyName)
                ?? (Assembly)contexts.GetMethod("LoadFromAssemblyPath").Invoke(context, new object[] { Path.GetFullPath(dllPath) });
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).FirstOrDefault(d => !Loaded.Contains(d));
                if (missing != null) { new ManualLogSource("BepInEx").LogError("Could not load [" + meta.Name + "]: missing dependency " + missing); continue; }
                var go = new GameObject(meta.GUID); go.SetActive(false);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                plugin.Prepare(new PluginInfo { Location = Path.GetFullPath(dllPath), Metadata = meta }, new ConfigFile(Path.Combine(configFolder, meta.GUID + ".cfg")));
                Loaded.Add(meta.GUID);
                go.SetActive(true);
                plugins.Add(plugin);
            }
            return plugins.ToArray();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> { public T Value { get; set; } }

    /// <summary>A plain `[Section]` / `Key = value` file; a value a user edited is read back, a missing key is written with its default.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key, string value, string description)> entries = new List<(string, string, string, string)>();
        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("=") && !line.StartsWith("#")) entries.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim(), null));
                }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            int at = entries.FindIndex(e => e.section == section && e.key == key);
            T value = defaultValue;
            if (at >= 0) try { value = (T)Convert.ChangeType(entries[at].value, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            else { entries.Add((section, key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description)); Save(); }
            return new ConfigEntry<T> { Value = value };
        }
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) { if (e.description != null) lines.Add("## " + e.description); lines.Add(e.key + " = " + e.value); }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged, for the host's part and tests to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>Where lines are printed as they come; the host's part may mark them.</summary>
        public static Action<string> Echo = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) { string line = "[" + level + ":" + SourceName + "] " + data; Lines.Add(line); Echo?.Invoke(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
