// Stand-in for the BepInEx mod loader's plug-in side: the plug-in attributes, the plug-in base class,
// the installed plug-ins and the game's paths. The host plays the loader: it sets Paths, fills
// Chainloader.PluginInfos and adds each plug-in's component.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    // A plug-in logs under its name and keeps its settings in <GUID>.cfg in the config folder.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public class PluginInfo
    {
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string ManagedPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The installed plug-ins, by GUID.
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}
