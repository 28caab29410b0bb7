// Stand-in for BepInEx's loader (BepInEx.Bootstrap.Chainloader): the plug-ins it loaded, and, in
// the marked host part, the loading itself. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // ===== Host part (the loader's work; BepInEx's public API has no such members) =====

        /// <summary>Every line written by any ManualLogSource, in order, as printed on the console.</summary>
        public static readonly List<string> LogLines = new List<string>();

        /// <summary>
        /// Loads a plug-in as the loader does: loads the dll, finds its [BepInPlugin] class, gives it
        /// its Info (Location = the dll), a ConfigFile at configFilePath (read back if it exists) and a
        /// logger named after the plug-in, then adds it to the manager object, which runs Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(string dllPath, string configFilePath)
        {
            string fullPath = Path.GetFullPath(dllPath);
            Assembly assembly = Assembly.LoadFrom(fullPath);
            Type type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract
                && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("No [BepInPlugin] class in " + fullPath);
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();

            var info = new PluginInfo { Metadata = metadata, Location = fullPath };
            var config = new ConfigFile(configFilePath, metadata);
            var logger = new ManualLogSource(metadata.Name);

            GameObject manager = GameObject.Find("BepInEx_Manager");
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            PluginInfos[metadata.GUID] = info;
            BaseUnityPlugin.Pending = (info, config, logger);
            try
            {
                return (BaseUnityPlugin)manager.AddComponent(type);
            }
            finally
            {
                BaseUnityPlugin.Pending = null;
            }
        }
    }
}
