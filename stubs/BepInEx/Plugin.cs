// Stand-in for BepInEx's plug-in model (not BepInEx's code): the [BepInPlugin] metadata, the
// BaseUnityPlugin component with its Config, Logger and Info, and the chainloader's list of
// loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }

        /// <summary>The attribute on a plug-in class, or null.</summary>
        internal static BepInPlugin FromType(Type t)
        {
            object[] found = t.GetCustomAttributes(typeof(BepInPlugin), true);
            return found.Length > 0 ? (BepInPlugin)found[0] : null;
        }
    }

    /// <summary>One loaded plug-in: its metadata and its component.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        /// <summary>Path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    /// <summary>The base of every plug-in: a MonoBehaviour with its own config file and log.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute");
            // The chainloader registers the plug-in before it creates the component; a plug-in
            // created without it registers itself.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = Chainloader.Register(GetType());
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's record of the plug-ins it loaded, by GUID.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Records a plug-in class from its [BepInPlugin] before its component is made,
        /// as the loader does; the component fills in Instance when it is created.</summary>
        public static PluginInfo Register(Type pluginType)
        {
            BepInPlugin metadata = BepInPlugin.FromType(pluginType);
            if (metadata == null) throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            return info;
        }
    }
}
