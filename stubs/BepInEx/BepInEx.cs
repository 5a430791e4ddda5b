// Stand-in for the BepInEx 6 loader (IL2CPP build): the plugin attribute, the plugin base class,
// the config file and the log source. The real loader finds and constructs plugins itself; here the
// example or a test constructs Plugin and calls Load(), as the loader would.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The loader keeps one GameObject of its own that carries the plugins' components.
        private static GameObject _manager;

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Log { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            return _manager.AddComponent(typeof(T)) as T;
        }
    }
}
