// Stand-in for BepInEx's plugin base, attributes, PluginInfo and Paths (BepInEx can't be had here).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BepInDependency[] Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, the constructor finds the PluginInfo the chainloader registered (or makes one)
        // and sets up the logger and the config file, so all three are there when Awake runs.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
            {
                info = Chainloader.MakeInfo(GetType(), GetType().Assembly.Location);
                info.Instance = this;
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets its Paths once from the game executable's location and has no public
        /// SetGameRoot; this stub starts from the current directory and lets the host move the
        /// root.
        /// </summary>
        static Paths() { SetGameRoot(Directory.GetCurrentDirectory()); }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // The game folder: BepInEx/plugins and BepInEx/config sit under it.
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}

namespace BepInEx.Bootstrap
{
    using System.Collections.Generic;
    using System.Linq;

    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        static bool builtInsLoaded;

        internal static PluginInfo MakeInfo(Type type, string location) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
            Location = location,
        };

        // Loads one plugin as the chainloader does: checks its hard dependencies, registers its PluginInfo,
        // then adds it to the manager object (its constructor sets Info, Logger and Config; then Awake runs).
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location)
        {
            LoadBuiltIns();
            var info = MakeInfo(pluginType, location);
            if (info.Metadata == null) { log.LogWarning("Skipping type without BepInPlugin: " + pluginType.FullName); return null; }
            // Only the presence of hard dependencies is checked here; BepInEx also checks each
            // dependency's MinimumVersion and honours BepInIncompatibility.
            var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            log.LogInfo($"Loading [{info}]");
            PluginInfos[info.Metadata.GUID] = info;
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(info.Metadata.GUID);
                log.LogError($"Error loading [{info}] : {(e is TargetInvocationException t ? t.InnerException : e)}");
                return null;
            }
            return info.Instance;
        }

        // Loads every plugin type in the assembly at dllPath, dependencies first.
        public static List<BaseUnityPlugin> LoadFrom(string dllPath)
        {
            var full = Path.GetFullPath(dllPath);
            // BepInEx scans every assembly under the plugins folder and sorts all of their plugins
            // together; this stub loads one assembly per call and orders only that assembly's own
            // types.
            var types = Assembly.LoadFrom(full).GetTypes().Where(IsPlugin).ToList();
            var loaded = new List<BaseUnityPlugin>();
            while (types.Count > 0)
            {
                var ready = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => !types.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) ?? types[0];
                types.Remove(ready);
                var p = LoadPlugin(ready, full);
                if (p) loaded.Add(p);
            }
            return loaded;
        }

        static bool IsPlugin(Type t) => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null;

        // The plugins that ship with the host (R2API's modules) load before any other.
        static void LoadBuiltIns()
        {
            if (builtInsLoaded) return;
            builtInsLoaded = true;
            foreach (var t in typeof(Chainloader).Assembly.GetTypes().Where(IsPlugin)) LoadPlugin(t, t.Assembly.Location);
        }
    }
}
