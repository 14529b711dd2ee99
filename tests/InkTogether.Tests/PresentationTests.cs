/*
 * Tests the plugin's effects on a built map: day and night, fireworks, counters, ink-wash
 * materials, pines, signs, sounds, WAV loading, the paper sea, decor settling and cleanup on
 * leaving. Each test first builds the map with Play.Map, then uses props, moves the camera or
 * edits room properties, steps frames with Host.Run and checks flags, renderers, lights, particles
 * and room properties. Host.Run(n) steps n frames of 0.05 s, so 20 frames is one second. Props are
 * found through the PropInteraction components under Host.Root, inactive ones included. Host.Leave
 * comes last and must put back what the plugin changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakMapForge.Build;
using PeakMapForge.Generation;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace InkTogether.Tests;

// What the player sees and hears on the built map, and what leaving puts back.
public class PresentationTests
{
    /// <summary>
    /// By takes the first prop with the given Arg, because several props may share one; Named uses
    /// Single and throws if the name is missing or repeated.
    /// </summary>
    static GameObject By(string arg) => Host.Root.GetComponentsInChildren<PropInteraction>(true).First(p => p.Arg == arg).gameObject;
    static GameObject Named(string name) => Host.Root.GetComponentsInChildren<PropInteraction>(true).Single(p => p.Name == name).gameObject;
    /// <summary>
    /// Single fails the test if no FactoryRuntime plugin, or more than one, is loaded.
    /// </summary>
    static FactoryRuntime Plugin => Host.Plugins.OfType<FactoryRuntime>().Single();
    static Transform Eye => Camera.main.transform;
    static Renderer R(string name) => GameObject.Find(name).GetComponent<Renderer>();
    /// <summary>
    /// The parse result is ignored, so a malformed hex string gives whatever colour
    /// TryParseHtmlString leaves in its out value.
    /// </summary>
    static Color Hex(string s) { ColorUtility.TryParseHtmlString(s, out Color c); return c; }
    /// <summary>
    /// The signs come in hierarchy order, and the tests index them by that order: 0 is the camp
    /// register and 3 is the east sign.
    /// </summary>
    static TextMesh[] Signs => Plugin.GetComponentsInChildren<TextMesh>(true).Where(t => t.name == "Candy mountain route sign").ToArray();
    /// <summary>
    /// Horizontal distance only: y is dropped, so a lamp on a slope counts by its map position.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

    [Fact]
    public void NightSettingSeedsTheFlagAndSundialAndMoonDiskSwitchSkyBulbsAndNearestLanternLights()
    {
        // The config text selects Night as the starting time of day, so the flag must be set right
        // after the build.
        Play.Map(20, config: "[景观]\n初始时段 = Night\n");
        Assert.True(Play.Flag("ink_night"));
        GameObject lamp = By("ink_fireworks"), car = By("ink_seal_2");
        static Light Bulb(GameObject g) => g.GetComponentInChildren<Light>(true);
        // The night materials are kept so the test can check that the sundial swaps them.
        var night = lamp.GetComponent<Renderer>().sharedMaterials;
        Play.Use(Named("日晷"));
        Host.Run(20);
        // The master seeds the flag once: the sundial's day stays.
        Assert.False(Play.Flag("ink_night"));
        Assert.Equal("#BBC6BA", RuntimeGenerator.ActiveMap.Base.Sky.Top);
        Assert.NotEqual(night, lamp.GetComponent<Renderer>().sharedMaterials);
        Assert.False(Bulb(lamp).enabled);
        Play.Use(Named("月盘"));
        Host.Run(10);
        // Using the moon disk brings night back: the sky turns dark again, and the lamp gets a
        // warm material colour and a lit bulb.
        Assert.Equal("#152329", RuntimeGenerator.ActiveMap.Base.Sky.Top);
        Assert.Equal(new Color(1.05f, .92f, .68f), lamp.GetComponent<Renderer>().sharedMaterial.color);
        Assert.True(Bulb(lamp).enabled);
        // Only one lantern is lit at a time: the lamp nearest the camera, not every lantern on the
        // map.
        Assert.False(Bulb(car).enabled);
        // This puts the camera 10 m from the seal prop, so after 10 frames its bulb takes over and
        // the lamp's goes out.
        Eye.position = car.transform.position + new Vector3(0, 3, 10);
        Host.Run(10);
        Assert.True(Bulb(car).enabled);
        Assert.False(Bulb(lamp).enabled);
    }

    [Fact]
    public void LauncherStartsOneShowOfBurstsOverThePeak()
    {
        Play.Map(20);
        Play.Use(By("ink_fireworks"));
        Host.Run(10);
        var show = GameObject.Find("Ink festival fireworks").GetComponent<ParticleSystem>();
        // The first 10 frames emit 56 bursts, the first of them at a fixed point over the peak.
        // After 300 more frames the count is exactly 9 × 56, so a show is nine volleys and then
        // stops.
        Assert.Equal(56, show.Emitted.Count);
        Assert.Equal(new Vector3(-13, 62, -218), show.Emitted[0].position);
        Host.Run(300);
        Assert.Equal(9 * 56, show.Emitted.Count);
    }

    [Fact]
    public void FestivalActionStampsAShowAtMostOnceIn10Seconds()
    {
        Play.Map(20);
        var launcher = By("ink_fireworks");
        // The show stamp is an integer counter in the room's custom properties.
        int Seq() => (int)PhotonNetwork.CurrentRoom.CustomProperties["ink.fireworkSeq"];
        Play.Use(launcher);
        // 190 frames is 9.5 s. A second use is refused within the 10 s window, so the counter
        // stays at 1. After 20 more frames (10.5 s in all) a third use raises it to 2.
        Host.Run(190);
        Play.Use(launcher);
        Assert.Equal(1, Seq());
        Host.Run(20);
        Play.Use(launcher);
        Assert.Equal(2, Seq());
        // The show count lives only in the room property; no numbered flag is raised for it.
        Assert.False(Play.Flag("ink_fireworks#1"));
    }

    [Fact]
    public void CountersFollowDistinctCampsAndSeals()
    {
        Play.Map(20);
        var register = By("camps");
        Play.Use(By("camp_0"));
        // Registering the same camp twice still counts one distinct camp: camps#1 turns on and
        // camps#2 stays off.
        Play.Use(register);
        Play.Use(register);
        Assert.True(Play.Flag("camps#1"));
        Assert.False(Play.Flag("camps#2"));
        Play.Use(By("camp_1"));
        Play.Use(By("east_ready"));
        // After camp_1 and east_ready the count is exactly 3, so east_ready counts toward the
        // camps here.
        Play.Use(register);
        Assert.True(Play.Flag("camps#3"));
        Assert.False(Play.Flag("camps#4"));
        Play.Use(By("ink_seal_0"));
        Play.Use(By("ink_seal_2"));
        // Seals 0 and 2 make two distinct seals, so ink_seals#2 turns on and ink_seals#3 does not.
        Play.Use(By("ink_seals"));
        Assert.True(Play.Flag("ink_seals#2"));
        Assert.False(Play.Flag("ink_seals#3"));
    }

    [Fact]
    public void InkWashPaintsRocksInBandsAndGreysFoliageUntilLeaving()
    {
        Play.Map();
        string[] rocks = { "Summit Rock", "Peak Crag Rock", "Beach Ground", "Basalt Column Rock" };
        var bush = R("Bush(Clone)");
        // The original shared materials are kept by reference, so the check after Leave proves the
        // same instances come back.
        var before = rocks.Select(n => R(n).sharedMaterial).Append(bush.sharedMaterial).ToArray();
        Host.Run(10);
        // The four rocks get different _Tint colours, one per band.
        Assert.Equal(new[] { "#6C726D", "#858981", "#DDD8C6", "#35413C" }.Select(Hex), rocks.Select(n => R(n).sharedMaterial.GetColor("_Tint")));
        Color leaf = bush.sharedMaterial.GetColor("_BaseColor");
        // The Rec. 601 luma of (.25, .55, .2) is .07475 + .32285 + .0228 = .1204. The expected
        // foliage grey is that value times (.9, .94, .86), about (.1084, .1132, .1035).
        float lum = .25f * .299f + .55f * .587f + .2f * .114f;
        Assert.Equal(new Color(lum * .9f, lum * .94f, lum * .86f), leaf);
        // A rebuild clones the level's plants anew while the map is themed, then redraws the theme.
        static bool Broken() => Resources.FindObjectsOfTypeAll<Renderer>().Any(r => r.sharedMaterials.Any(m => m == null));
        Host.Build();
        Host.Run(10);
        Assert.False(Broken());
        // The rebuild cloned a new bush, so the old reference would point at a discarded object.
        bush = R("Bush(Clone)");
        Host.Leave();
        // The first bush's original material is compared against the rebuilt bush, so the rebuilt
        // plant must also end up with the pre-theme material.
        Assert.Equal(before, rocks.Select(n => R(n).sharedMaterial).Append(bush.sharedMaterial));
        Assert.False(Broken());
    }

    [Fact]
    public void PinesStandSpacedInPlaceOfPalmsUntilLeaving()
    {
        Play.Map();
        // Only palms that were active before theming are gathered, since only those are expected
        // to reappear after Leave.
        var palms = GameObject.Find("Vegetation").GetComponentsInChildren<Transform>(true)
            .Where(t => t.name == "PalmTree(Clone)" && t.gameObject.activeSelf).Select(t => t.gameObject).ToList();
        Host.Run(10);
        var pines = GameObject.Find("Ink pine silhouettes").GetComponentsInChildren<Transform>().Where(t => t.name == "Ink pine").Select(t => t.position).ToList();
        var zip = Play.Prop("INK1ZIP").GetComponent<CandyZipHandle>();
        Vector3 gondola = Play.Prop("INK1CAR").transform.position;
        Assert.All(palms, p => Assert.False(p.activeSelf));
        Assert.NotEmpty(pines);
        foreach (var p in pines)
        {
            // Every pair of pines stands at least 18 m apart in plan.
            Assert.All(pines.Where(q => !q.Equals(p)), q => Assert.True(Flat(p, q) >= 18));
            Vector3 ab = zip.End - zip.Begin, up = p + Vector3.up * 4;
            // A point 4 m above each pine is projected onto the zip segment, with the parameter
            // clamped to [0, 1], and must stay at least 9 m from the line. Each pine must also be
            // at least 12 m, horizontally, from the gondola.
            Assert.True(Vector3.Distance(up, zip.Begin + ab * Mathf.Clamp01(Vector3.Dot(up - zip.Begin, ab) / ab.sqrMagnitude)) >= 9);
            Assert.True(Flat(p, gondola) >= 12);
        }
        Host.Leave();
        Assert.All(palms, p => Assert.True(p.activeSelf));
        Assert.Null(GameObject.Find("Ink pine silhouettes"));
    }

    [Fact]
    public void NearestSignsShowFullTextCloseAndFirstLineFartherFacingTheCamera()
    {
        Play.Map(10);
        var register = Signs[0];
        Assert.True(register.gameObject.activeSelf);
        // From the far start position the register sign shows only its first line.
        Assert.Equal("营地", register.text);
        // This puts the camera a few metres from the register sign. One frame later the sign shows
        // both lines and takes the camera's rotation exactly.
        Eye.SetPositionAndRotation(new Vector3(-58, 21, -247), Quaternion.Euler(10, 30, 0));
        Host.Run(1);
        Assert.Equal("营地\n登记", register.text);
        Assert.Equal(Eye.rotation, register.transform.rotation);
        // The east sign is within 12 m too, but only the two nearest signs count.
        Assert.False(Signs[3].gameObject.activeSelf);
        // Moving 10 m further along z takes the register out of range, so it hides on the next
        // frame.
        Eye.position = new Vector3(-58, 21, -257);
        Host.Run(1);
        Assert.False(register.gameObject.activeSelf);
    }

    [Fact]
    public void SignConditionsFollowFlagsWithAndWithoutNegation()
    {
        Play.Map(10);
        TextMesh camp = Signs[1], zip = Signs[2];
        Eye.position = new Vector3(-62, 21, -247);
        Host.Run(1);
        // The camp sign needs the camp_0 flag, so it stays hidden until that camp is used.
        Assert.False(camp.gameObject.activeSelf);
        Play.Use(By("camp_0"));
        Host.Run(1);
        Assert.True(camp.gameObject.activeSelf);
        Eye.position = new Vector3(36, 101, -53);
        Host.Run(1);
        Assert.True(zip.gameObject.activeSelf);
        // The zip sign has a negated condition: it shows while zip_used is off and hides once the
        // zip is ridden.
        Play.Use(Play.Prop("INK1ZIP"));
        Host.Run(1);
        Assert.False(zip.gameObject.activeSelf);
    }

    [Fact]
    public void EventSoundsPlayOnceWhenTheirFlagsTurnOn()
    {
        var log = Play.Map();
        Play.Use(By("home"));
        Host.Run(10);
        // OneShots is the live list of the plugin's AudioSource, so counts read inside the loop
        // see each new clip.
        var played = Plugin.GetComponent<AudioSource>().OneShots;
        Assert.Contains("4 original sounds loaded", log.ToString());
        // Using home and waiting 10 frames plays nothing, which shows home has no sound of its
        // own.
        Assert.Empty(played);
        var counts = new List<int>();
        foreach (string arg in new[] { "assist_base", "fan_a", "fan_b", "summit_lit", "assist_base" })
        {
            Play.Use(By(arg));
            Host.Run(7);
            counts.Add(played.Count);
        }
        // assist_base plays at once. fan_a alone plays nothing, and fan_b then sets off
        // wind_ready. summit_lit plays its own clip. The second assist_base adds nothing, because
        // its flag was already on.
        Assert.Equal(new[] { 1, 1, 2, 3, 3 }, counts);
        Assert.Equal(new[] { "assist_base", "wind_ready", "summit_lit" }, played.Select(c => c.name));
    }

    [Fact]
    public void ReadPcmTakesOnly16BitPcm()
    {
        // ReadPcm is a private static method, called by reflection with a file path and a clip
        // name.
        var read = AccessTools.Method(typeof(FactoryRuntime), "ReadPcm");
        string file = Path.GetTempFileName();
        AudioClip Read(string riff, short format, short bits)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(riff.ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            // The LIST chunk declares 3 bytes but is followed by 4. That extra byte is the RIFF
            // pad byte for an odd size, so the reader must skip unknown chunks with word
            // alignment.
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[4]);
            // The fmt chunk gives 16 bytes, the format tag, 2 channels, 44100 Hz, a zero byte
            // rate, a block align of 4 and the bit depth.
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write(format); w.Write((short)2); w.Write(44100); w.Write(0); w.Write((short)4); w.Write(bits);
            // The 8 data bytes hold two stereo frames: -32768 and 16384, then two zero samples.
            // Divided by 32768 they give -1 and .5.
            w.Write("data".ToCharArray()); w.Write(8); w.Write((short)-32768); w.Write((short)16384); w.Write(0);
            File.WriteAllBytes(file, ((MemoryStream)w.BaseStream).ToArray());
            try { return (AudioClip)read.Invoke(null, new object[] { file, "t" }); }
            catch (TargetInvocationException e) { Assert.IsType<InvalidDataException>(e.InnerException); return null; }
        }
        try
        {
            var clip = Read("RIFF", 1, 16);
            var samples = new float[4];
            clip.GetData(samples, 0);
            Assert.Equal((2, 2, 44100), (clip.samples, clip.channels, clip.frequency));
            Assert.Equal(new[] { -1f, .5f, 0, 0 }, samples);
            // 8-bit samples, format tag 3 (IEEE float in WAVE) and a big-endian RIFX header are
            // all refused.
            Assert.Null(Read("RIFF", 1, 8));
            Assert.Null(Read("RIFF", 3, 16));
            Assert.Null(Read("RIFX", 1, 16));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void PaperSeaReplacesWaterWithShoreAndWordsHideOnTheZip()
    {
        // The coast section switches on its sparse-dots option, which is presumably what brings
        // the local ink motes.
        Play.Map(120, config: "[水墨海岸]\n少量墨点 = true\n");
        var water = R("Sea Water");
        Assert.False(water.enabled);
        Assert.True(R("Flying-white ink sea").enabled);
        Assert.NotEmpty(GameObject.Find("Flying-white shoreline").GetComponent<MeshFilter>().sharedMesh.vertices);
        // At least one of the two wash meshes must have vertices.
        Assert.NotEmpty(GameObject.Find("Paper-white sand wash").GetComponent<MeshFilter>().sharedMesh.vertices.Concat(GameObject.Find("Pale-ink intertidal wash").GetComponent<MeshFilter>().sharedMesh.vertices));
        int Words() => Plugin.GetComponentsInChildren<TextMesh>().Count(t => t.name == "Distant ink word");
        var motes = GameObject.Find("Local ink motes").GetComponent<ParticleSystem>();
        // Only one or two distant words are placed.
        Assert.InRange(Words(), 1, 2);
        Assert.True(motes.emission.enabled);
        Play.Use(Play.Prop("INK1ZIP"));
        // 7 frames after the zip is used, the words are gone and motes no longer emit.
        Host.Run(7);
        Assert.Equal(0, Words());
        Assert.False(motes.emission.enabled);
        Host.Leave();
        // Leave only disabled the sea water renderer, so it comes back enabled, while the ink sea
        // object is removed.
        Assert.True(water.enabled);
        Assert.Null(GameObject.Find("Flying-white ink sea"));
    }

    [Fact]
    public void DecorSettlesOnGroundOffSolidPieces()
    {
        Play.Map(200);
        GameObject scroll = By("ink_seals"), lamp = By("ink_fireworks");
        Assert.True(scroll.activeSelf);
        // The scroll prop is kept at least 2.5 m, in plan, from the fireworks lamp.
        Assert.True(Flat(scroll.transform.position, lamp.transform.position) >= 2.5f);
        // The meadow is at 20 m, and 20.04 matches the same 0.04 m lift seen at the 300 m summit.
        Assert.Equal(20.04f, scroll.transform.position.y, 3);
    }

    [Fact]
    public void DeclutterCountsOnlyPassesThatChangeSomething()
    {
        var log = Play.Map(5);
        var pine = Play.Props("INK1GROUND|decor").First(g => g.name.Contains("ink_pine"));
        // The pine is lifted 40 m clear of the ground. Within 600 frames (30 s) declutter hides it
        // instead of leaving it floating.
        pine.transform.position += Vector3.up * 40;
        Host.Run(600);
        Assert.False(pine.activeSelf);
        // A summit building placed later takes its flanking lamp along, 0.82 m above the ground.
        Play.Place("INK1GROUND|building", 10, 300, 160);
        var lamp = Play.Place("INK1LAMP|ground", 15, 300, 155);
        Host.Run(600);
        Assert.Equal(300.04f, lamp.transform.position.y, 3);
        // The later placement needs one more pass that changes something. A pass that finds
        // nothing to change is not logged as a numbered pass, so pass 3 never appears.
        Assert.Contains("(pass 2)", log.ToString());
        Assert.DoesNotContain("(pass 3)", log.ToString());
    }

    [Fact]
    public void LeavingClearsWhatThePluginMadeAndResetsTheLayoutSelection()
    {
        // With the config file deleted, defaults apply.
        File.Delete(Play.ConfigFile);
        Host.Open("ink");
        // Choosing the slot after today's always gives a different layout. With slot 3 of 4
        // variants, for example, other is 0.
        int other = (DailyPolicy.Slot(DateTimeOffset.UtcNow) + 1) % DailyPolicy.Variants;
        // The room property is set before Build, so the build uses it instead of today's slot.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new() { ["ink.layout"] = other });
        Host.Build();
        var map = RuntimeGenerator.ActiveMap;
        var sky = map.Base.Sky;
        // The revision encodes the layout as 200 plus its index.
        Assert.Equal(200 + other, map.Revision);
        Host.Run(120);
        Assert.NotEmpty(Plugin.transform.Cast<Transform>());
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None));
        Host.Leave();
        Host.Run(10);
        // The sky is restored by reference: the map holds the very instance it had before the
        // plugin ran.
        Assert.Same(sky, map.Base.Sky);
        Assert.Empty(Plugin.transform.Cast<Transform>());
        Assert.Empty(UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None));
        Host.Start("ink");
        // Starting again picks today's slot, so the room's layout choice did not survive leaving.
        Assert.Equal(200 + DailyPolicy.Slot(DateTimeOffset.UtcNow), RuntimeGenerator.ActiveMap.Revision);
    }
}
