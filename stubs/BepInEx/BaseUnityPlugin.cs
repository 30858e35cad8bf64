// Stand-in for the mod loader's plug-in model: the plug-in base class, its attributes and the loader's paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in: its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>Another plug-in this one needs (hard) or only loads after (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    /// <summary>Where the loader keeps its files; the host sets ConfigPath before creating plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// Base class of every plug-in. The constructor reads the subclass's BepInPlugin attribute, so
    /// Logger and Config already exist when Awake runs, and lists the plug-in in Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), true);
            if (metadata == null)
                throw new InvalidOperationException($"{type.FullName} has no BepInPlugin attribute");

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);

            if (!Chainloader.PluginInfos.ContainsKey(metadata.GUID))
            {
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                    Instance = this,
                    Location = type.Assembly.Location
                };
            }
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    /// <summary>One loaded plug-in as the loader lists it.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string Location { get; set; }
    }
}
