// Stand-in for BepInEx core (Paths, BepInPlugin/BepInProcess/BepInDependency, PluginInfo):
// paths come from one game root that the host side sets.
using System;
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // Host side only: the stand-in's "game folder".
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var version) ? version : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}
