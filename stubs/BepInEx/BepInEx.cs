// Stand-in of BepInEx: plugin attributes, BaseUnityPlugin, logging, Paths and the chainloader that
// loads the plugins it is given in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// BepInEx parses the version string into a System.Version; this stub keeps the string
        /// exactly as given.
        /// </summary>
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID;
        public BepInIncompatibility(string guid) { IncompatibilityGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>
        /// In BepInEx this path is set by the loader at startup and its setter is private; here
        /// anyone may set it, and it stays null until someone does.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Where every log line goes: the lobby prints it under the player's name.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Sink($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Sink($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>Loads the plugin assemblies at the given paths: dependencies first, incompatible ones skipped.</summary>
        public static void Start(string[] assemblyPaths)
        {
            // BepInEx's Chainloader.Start takes no arguments and scans the plugins folder; this
            // stub loads only the paths it is handed, into the load context of its own assembly.
            var context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly);
            var plugins = assemblyPaths.Select(context.LoadFromAssemblyPath).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var host = new GameObject("BepInEx_Manager");
            void Load(string guid, Type type)
            {
                if (PluginInfos.ContainsKey(guid)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                    if (plugins.TryGetValue(dependency.DependencyGUID, out var needed)) Load(dependency.DependencyGUID, needed);
                    else if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency)
                    { Log.LogWarning($"Skipping {guid}: missing dependency {dependency.DependencyGUID}"); return; }
                var clash = type.GetCustomAttributes<BepInIncompatibility>().FirstOrDefault(i => plugins.ContainsKey(i.IncompatibilityGUID));
                if (clash != null) { Log.LogWarning($"Skipping {guid}: incompatible with {clash.IncompatibilityGUID}"); return; }
                var info = PluginInfos[guid] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)host.AddComponent(type);
            }
            foreach (var plugin in plugins) Load(plugin.Key, plugin.Value);
        }
    }
}
