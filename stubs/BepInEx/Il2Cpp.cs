// Stand-in for BepInEx.Unity.IL2CPP (BasePlugin, IL2CPPChainloader). The chainloader also has a
// host-side LoadPlugin that does what BepInEx does for one plug-in class: register its PluginInfo, construct, Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract partial class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
        public T AddComponent<T>() where T : Component => IL2CPPChainloader.AddUnityComponent<T>();
    }

    public partial class IL2CPPChainloader
    {
        static GameObject manager;
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
        readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static T AddUnityComponent<T>() where T : Component
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            return manager.AddComponent<T>();
        }

        // Host side: what the chainloader does for one plug-in type (PluginInfo first, then construct and Load;
        // Instance is set once Load returns). A Load that throws is logged, as BepInEx does.
        public BasePlugin LoadPlugin(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException($"{type} has no BepInPlugin attribute.");
            var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            Plugins[metadata.GUID] = info;
            log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(type, true);
            try { plugin.Load(); }
            catch (Exception exception) { log.LogError($"Error loading [{metadata.Name}]: {exception}"); }
            info.Instance = plugin;
            return plugin;
        }
        public T LoadPlugin<T>() where T : BasePlugin => (T)LoadPlugin(typeof(T));
    }
}
