/*
 * Settles an ink object onto native ground once the landscape build has finished. Other objects
 * just snap to the native ground height nearest their authored position. Buildings queue one at a
 * time through the static fitting slot and scan a grid around the authored spot, eight candidates
 * per frame. Each moves to its best level, clear footprint along with its flanking lamps and then
 * gets stone piers under four corners; a building with no footprint deactivates itself. The piers'
 * materials are kept in a list and destroyed with the component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace InkTogether;

public sealed class InkGrounded : MonoBehaviour
{
    /// <summary>
    /// Selects the footprint search, lamp moving and pier building; when false the object only
    /// snaps to the ground.
    /// </summary>
    public bool Building;
    /// <summary>
    /// Set once a position is chosen; when already true, the plain ground snap in Start is skipped.
    /// </summary>
    public bool Fitted;
    /// <summary>
    /// One material per pier, owned by this component and destroyed in OnDestroy.
    /// </summary>
    private readonly List<Material> foundationMaterials = new();
    // The building whose footprint search is running; other buildings wait until it has settled.
    private static InkGrounded fitting;

    // Highest native ground hit below the ceiling, ignoring generated map pieces.
    private static RaycastHit? NativeGround(Vector3 point, float ceiling)
    {
        RaycastHit? best = null;
        // The start is never below 800, so a lower ceiling does not exclude surfaces above it, and
        // from 800 the 1200 length reaches down to -400.
        foreach (var candidate in Physics.RaycastAll(
                     new Vector3(point.x, Mathf.Max(800f, ceiling), point.z), Vector3.down,
                     1200f, LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore))
        {
            bool mine = false;
            for (var parent = candidate.transform; parent != null; parent = parent.parent)
                if (parent.name == "PeakMapForge") { mine = true; break; }
            string colliderName = candidate.collider.name.ToLowerInvariant();
            // These names are broader than the final snap in Start, which omits basalt and cliff.
            bool candyGround = colliderName.Contains("ground") || colliderName.Contains("rock")
                               || colliderName.Contains("wall") || colliderName.Contains("terrain")
                               || colliderName.Contains("basalt") || colliderName.Contains("cliff");
            if (mine || !candyGround) continue;
            if (best == null || candidate.point.y > best.Value.point.y) best = candidate;
        }
        return best;
    }

    // The footprint must keep clear of zip lines and of any collider except cloned vegetation.
    private bool FootprintClear(Vector3 p, float radius, float height, CandyZipHandle[] zips)
    {
        var half = new Vector3(radius, height * 0.5f, radius);
        // The box bottom sits 0.25 above p, and callers lift p above the highest ground sample, so
        // the ground under the footprint is not an obstruction.
        var center = p + Vector3.up * (height * 0.5f + 0.25f);
        // Zip lines are tested against a larger box, padded 0.8 sideways and 1.2 vertically on
        // each side.
        var bounds = new Bounds(center, (half + new Vector3(0.8f, 1.2f, 0.8f)) * 2f);
        // Each line is sampled at count+1 evenly spaced points including both ends, about every 3
        // units: a 10 unit line gives count 4, with points every 2.5.
        foreach (var zip in zips)
            for (int count = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(zip.Begin, zip.End) / 3f)), i = 0; i <= count; i++)
                if (bounds.Contains(Vector3.Lerp(zip.Begin, zip.End, i / (float)count))) return false;
        foreach (var hit in Physics.OverlapBox(center, half, Quaternion.identity,
                     LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore))
        {
            // The object's own colliders, including its own piers, never block.
            if (hit.transform.IsChildOf(transform)) continue;
            bool mine = false, vegetationClone = false;
            for (var parent = hit.transform; parent != null; parent = parent.parent)
            {
                if (parent.name == "PeakMapForge") { mine = true; break; }
                var lower = parent.name.ToLowerInvariant();
                if (lower.Contains("(clone)") && (lower.Contains("palm") || lower.Contains("tree")
                        || lower.Contains("bush") || lower.Contains("urch"))) vegetationClone = true;
            }
            // A hit blocks unless some ancestor is a cloned palm, tree, bush or urch object, and
            // anything under PeakMapForge blocks even then.
            if (mine || !vegetationClone) return false;
        }
        return true;
    }

    private IEnumerator Start()
    {
        // Waiting one frame defers all placement until after the first update.
        yield return null;
        // All ink layouts mutate the same mounted scene. Serialize them so each
        // pass sees the landscape produced by its predecessors.
        while (FactoryRuntime.LandscapeBuilding || Building && fitting != null) yield return null;
        // In the wait above, && binds tighter than ||, so every object waits for the landscape
        // build but only buildings wait for the slot. Once taken here, the slot holds other
        // buildings in that loop until the end of Start or OnDisable.
        if (Building) fitting = this;
        Vector3 authored = transform.position;
        Vector3 p = transform.position;
        RaycastHit? best = null;
        if (Building)
        {
            // Fit the building onto its most level clear footprint and move
            // its adjacent lamps along with it.
            if (authored.y < 260 && transform.localScale.x > 0.8f)
                transform.localScale *= 0.65f;
            // The lossy scale is read after the shrink above, so a lower building at scale 1
            // becomes 0.65 and gets radius 5.2 × 0.65 = 3.38.
            float footprintScale = Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
            float radius = (name.Contains("summit_hall") ? 5.8f : 5.2f) * footprintScale;
            float height = (name.Contains("summit_hall") ? 10f : 7f) * footprintScale;
            float bestScore = float.MaxValue;
            Vector3 selected = p;
            int scanned = 0;
            var zips = FindObjectsByType<CandyZipHandle>(FindObjectsSortMode.None);
            bool summit = authored.y > 260f;
            // On the summit the search stays close to the authored spot;
            // lower down it covers a wide area.
            int reach = summit ? 6 : 120;
            // The summit grid is 7 × 7 = 49 candidates, two apart; the lower grid is 61 × 61 =
            // 3721 candidates, four apart.
            int step = summit ? 2 : 4;
            float heightRange = summit ? 8f : 120f;
            for (int dx = -reach; dx <= reach; dx += step)
                for (int dz = -reach; dz <= reach; dz += step)
                {
                    // Yielding every eighth candidate spreads the raycasts over about 465 frames
                    // for the wide grid, while the slot stays held.
                    if (++scanned % 8 == 0) yield return null;
                    var candidate = new Vector3(authored.x + dx, authored.y, authored.z + dz);
                    var center = NativeGround(candidate, authored.y + 35f);
                    // A normal y below 0.65 means a slope steeper than about 49 degrees.
                    if (center == null || center.Value.normal.y < 0.65f
                        || Mathf.Abs(center.Value.point.y - authored.y) > heightRange) continue;
                    var heights = new List<float>();
                    bool gap = false;
                    // Samples form a 7 × 7 grid on the summit and 5 × 5 below, spanning plus or
                    // minus radius in x and z; any sample without native ground rejects the spot.
                    int ring = summit ? 3 : 2;
                    for (int ix = -ring; ix <= ring; ix++)
                        for (int iz = -ring; iz <= ring; iz++)
                        {
                            var sample = NativeGround(candidate +
                                new Vector3(ix * radius / ring, 0f, iz * radius / ring), authored.y + 35f);
                            if (sample != null) heights.Add(sample.Value.point.y);
                            else gap = true;
                        }
                    if (gap) continue;
                    heights.Sort();
                    // With 25 samples, the middle index is 12, the median.
                    float low = heights[0], high = heights[^1], middle = heights[heights.Count / 2];
                    // Reject uneven footprints and ones whose highest sample
                    // sticks far above the median.
                    float spread = high - low;
                    if (spread > (summit ? 5f : 8f)
                        || high - middle > (summit ? 4f : 6f)
                        || Mathf.Abs(high - authored.y) > heightRange) continue;
                    // The base rests on the highest sample, leaving lower parts of the footprint
                    // as gaps for the piers.
                    candidate.y = high + (summit ? 0.32f : 0.10f);
                    if (!FootprintClear(candidate, radius, height, zips)) continue;
                    // Prefer level ground near the authored height and position.
                    float score = spread * 2f + Mathf.Abs(high - authored.y) * 0.6f
                        + Mathf.Sqrt(dx * dx + dz * dz) * 1.2f;
                    // Example: spread 2, 3 above authored and offset (8, 6) score 4 + 1.8 + 12 =
                    // 17.8, so distance weighs most.
                    if (score < bestScore) { bestScore = score; selected = candidate; }
                }
            if (bestScore < float.MaxValue)
            {
                p = selected;
                transform.position = p;
                Fitted = true;
                FactoryRuntime.PlacementLog("Ink building fitted: " + name + " " +
                    authored + " -> " + p);
                // Move the lamps that flanked the authored position.
                float lampOffset = radius + 1.7f;
                foreach (var lamp in InkLamp.All)
                {
                    var lp = lamp.transform.position;
                    // Lamps match when they stand 5 to either side and 5 behind the authored spot,
                    // within 0.2. They move to plus or minus radius + 1.7 in x and 0.72 of that
                    // behind: radius 3.38 gives x ±5.08 and z -3.66.
                    if (Mathf.Abs(lp.z - (authored.z - 5f)) < 0.2f
                        && Mathf.Abs(Mathf.Abs(lp.x - authored.x) - 5f) < 0.2f)
                        lamp.transform.position = p + new Vector3(
                            lp.x > authored.x ? lampOffset : -lampOffset,
                            name.Contains("summit_hall") ? 0.5f : 0.4f,
                            -lampOffset * 0.72f);
                }
            }
            else
            {
                FactoryRuntime.PlacementLog("Ink building: no clear nearby footprint for " + name);
                // Deactivating runs OnDisable, which frees the slot, because the yield break skips
                // the release at the end.
                gameObject.SetActive(false);
                yield break;
            }
        }
        // Snap to the nearest native ground below when not fitted yet.
        var hits = Physics.RaycastAll(new Vector3(p.x, p.y + 45f, p.z), Vector3.down,
            150f, LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore);
        // Rays run from 45 above to 105 below p. Unlike the search, this picks the hit nearest p's
        // height, not the highest, and needs normal y of at least 0.25.
        for (int i = 0; i < hits.Length; i++)
        {
            var candidate = hits[i];
            bool mine = false;
            for (var parent = candidate.transform; parent != null; parent = parent.parent)
            {
                if (parent.name == "PeakMapForge") { mine = true; break; }
            }
            string colliderName = candidate.collider.name.ToLowerInvariant();
            bool candyGround = colliderName.Contains("ground")
                || colliderName.Contains("rock") || colliderName.Contains("wall")
                || colliderName.Contains("terrain");
            if (mine || !candyGround || candidate.normal.y < 0.25f) continue;
            if (best == null
                || Mathf.Abs(candidate.point.y - p.y) < Mathf.Abs(best.Value.point.y - p.y))
                best = candidate;
        }
        // A building reaching this point is already fitted, so only other objects snap here; with
        // no hit, they keep their authored spot and stay unfitted.
        if (!Fitted && best != null)
        {
            p.y = best.Value.point.y + 0.04f;
            transform.position = p;
            Fitted = true;
        }
        FactoryRuntime.RequestDeclutter();
        if (Building)
        {
            // The footprint is expected to be clear; this only trims stray debris.
            FactoryRuntime.ClearVegetationBox(p + Vector3.up * 3.5f, new Vector3(6f, 4.5f, 6f));
            // Unlike the footprint radius, the Max with 1 keeps this from falling below 5.2 or 5.8
            // when the building was scaled down.
            float prune = (name.Contains("summit_hall") ? 5.8f : 5.2f)
                          * Mathf.Max(1f, Mathf.Max(transform.lossyScale.x, transform.lossyScale.z));
            FactoryRuntime.PruneInkDecor(p, prune);
            // Stone piers under the four corners fill any gap down to the ground.
            foreach (float sx in new[] { -3.4f, 3.4f })
                foreach (float sz in new[] { -3.4f, 3.4f })
                {
                    // Corner offsets are local, so they scale and rotate with the building.
                    var local = transform.TransformPoint(new Vector3(sx, 0.15f, sz));
                    float ground = float.NegativeInfinity;
                    foreach (var hit in Physics.RaycastAll(local, Vector3.down, 20f,
                                 LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore))
                    {
                        bool mine = false;
                        for (var parent = hit.transform; parent != null; parent = parent.parent)
                            if (parent.name == "PeakMapForge") { mine = true; break; }
                        // Here any hit outside PeakMapForge counts as ground, with no name check.
                        if (!mine) ground = Mathf.Max(ground, hit.point.y);
                    }
                    // With no ground within 20, the pier is a fixed 8 units tall.
                    if (float.IsNegativeInfinity(ground)) ground = local.y - 8f;
                    float height = Mathf.Max(0.2f, local.y - ground);
                    var pier = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    pier.name = "Stone foundation pier";
                    pier.transform.SetParent(transform, true);
                    pier.transform.position = new Vector3(local.x, local.y - height / 2f, local.z);
                    // Dividing by the y scale makes the world height match the gap: a gap of 2
                    // under scale 0.65 needs local 3.08. Width stays local, so piers thin out with
                    // the building.
                    pier.transform.localScale = new Vector3(0.55f,
                        height / Mathf.Max(0.01f, transform.lossyScale.y), 0.55f);
                    // On the Terrain layer, the piers are hit by later raycasts using the Map and
                    // Terrain mask.
                    pier.layer = LayerMask.NameToLayer("Terrain");
                    var stone = new Material(Shader.Find("Universal Render Pipeline/Lit")
                                             ?? Shader.Find("Standard"));
                    stone.color = new Color(0.48f, 0.50f, 0.47f);
                    pier.GetComponent<Renderer>().sharedMaterial = stone;
                    // Each pier gets its own material, so each one is recorded for OnDestroy.
                    foundationMaterials.Add(stone);
                }
        }
        // Pushes the moved transforms and new piers into the physics scene now, so the next queued
        // building's raycasts and overlaps see them.
        Physics.SyncTransforms();
        if (fitting == this) fitting = null;
    }

    // A building hidden or destroyed during its search ends it, so the next one may start.
    private void OnDisable()
    {
        if (fitting == this) fitting = null;
    }

    private void OnDestroy()
    {
        // Materials created with new Material are not freed with the GameObject, so they are
        // destroyed here.
        foreach (var material in foundationMaterials)
            if (material != null) Destroy(material);
    }
}
