// Stand-in for the BepInEx chainloader: starts a folder's plugins, dependencies first.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader {
    public static string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");
    static readonly ManualLogSource Log = new("BepInEx");

    public static List<BaseUnityPlugin> Start(string pluginFolder) {
        var found = new Dictionary<string, Type>();
        foreach (string path in Directory.GetFiles(pluginFolder, "*.dll").Order()) {
            Type[] types;
            try { types = Load(path).GetTypes(); } catch { continue; }
            foreach (var t in types)
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() is { } meta) found.TryAdd(meta.GUID, t);
        }
        List<BaseUnityPlugin> started = new();
        Dictionary<string, bool> done = new();
        bool Visit(string guid) {
            if (done.TryGetValue(guid, out bool ok)) return ok;
            done[guid] = false;
            var type = found[guid];
            var meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                if (!(found.ContainsKey(dep.DependencyGUID) && Visit(dep.DependencyGUID)) && dep.Flags == BepInDependency.DependencyFlags.HardDependency) {
                    Log.LogError($"{meta.Name} {meta.Version} not started: its hard dependency {dep.DependencyGUID} is missing.");
                    return false;
                }
            // Each plugin here gets its own new GameObject named after it, whereas BepInEx adds
            // every plugin as a component of one shared manager object.
            started.Add((BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type));
            return done[guid] = true;
        }
        foreach (string guid in found.Keys) Visit(guid);
        return started;
    }

    // An assembly loaded already is reused, so Type.GetType finds the same one.
    static Assembly Load(string path) {
        var name = AssemblyName.GetAssemblyName(path);
        try { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.Load(name); }
        catch { return Assembly.LoadFrom(path); }
    }
}
