// Stand-in for the workshop's NPC and flag manager: map flags and the host actions that change them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PeakMapForge.Npc;

public class NpcManager
{
    public static NpcManager Instance { get; set; }
    public Dictionary<string, bool> Flags = new();

    static NpcManager() => EngineLoop.Resetting += () => Instance = null;

    public void SetFlag(string key, bool value) => Flags[key] = value;

    // "set"/"clear" turn flag arg on/off; "add" turns on arg#n for the smallest n >= 1 not yet on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostAction(string a, string arg)
    {
        string key = arg;
        if (a == "add")
        {
            int n = 1;
            while (Flags.TryGetValue(arg + "#" + n, out bool on) && on) n++;
            key = arg + "#" + n;
        }
        else if (a != "set" && a != "clear")
        {
            WorkshopPlugin.Log?.LogWarning($"Workshop: unknown host action {a} {arg}");
            return;
        }
        SetFlag(key, a != "clear");
        WorkshopPlugin.Log?.LogInfo($"Workshop: host action {a} {arg}: {key} = {a != "clear"}");
    }
}
