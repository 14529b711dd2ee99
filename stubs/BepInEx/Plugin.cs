// Stand-in for BepInEx plugins: base class, attributes, info.
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

public class BepInPlugin(string GUID, string Name, string Version) : Attribute {
    public readonly string GUID = GUID, Name = Name, Version = Version;
}

/// <summary>
/// This stub has no version form, unlike BepInEx, whose BepInDependency can also take a minimum
/// version of the dependency.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public readonly string DependencyGUID = DependencyGUID;
    public readonly DependencyFlags Flags = Flags;
}

public class PluginInfo { public BepInPlugin Metadata; public string Location; }

public abstract class BaseUnityPlugin : MonoBehaviour {
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
    protected BaseUnityPlugin() {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigFolder, meta.GUID + ".cfg"));
    }
}
