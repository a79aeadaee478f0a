// Stand-in for the BepInEx loader: the plug-in attribute, its folders (Paths) and the plug-in base
// class. A host calls Paths.SetRoot(folder) and then adds the plug-in component to a GameObject, as
// the loader does; the plug-in's Logger and Config are ready before its Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Host side: puts config, cache and plugins folders under root and creates them.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            CachePath = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
            PluginPath = Directory.CreateDirectory(Path.Combine(root, "plugins")).FullName;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (Paths.ConfigPath == null) Paths.SetRoot(Path.Combine(Path.GetTempPath(), "BepInEx"));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}
