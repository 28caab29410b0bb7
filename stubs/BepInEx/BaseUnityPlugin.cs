// Stand-in for BepInEx (the plug-in loader): the plug-in base class and the attributes that
// describe a plug-in. Written from how SaitamaMod calls it. Not BepInEx's code.
using System;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>Full path of the plug-in's dll.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the loader just before it adds the plug-in component, read by the constructor.</summary>
        internal static (PluginInfo info, ConfigFile config, ManualLogSource logger)? Pending;

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            if (Pending == null) throw new InvalidOperationException("A plug-in is created by the loader (Chainloader.LoadPlugin).");
            (Info, Config, Logger) = Pending.Value;
        }
    }
}
