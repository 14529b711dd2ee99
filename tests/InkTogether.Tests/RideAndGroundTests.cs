/*
 * Tests riding the zip line, hanging ropes from anchors, fitting rope sites to cliffs, and
 * settling props and buildings on the ground. The tests build a map with Play.Map, sometimes add
 * props with Play.Place or edit RuntimeGenerator.ActiveMap and rebuild it. They then step frames
 * (0.05 s each) and check positions, scales, flags, room properties and log lines. Zip timing is
 * shared through a room property holding the grab time, which a guest reads instead of riding
 * alone. Grounding runs over many frames, so positions are checked only after long Host.Run calls.
 */
using System.Linq;
using PeakMapForge.Format;
using PeakMapForge.Generation;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace InkTogether.Tests;

// Zip line, fixed ropes, rope sites, grounded objects and buildings, station plinths.
public class RideAndGroundTests
{
    /// <summary>
    /// The zip line's two ends: End is 80 m lower and 221 m further along -z.
    /// </summary>
    static readonly Vector3 Begin = new(40, 104, -59), End = new(40, 24, -280);

    static void Near(Vector3 want, Vector3 got, float tol = .05f) => Assert.True((want - got).magnitude < tol, $"{want} != {got}");

    static CandyZipHandle Zip => Play.Prop("INK1ZIP").GetComponent<CandyZipHandle>();

    static Rope RopeOf(GameObject anchor) => anchor.GetComponentInChildren<Rope>();

    [Fact]
    public void ZipHandleRidesTheSaggingLineLetsGoAndReturns()
    {
        Play.Map(5);
        var h = Zip; var p = Host.Player;
        // Input pulls backward before the grab, so the test can check that holding back does not
        // drop the rider.
        p.input.movementInput = new Vector2(0, -1);
        Play.Use(h.gameObject);
        Assert.Same(h, p.data.currentClimbHandle);
        Assert.True(Play.Flag("zip_used"));
        // The master stores its grab time as a double in the room, equal to Time.unscaledTime at
        // the grab.
        Assert.Equal((double)Time.unscaledTime, PhotonNetwork.CurrentRoom.CustomProperties["ink1.zip.z.1"]);
        Host.Run(1); Vector3 a = h.transform.position; Host.Run(1);
        float early = (h.transform.position - a).magnitude;
        Host.Run(118); a = h.transform.position; Host.Run(1);
        // The step at frame 121 must be over ten times the step at frame 2, so the ride starts
        // slowly and speeds up.
        Assert.True(early * 10 < (h.transform.position - a).magnitude, "eased start");
        // Mid-ride: still hanging despite pulling back, under a line that sags 0.3 m at its middle.
        var at = h.transform.position; float t = (at.z - Begin.z) / (End.z - Begin.z);
        Assert.InRange(t, .4f, .6f);
        // The expected height is the straight line's height minus 0.3·sin(πt). At t = .5 that is
        // 64 − .3 = 63.7.
        Assert.Equal(Vector3.Lerp(Begin, End, t).y - Mathf.Sin(t * Mathf.PI) * .3f, at.y, 2);
        Assert.Same(h, p.data.currentClimbHandle);
        // The rider hangs 1.5 m below the handle.
        Near(at + Vector3.down * 1.5f, p.transform.position);
        Assert.Equal(-1f, p.input.movementInput.y);
        Host.Run(140);   // 13.1 s after the grab
        Assert.Null(p.data.currentClimbHandle);
        Near(End, h.transform.position);
        // A handle resting at the end cannot be grabbed.
        Play.Use(h.gameObject);
        Assert.Null(p.data.currentClimbHandle);
        // 300 frames is 15 s. By then the handle has come back to Begin and can be used again.
        Host.Run(300);
        Near(Begin, h.transform.position);
        Assert.True(h.IsInteractible(p));
    }

