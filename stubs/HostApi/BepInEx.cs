/*
 * Stand-in for the mod loader's API (BepInEx for IL2CPP games): only the members the plug-in
 * uses. The loader itself is not rebuilt; examples/Host plays its part.
 */
using System;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
    }

    public static class Paths
    {
        public static string GameRootPath => AppContext.BaseDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
    }
}
