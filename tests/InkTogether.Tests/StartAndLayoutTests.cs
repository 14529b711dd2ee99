/*
 * Tests the plugin inside a hosted game. They check startup, config and Harmony patches, and how
 * the bundled map is listed next to a workshop copy. They check which daily layout ends up in
 * map.json for solo, host and guest play, and what the master writes to the room's custom
 * properties. They also check the native vegetation pass run through PropGrouper and the
 * behaviours attached to tagged props. Every test starts from the map.json bytes read at
 * construction; Dispose runs the queued undo steps first and then restores those bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using PeakMapForge.Airport;
using PeakMapForge.Build;
using PeakMapForge.Format;
using PeakMapForge.Generation;
using PeakMapForge.Npc;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace InkTogether.Tests;

// Plugin start, bundled map listed, daily layout, layout advertised, native generation pass, prop behaviours.
public class StartAndLayoutTests : IDisposable
{
    /// <summary>
    /// Root is the bundled map folder copied beside the test assembly; MapFile is the map.json that
    /// the layouts overwrite.
    /// </summary>
    static readonly string Root = Path.Combine(AppContext.BaseDirectory, "maps", "ink_peaks"), MapFile = Path.Combine(Root, "map.json");
    /// <summary>
    /// Other is five slots after Today, wrapped into range, so a test can plant a layout other than
    /// the day's.
    /// </summary>
    static readonly int Today = DailyPolicy.Slot(DateTimeOffset.UtcNow), Other = (Today + 5) % DailyPolicy.Variants;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test saves and restores its own copy.
    /// </summary>
    readonly byte[] saved = File.ReadAllBytes(MapFile);
    readonly List<Action> undo = new();
    public void Dispose() { foreach (var a in undo) a(); File.WriteAllBytes(MapFile, saved); }

    /// <summary>
    /// The slot is written with two digits, so slot 3 gives layout03.json.
    /// </summary>
    static string Layout(int slot) => Path.Combine(Root, "_daily", $"layout{slot:00}.json");
    static void Install(int slot) => File.Copy(Layout(slot), MapFile, true);
    /// <summary>
    /// Compares whole files byte for byte, so any difference from the variant counts.
    /// </summary>
    static bool Holds(int slot) => File.ReadAllBytes(MapFile).SequenceEqual(File.ReadAllBytes(Layout(slot)));
    static Hashtable Room => PhotonNetwork.CurrentRoom.CustomProperties;

    [Fact]
    public void PluginStartsWithItsSettingsAndPatches()
    {
        var log = Play.Map().ToString();
        Assert.Contains("ready", log);
        Assert.True(Host.Plugins.OfType<FactoryRuntime>().Single().enabled);
        string cfg = File.ReadAllText(Play.ConfigFile);
        // The config file must hold these section headers and default entries after startup.
        foreach (string line in new[] { "[景观]", "初始时段 = Day", "[水墨海岸]", "水面与岸线 = true", "空中字景 = true", "少量墨点 = false" })
            Assert.Contains(line, cfg);
        var hooks = new[] {
            AccessTools.Method(typeof(WorkshopLibrary), "Scan"), AccessTools.Method(typeof(MapLoader), "TryLoad"),
            AccessTools.Method(typeof(NpcManager), "HostAction"), AccessTools.Method(typeof(PropGrouper), "RunImmediatelySimple"),
            AccessTools.PropertyGetter(typeof(PropGrouper), "ShouldWaitForFrame"), AccessTools.Method(typeof(PropPlacer), "Place"),
            AccessTools.Method(typeof(CharacterClimbing), "HandleClimbHandle"), AccessTools.Method(typeof(Rope), "Update") };
        // Each listed method must carry a patch owned by the plugin's Harmony id; a method with no
        // patches yields an empty owner list and fails.
        foreach (var m in hooks) Assert.Contains("local.ink.peaks", Harmony.GetPatchInfo(m)?.Owners ?? Enumerable.Empty<string>());
    }

    [Fact]
    public void BundledMapIsListedOnceAndNotOverAWorkshopCopy()
    {
        Play.Map();
        var listed = WorkshopLibrary.Scan().Entries.Where(e => e.Id == "ink_peaks").ToList();
        Assert.Equal(Root, Assert.Single(listed).Folder);
        string own = Path.Combine(WorkshopLibrary.MapsFolder, "ink_peaks");
        // Picks the outermost folder in the chain that does not exist yet, so the undo step
        // deletes only what this test creates.
        string made = new[] { Path.GetDirectoryName(WorkshopLibrary.MapsFolder), WorkshopLibrary.MapsFolder, own }.First(d => !Directory.Exists(d));
        undo.Add(() => Directory.Delete(made, true));
        Directory.CreateDirectory(own);
        File.Copy(MapFile, Path.Combine(own, "map.json"));
        listed = WorkshopLibrary.Scan().Entries.Where(e => e.Id == "ink_peaks").ToList();
        // The workshop copy replaces the bundled entry instead of appearing beside it.
        Assert.Equal(Path.GetFullPath(own), Assert.Single(listed).Folder);
    }

    [Fact]
    public void DailyLayoutIsInstalledUnlessTheRoomChoseOneOrTheVariantIsMissing()
    {
        // Planting another layout first proves that loading replaces it with today's.
        Install(Other);
        Play.Map();
        Assert.True(Holds(Today));
        // The assertions tie the map's Revision to 200 plus the slot of the installed layout.
        Assert.Equal(200 + Today, RuntimeGenerator.ActiveMap.Revision);
        // A slot the room already advertises wins over the day.
        Host.Open("chosen");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["ink.layout"] = Other });
        Host.Build();
        Assert.True(Holds(Other));
        Assert.Equal(200 + Other, RuntimeGenerator.ActiveMap.Revision);
        // Without today's variant map.json stays as it is, with a warning.
        string away = Layout(Today) + ".away";
        File.Move(Layout(Today), away);
        // Inserted at the front so the variant is moved back before the other undo steps run.
        undo.Insert(0, () => File.Move(away, Layout(Today)));
        var log = Play.Map().ToString();
        Assert.True(Holds(Other));
        Assert.Contains("[Warning:Ink Landscape Peaks] Daily variant missing", log);
    }

    [Fact]
    public void AnAdvertisedSlotOutsideTheRangeIsIgnoredAndAGuestKeepsItsMap()
    {
        // These are one past the top slot, a negative slot and a slot sent as a string instead of
        // a number.
        foreach (object bad in new object[] { DailyPolicy.Variants, -1, "5" })
        {
            Install(Other);
            Host.Open("bad " + bad);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["ink.layout"] = bad });
            Host.Build();
            Host.Run(10);
            // A rejected value is replaced: the host installs today's layout and advertises Today
            // in place of the bad value.
            Assert.True(Holds(Today));
            Assert.Equal(Today, Room["ink.layout"]);
        }
        Install(Other);
        // Going by the assertions, this run joins as a guest: the planted layout stays and nothing
        // is advertised.
        Play.Map(10, "guest room", true);
        Assert.True(Holds(Other));
        Assert.Equal(200 + Other, RuntimeGenerator.ActiveMap.Revision);
        Assert.Null(Room["ink.layout"]);
    }

    [Fact]
    public void TheMasterAdvertisesTheLayoutOnce()
    {
        Play.Map(10, "advertised");
        Assert.Equal(RuntimeGenerator.ActiveMap.Revision - 200, Room["ink.layout"]);
        Assert.Equal(1, Room["ink.version"]);
        Assert.Equal(DailyPolicy.Day(DateTimeOffset.UtcNow), Room["ink.day"]);
        // Overwriting ink.day and running on shows that the master writes the properties once and
        // does not keep restoring them.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["ink.day"] = "earlier" });
        Host.Run(20);
        Assert.Equal("earlier", Room["ink.day"]);
    }

    /// <summary>
    /// These fields are static because the Harmony prefix and postfix below must be static methods;
    /// they carry counts out of the patched call.
    /// </summary>
    static int on, during;
    static int[] grown;
    /// <summary>
    /// Counts enabled colliders, inactive ones included, under the PeakMapForge object, or 0 when
    /// that object is absent.
    /// </summary>
    static int Solid() => GameObject.Find("PeakMapForge")?.GetComponentsInChildren<Collider>(true).Count(c => c.enabled) ?? 0;
    static void BeforeGenerating() => on = Solid();
    /// <summary>
    /// Records only while RuntimeGenerator.InBuild is set, so other runs of the patched method
    /// leave the values alone.
    /// </summary>
    static void WhileGenerating() { if (RuntimeGenerator.InBuild) { during = Solid(); grown = Regions(); } }
    /// <summary>
    /// Positions of the grouper's direct children, as strings, so that two builds can be compared
    /// by value.
    /// </summary>
    static List<string> Vegetation(PropGrouper g) =>
        g.GetComponentsInChildren<Transform>(true).Where(t => t.parent == g.transform).Select(t => t.position.ToString()).ToList();
    /// <summary>
    /// Counts distinct clone roots that touch the box, triggers included: each hit climbs to its
    /// nearest ancestor named "(Clone)", and hits with no such ancestor or named model: are
    /// skipped.
    /// </summary>
    static int Veg(Vector3 c, Vector3 h, float turn = 0) => Physics.OverlapBox(c, h, Quaternion.Euler(0, turn, 0), ~0, QueryTriggerInteraction.Collide)
        .Select(x => { var t = x.transform; while (t != null && !t.name.EndsWith("(Clone)")) t = t.parent; return t; })
        .Where(t => t != null && !t.name.StartsWith("model:")).Distinct().Count();
    // The glass walkway, the station, the car path, the zip line 8 m before its end and the fixed box.
    static int[] Regions() => new[] { Veg(new(-100, 26.3f, -220), new(1.7f, 1.4f, 40.15f), 20), Veg(new(40, 24, -282), new(3.5f, 3, 3.5f)),
        Veg(new(80, 23.8f, -230), new(3.2f, 2.8f, 33.2f)), Veg(new(40, 26.2f, -272), new(.8f, 1.2f, .8f)), Veg(new(-21.5f, 3, -376), new(8, 4, 5)) };

    [Fact]
    public void NativeGenerationRunsWithTheMapSeedAndClearsAroundTheMap()
    {
        var h = new Harmony("test.generation");
        // The prefix runs at Priority.First, ahead of other prefixes, so the collider count
        // reflects the state before generation.
        h.Patch(AccessTools.Method(typeof(PropGrouper), "RunImmediatelySimple"),
            new HarmonyMethod(AccessTools.Method(typeof(StartAndLayoutTests), nameof(BeforeGenerating)), Priority.First), new HarmonyMethod(typeof(StartAndLayoutTests), nameof(WhileGenerating)));
        try
        {
            int pumped = NetKeepAlive.Pumped;
            Play.Map();
            var grouper = UnityEngine.Object.FindObjectsByType<PropGrouper>(FindObjectsSortMode.None).Single();
            var first = Vegetation(grouper);
            // The workshop's colliders are off while the game generates and back on after.
            Assert.True(on > 0 && during == 0 && Solid() == on);
            // The keep-alive counter must rise during the load.
            Assert.True(NetKeepAlive.Pumped > pumped);
            var rope = Play.Prop("INK1ROPE").GetComponent<CandyFixedRope>();
            // The rope must span from its parent down to the lower dock plus the two fixed
            // offsets, to two decimal places.
            Assert.Equal(rope.transform.parent.position.y - Play.Prop("INK1DOCK|c|lower").transform.position.y + .12f + 1.45f, rope.Length, 2);
            // Copies stood by each route before clearing; none is left near the map after it.
            Assert.DoesNotContain(0, grown);
            Assert.All(Regions(), n => Assert.Equal(0, n));
            // The game's random stream has moved on: the map's seed still gives the same vegetation.
            Host.Open();
            // Reseeding Unity's global random stream before the rebuild proves that the vegetation
            // comes from the map's own seed and not from that stream.
            UnityEngine.Random.InitState(12345);
            Host.Build();
            Assert.Equal(first, Vegetation(UnityEngine.Object.FindObjectsByType<PropGrouper>(FindObjectsSortMode.None).Single()));
        }
        finally { h.UnpatchAll("test.generation"); }
    }

    [Fact]
    public void EachPropGetsItsGroupsBehaviourAndALatePropItsViewId()
    {
        Play.Map();
        // A group must exist and every prop in it must carry the component, so an empty group
        // fails.
        bool Has<T>(string g) where T : Component => Play.Props(g).Any() && Play.Props(g).All(p => p.GetComponent<T>() != null);
        Assert.True(Has<CandyZipHandle>("INK1ZIP|"));
        Assert.True(Has<RopeAnchor>("INK1ROPE|") && Has<CandyFixedRope>("INK1ROPE|"));
        Assert.All(Play.Props("INK1DOCK|"), p => Assert.NotNull(p.transform.parent.GetComponent<CandyRopeSite>()));
        Assert.True(Has<InkLamp>("INK1LAMP") && Has<InkLamp>("INK1CAR|") && Has<InkStationFoundation>("INK1STATION|"));
        Assert.True(Play.Prop("INK1LAMP|string").GetComponent<InkLamp>().StringLights);
        Assert.True(Has<InkGrounded>("INK1LAMP|ground") && Has<InkGrounded>("INKSEAL|ground"));
        // A ground prop's Building flag must match whether its tag group ends in building.
        Assert.All(Play.Props("INK1GROUND|"), p => Assert.Equal(p.GetComponent<InkPropTag>().Group.EndsWith("building"), p.GetComponent<InkGrounded>().Building));
        Assert.All(Play.Props("INK1DEVICE|"), p => Assert.NotNull(p.transform.parent.GetComponent<InkGrounded>()));
        // A prop placed after the build must still get a non-zero PhotonView id.
        var late = Play.Place("INK1ROPE|late|12", 5, 40, -200);
        Assert.NotEqual(0, late.GetComponent<PhotonView>().ViewID);
    }

    [Fact]
    public void AnotherMapIdAMissingTagOrAnotherSceneGetsNoBehaviours()
    {
        // Each change, whether another id, no tags or the Airport scene, must on its own leave the
        // built map without any InkPropTag.
        foreach (var change in new Action<WorkshopMap>[] { m => m.Id = "ink_peaks_copy", m => m.Tags.Clear(), m => SceneManager.LoadScene("Airport") })
        {
            Host.Open();
            Assert.True(MapLoader.TryLoad(Root, out WorkshopMap map));
            change(map);
            Assert.Empty(RuntimeGenerator.Build(map).GetComponentsInChildren<InkPropTag>(true));
        }
    }
}