    // A guest's handle follows the master's start time from the room; a guest spawns no rope.
    [Fact]
    public void GuestFollowsTheRoomsZipStartRidesFromItsOwnGrabAndSpawnsNoRope()
    {
        // The guest's map runs only 40 frames. The anchor has no Rope, because only the master
        // spawns one.
        Play.Map(40, "peaks", guest: true);
        Assert.Null(RopeOf(Play.Prop("INK1ROPE")));
        var h = Zip;
        double s = PhotonNetwork.Time;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new() { ["ink1.zip.z.1"] = s });
        // This steps whole frames until PhotonNetwork.Time reaches s + at, with 1 ms of slack for
        // rounding.
        void RunTo(double at) { while (PhotonNetwork.Time < s + at - 1e-3) Host.Run(1); }
        RunTo(1);
        // The handle moves from the room's start time even though this client never grabbed it.
        Assert.True((h.transform.position - Begin).magnitude > .01f);
        Play.Use(h.gameObject);
        // A guest cannot take a handle that is already riding.
        Assert.Null(Host.Player.data.currentClimbHandle);
        // Held at the end until 12.8 s, then 2 s before the 12 s return starts.
        RunTo(14.6);
        Near(End, h.transform.position);
        // 12.85 + 2 + 6 = 20.85 s is 6 s into the 12 s return, so the handle is about halfway. The
        // 1.5 m tolerance allows for easing.
        RunTo(12.85 + 2 + 6);
        Near(Vector3.Lerp(End, Begin, .5f), h.transform.position, 1.5f);
        // 27 s is past 14.85 + 12, so the handle is back at Begin.
        RunTo(27);
        Near(Begin, h.transform.position);
        // The room still holds that ride's start: a guest grabbing now rides from its own grab.
        Play.Use(h.gameObject);
        Host.Run(2);
        Assert.Same(h, Host.Player.data.currentClimbHandle);
        Near(Begin, h.transform.position, .5f);
    }

    [Fact]
    public void MasterHangsTheNativeRopeFromTheAnchor()
    {
        Play.Map(60);
        var anchor = Play.Prop("INK1ROPE");
        var rope = RopeOf(anchor);
        // The rope is a child of the anchor's anchorPoint, so it moves and dies with the anchor.
        Assert.Same(anchor.GetComponent<RopeAnchor>().anchorPoint, rope.transform.parent);
        // Length 32.45 after the site fitting: floor(32.45 / 1.3) + 1 segments, 1.3 m apart.
        Assert.Equal(25f, rope.Segments);
        Assert.Equal(25, rope.SegmentCount);
        var segs = rope.GetComponentsInChildren<CapsuleCollider>(true);
        Assert.Equal(25, segs.Length);
        Assert.Equal(1.3f, segs[0].transform.position.y - segs[1].transform.position.y, 3);
        // Each capsule is at least 1.35 m long in world units, while centres are 1.3 m apart, so
        // neighbouring segments overlap by at least 0.05 m.
        Assert.All(segs, c => Assert.True(c.height * c.transform.lossyScale.y >= 1.35f - 1e-4f));
        Host.Leave();
        // The check goes through Object's == operator, under which a destroyed object equals null,
        // as in Unity.
        Assert.True(rope == null);
    }

    [Fact]
    public void RopeSegmentsAreClampedAndTheRopeGoesWithItsAnchor()
    {
        Play.Map(0);
        // The last field of the group is the rope length. 2 m gives floor(2 / 1.3) + 1 = 2
        // segments, clamped up to 3. 60 m gives 47, clamped down to 40.
        GameObject shortA = Play.Place("INK1ROPE|s|2", -20, 100, -30), longA = Play.Place("INK1ROPE|l|60", -30, 100, -30);
        Host.Run(50);
        Rope shortR = RopeOf(shortA), longR = RopeOf(longA);
        Assert.Equal(3f, shortR.Segments);
        Assert.Equal(40f, longR.Segments);
        Assert.Equal(40, longR.SegmentCount);
        // Destroying the anchor takes its rope with it on the next frame, and leaves the other
        // rope alone.
        Object.Destroy(shortA);
        Host.Run(1);
        Assert.True(shortR == null);
        Assert.True(longR != null);
    }

    [Fact]
    public void DockSiteFindsTheLowerPadAndSetsTheRopeLength()
    {
        Play.Map(0);
        var pad = Play.Props("INK1DOCK|c|lower").Single();
        // Cliff top 100 m, its foot 69 m: the pad sits on the foot, the rope spans 31 m plus slack.
        Near(new Vector3(0, 69.12f, -68), pad.transform.position);
        Assert.Equal(32.45f, Play.Prop("INK1ROPE").GetComponent<CandyFixedRope>().Length, 3);
        Assert.True(pad.activeInHierarchy);
    }

    // The workshop rebuilds the loaded map with three more sites: one must turn and stretch to the
    // cliff foot, one stands on flat ground, one overlooks a 49 m drop.
    [Fact]
    public void RopeSiteTurnsAndStretchesOrIsSwitchedOff()
    {
        var log = Play.Map(0);
        var map = RuntimeGenerator.ActiveMap;
        void Site(string id, float y, float z, int dz, float lowY, float lowZ)
        {
            // The doubled braces leave a {0} slot after interpolation, and string.Format later
            // fills it with upper or lower.
            string d = $"INK1DOCK|{id}|{{0}}|0|{y}|{z}|0|{dz}|10";
            map.Props.Add(new PropSpec { Group = string.Format(d, "upper"), Pos = new[] { 0, y, z } });
            map.Props.Add(new PropSpec { Group = string.Format(d, "lower"), Pos = new[] { 0, lowY, lowZ } });
            map.Props.Add(new PropSpec { Group = $"INK1ROPE|{id}|30", Pos = new[] { 0, y + .5f, z } });
        }
        // Site t starts with both pads at 100 m and a +z heading, so it must turn toward -z and
        // stretch down to the 69 m foot.
        Site("t", 100, -45, 1, 100, -35);
        Site("n", 69, -100, -1, 69, -110);
        Site("w", 69, -145, -1, 20, -155);
        // The rebuild goes straight through RuntimeGenerator.Build, and Host.Root is replaced so
        // By and Props search the new tree.
        Host.Root = RuntimeGenerator.Build(map);
        Host.Run(30);
        var t = GameObject.Find("INK1 rope site t").transform;
        Assert.True(t.localScale.x > 1.5f, "stretched");
        Assert.True((t.rotation * Vector3.forward).z < -.5f, "turned");
        var pad = Play.Props("INK1DOCK|t|lower").Single().transform.position;
        Assert.Equal(69.12f, pad.y, 2);
        // The lower pad lands 14 to 22.1 m, in plan, from the upper site at z -45.
        Assert.InRange(new Vector2(pad.x, pad.z + 45).magnitude, 14, 22.1f);
        var rope = Play.Props("INK1ROPE|t").Single();
        Assert.Equal(32.45f, rope.GetComponent<CandyFixedRope>().Length, 3);
        Assert.NotNull(RopeOf(rope));
        foreach (string id in new[] { "n", "w" })
        {
            // A skipped site is switched off at the parent of its dock props: a log line is
            // written, and no native rope hangs from its anchor.
            Assert.False(Play.Props("INK1DOCK|" + id).First().transform.parent.gameObject.activeSelf);
            Assert.Contains("rope site skipped: no reachable long cliff at INK1 rope site " + id, log.ToString());
            Assert.Null(RopeOf(Play.Props("INK1ROPE|" + id).Single()));
        }
    }

    // A crate the workshop placed on the low building's spot: the building moves to the nearest
    // clear, level footprint and takes its flanking lamp along. Two buildings placed on one spot
    // search in turn and stand apart.
    [Fact]
    public void ObjectsSettleAndBuildingsStandOnAClearFootprint()
    {
        Play.Map(0);
        // The crate sits on the low building's spot at (-60, -220) in plan, so the building has to
        // move.
        Play.Place(null, -60, 20.5f, -220, "crate");
        GameObject one = Play.Place("INK1GROUND|building", 8, 300, 160), two = Play.Place("INK1GROUND|building", 8, 300, 160);
        var bush = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "Bush(Clone)");
        // The bush is moved into the low building's new footprint, so placement must hide it.
        bush.position = new Vector3(-64, 20, -224);
        Host.Run(600);
        Assert.Equal(300.04f, Play.Prop("INKSEAL").transform.position.y, 3);
        Assert.True(one.activeSelf && two.activeSelf);
        Assert.True((one.transform.position - two.transform.position).magnitude >= 2, "apart");
        var low = Play.Props("INK1GROUND|building").First(b => b.transform.position.y < 260);
        var hall = Play.Props("INK1GROUND|building").Single(b => b.name.Contains("summit_hall")).transform;
        var g = low.GetComponent<InkGrounded>();
        Assert.True(g.Fitted);
        // The low building is scaled to .65, while the summit hall stays at full size.
        Assert.Equal(.65f, low.transform.localScale.x, 3);
        Assert.Equal(1f, hall.localScale.x, 3);
        var at = low.transform.position;
        Assert.InRange(at.y, 20, 20.2f);
        Assert.True(new Vector2(at.x + 60, at.z + 220).magnitude >= 3.9f, "off the crate");
        // The new spot lies 3.9 to 4.1 m from the crate, the nearest clear and level footprint.
        Assert.True(new Vector2(at.x + 60, at.z + 220).magnitude <= 4.1f, "nearest clear spot");
        // The lamp's offset scales with the building: 5.2 × .65 + 1.7 = 5.08 m in x, −5.08 × .72 ≈
        // −3.66 m in z, and 0.4 m up.
        float off = 5.2f * .65f + 1.7f;
        Near(at + new Vector3(off, .4f, -off * .72f), Play.Prop("INK1LAMP|ground").transform.position);
        Assert.False(bush.gameObject.activeInHierarchy);
        Assert.False(Play.Props("INK1GROUND|decor").Single(d => d.name.Contains("bamboo")).activeSelf);
        foreach (var (b, ground) in new[] { (low.transform, 20f), (hall, 300f) })
        {
            var piers = b.GetComponentsInChildren<Transform>().Where(t => t.name == "Stone foundation pier").ToList();
            Assert.Equal(4, piers.Count);
            // Each pier's bottom, its centre minus half its height, must sit within 1 cm of the
            // ground: 20 m for the low building and 300 m for the hall.
            Assert.All(piers, t => Assert.InRange(t.position.y - t.lossyScale.y / 2, ground - .01f, ground + .01f));
        }
    }

    [Fact]
    public void BuildingWithoutAClearFootprintIsHidden()
    {
        var log = Play.Map(500);   // the hall searches after the low building
        var hall = Play.Props("INK1GROUND|building").Single(b => b.name.Contains("summit_hall"));
        Assert.True(hall.GetComponent<InkGrounded>().Fitted);
        var p = hall.transform.position;
        // A twin hall placed on the occupied spot finds no clear footprint. It ends hidden and
        // unfitted, while the first hall stays.
        var twin = Play.Place("INK1GROUND|building", p.x, p.y, p.z, "summit_hall");
        Host.Run(30);
        Assert.False(twin.activeSelf);
        Assert.False(twin.GetComponent<InkGrounded>().Fitted);
        Assert.True(hall.activeSelf);
        Assert.Contains("no clear nearby footprint for model:summit_hall", log.ToString());
    }

    [Fact]
    public void StationOverAGapGetsAStonePlinthDownToTheGround()
    {
        Play.Map(10);
        var station = Play.Prop("INK1STATION").transform;
        var plinth = station.GetComponentsInChildren<Transform>().SingleOrDefault(t => t.name == "Ink station stone plinth");
        Assert.NotNull(plinth);
        // The station's base is 1 m above the meadow (20 m); the plinth reaches 0.35 m into it.
        float top = plinth.position.y + plinth.lossyScale.y / 2, bottom = top - plinth.lossyScale.y;
        Assert.InRange(top, 21, 21.1f);
        Assert.InRange(bottom, 19.6f, 19.7f);
        Assert.Equal(5.4f, plinth.lossyScale.x, 2);
        // The plinth takes the Terrain layer, so it counts as ground for whatever uses that layer.
        Assert.Equal(LayerMask.NameToLayer("Terrain"), plinth.gameObject.layer);
    }
}
