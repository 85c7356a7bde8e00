// Stand-in for the mod loader's plug-in API: the plug-in attribute, its base class and the loader's folder.
using System;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    public static class Paths
    {
        // Set by whoever starts the loader.
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Each plug-in gets its settings file and its log from its attribute.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    // Writes to standard output, the loader's console.
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
    }
}
