using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakMapForge.Build;
using PeakMapForge.Format;
using PeakMapForge.Npc;
using UnityEngine;

namespace InkTogether.Tests;

// Plays the ink_peaks map from the example's host steps, as a player or the host would.
static class Play
{
    public static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "config", "local.ink.peaks.cfg");

    // A fresh game with the plugin started by the chainloader and the map built; config holds the
    // .cfg text to start from (none: the defaults).
    public static StringWriter Map(int frames = 0, string room = null, bool guest = false, string config = null)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)); File.WriteAllText(ConfigFile, config); }
        Host.Start(room, guest);
        Host.Run(frames);
        return log;
    }

    public static IEnumerable<GameObject> Props(string group) =>
        Host.Root.GetComponentsInChildren<InkPropTag>(true).Where(t => t.Group.StartsWith(group, StringComparison.Ordinal)).Select(t => t.gameObject);

    public static GameObject Prop(string group) => Props(group).First();

    // The workshop places one more prop, after the build.
    public static GameObject Place(string group, float x, float y, float z, string model = null) =>
        PropPlacer.Place(new PropSpec { Model = model, Group = group, Pos = new[] { x, y, z } });

    // The player uses a prop's interaction.
    public static void Use(GameObject prop) => prop.GetComponent<IInteractible>().Interact(Host.Player);

    public static bool Flag(string key) => NpcManager.Instance.Flags.TryGetValue(key, out bool on) && on;
}
