// Stand-in for the workshop's runtime generator: builds a loaded map into the scene under "PeakMapForge".
using PeakMapForge.Build;
using PeakMapForge.Format;
using PeakMapForge.Net;
using PeakMapForge.Npc;
using UnityEngine;

namespace PeakMapForge.Generation;

public static class RuntimeGenerator
{
    public static bool InBuild;
    public static WorkshopMap ActiveMap;
    static GameObject root;

    static RuntimeGenerator() => EngineLoop.Resetting += () => { InBuild = false; ActiveMap = null; root = null; };

    public static GameObject Build(WorkshopMap map)
    {
        if (root != null) Unload();
        InBuild = true;
        try
        {
            ActiveMap = map;
            NpcManager.Instance = new NpcManager();
            root = new GameObject("PeakMapForge");
            int props = 0;
            if (map.Props != null)
                foreach (PropSpec spec in map.Props)
                    if (PropPlacer.Place(spec) != null) props++;
            PropGrouper[] groupers = Object.FindObjectsByType<PropGrouper>(FindObjectsSortMode.None);
            foreach (PropGrouper grouper in groupers) grouper.RunImmediatelySimple();
            int views = NetViews.AssignLive(root);
            WorkshopPlugin.Log?.LogInfo($"Workshop: built {map.Id}: {props} props, {groupers.Length} prop groupers, {views} view IDs");
            return root;
        }
        finally { InBuild = false; }
    }

    public static void Unload()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        WorkshopPlugin.Log?.LogInfo("Workshop: unloaded " + (ActiveMap?.Id ?? "nothing"));
        ActiveMap = null;
    }
}
