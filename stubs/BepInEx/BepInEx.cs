// Stand-in for BepInEx (the plugin loader): plugin attributes, BaseUnityPlugin, Paths and a Chainloader
// that loads the [BepInPlugin] classes of an assembly onto a GameObject.
using System;
using System.Collections.Generic;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute { public BepInProcess(string name) { } }

    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), true);
        }
    }

    public static class Paths
    {
        /// <summary>The game's root folder; host/ and tests point it at a folder of their own.</summary>
        public static string GameRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "bepinex-standin");
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ExecutablePath => Path.Combine(GameRootPath, "Game.exe");
        public static void SetRoot(string root)
        {
            GameRootPath = root;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] class of the assembly to the manager GameObject, so its Awake runs.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // BepInEx loads every assembly of the plugins folder before any plugin starts: the other mods the
            // plugins reference are loaded here.
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                try { Assembly.Load(reference); } catch (Exception) { }
            }
            var pending = assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            while (pending.Count > 0)
            {
                // A plugin loads after the plugins of this assembly that it depends on.
                Type t = pending.FirstOrDefault(p => !p.GetCustomAttributes<BepInDependency>().Any(d => pending.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(t);
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                PluginInfos[meta.GUID] = new PluginInfo();
                Logger.ChainloaderLog.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                ManagerObject.AddComponent(t);
            }
        }
    }
}
