/*
 * Holds the game logic that can be checked on its own plus two scene helpers. DailyPolicy turns a
 * UTC time into a day string and one of 16 daily variant slots, counts progress markers through a
 * flag lookup, and decides whether a numbered step may be recorded at a position. RoomSelection
 * picks the slot a client should use, following an advertised slot, a host's remembered slot or
 * the daily slot. InkStationFoundation waits for the landscape and fills the gap under a station
 * with a stone plinth, and InkLamp swaps bulb materials between day and night and owns an optional
 * point light.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using UnityEngine;

namespace InkTogether {
    public static class DailyPolicy {
        public const int Variants = 16;
        public static string Day(DateTimeOffset utc) =>
            utc.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static int Slot(DateTimeOffset utc) =>
            ((int)(utc.ToOffset(TimeSpan.FromHours(8)).Date - new DateTime(2026, 10, 1)).TotalDays % Variants + Variants) % Variants;

        // Counts each known marker once.
        public static int UniqueProgress(string counter, Func<string, bool> on) {
            int n = 0;
            // Each counter checks a fixed list of keys once, so raising a flag twice still counts
            // one marker.
            if (counter == "camps") { foreach (var k in new[] { "camp_0", "camp_1", "camp_2", "east_ready" }) if (on(k)) n++; return n; }
            if (counter == "facilities") { foreach (var k in new[] { "wind_power", "water_safe", "furnace_hot" }) if (on(k)) n++; return n; }
            if (counter == "hearts") { foreach (var k in new[] { "strawberry", "mint", "caramel" }) if (on(k)) n++; return n; }
            // Any counter name that is not listed falls back to the ten secret_ keys.
            string p = counter == "stamps" ? "step_" : counter == "beacons" ? "beacon_" : "secret_";
            int total = counter == "stamps" ? 50 : 10;
            // Stamps use two-digit keys step_00 to step_49; beacons and secrets use beacon_0 to
            // beacon_9 and secret_0 to secret_9.
            for (int i = 0; i < total; i++) if (on(p + (counter == "stamps" ? i.ToString("00") : i.ToString()))) n++;
            return n;
        }

        public static bool CanRecordArrival(int index, Func<string, bool> on,
                float x, float y, float z, float[] pos, float[] size) {
            // 1..49 only.
            if (index < 1 || index >= 50 || pos == null || size == null ||
                pos.Length < 3 || size.Length < 3) return false;
            // Steps must go in order: this step must be unrecorded and the one before it already
            // recorded.
            if (on("step_" + index.ToString("00")) || !on("step_" + (index - 1).ToString("00"))) return false;
            // The point must lie inside an axis-aligned box centred on pos, edges included; with
            // pos 0 and size 4 on x, x = 2 passes and x = 2.1 fails.
            return Math.Abs(x - pos[0]) <= size[0] * .5f && Math.Abs(y - pos[1]) <= size[1] * .5f &&
                   Math.Abs(z - pos[2]) <= size[2] * .5f;
        }
    }

    // A newly relayed master must inherit the creator's advertised slot,
    // while two solo players may freely choose different rooms.
    public sealed class RoomSelection {
        string room; int slot;
        public int? Resolve(DateTimeOffset utc, string roomId, bool isHost, int? advertisedSlot) {
            // Outside a room the daily slot is used and any remembered room is forgotten.
            if (string.IsNullOrEmpty(roomId)) { room = null; return DailyPolicy.Slot(utc); }
            // A valid advertised slot always wins, even for the host, and is remembered for this
            // room.
            if (advertisedSlot is >= 0 and < DailyPolicy.Variants) {
                room = roomId; slot = advertisedSlot.Value; return slot;
            }
            // A guest with no valid advertised slot gets null, meaning it has no slot to use yet.
            if (!isHost) return null;
            // A host fixes the slot the first time it sees a room id and keeps it for that room,
            // even after the day changes.
            if (room != roomId) { room = roomId; slot = DailyPolicy.Slot(utc); }
            return slot;
        }
        public void Reset() => room = null;
    }

    // Generated landscapes can contain terrain props with a top collider but
    // no skirt. This helper raycasts for the real surface and buries the base
    // in its own stone plinth.
    public sealed class InkStationFoundation : MonoBehaviour {
        Material stone;
        IEnumerator Start() {
            while (FactoryRuntime.LandscapeBuilding) yield return null;
            var col = GetComponent<Collider>(); if (col == null) yield break;
            var b = col.bounds;
            stone = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            stone.color = new Color(.46f, .50f, .45f);
            float lowest = float.PositiveInfinity;
            // A 3×3 grid at 80% of the footprint's half-size, cast down from 0.02 below the
            // collider's base, finds the lowest ground under any part of the station.
            foreach (var rx in new[] { -.8f, 0f, .8f }) foreach (var rz in new[] { -.8f, 0f, .8f }) {
                foreach (var h in Physics.RaycastAll(new Vector3(b.center.x + b.extents.x * rx, b.min.y - .02f, b.center.z + b.extents.z * rz),
                    Vector3.down, 24, LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore)) {
                    // Hits on colliders that sit under the object with that fixed root name are
                    // skipped, so other generated parts do not count as ground.
                    bool own = false; for (var t = h.transform; t != null; t = t.parent) if (t.name == "PeakMapForge") { own = true; break; }
                    var colName = h.collider.name.ToLowerInvariant();
                    if (!own && (colName.Contains("ground") || colName.Contains("rock") || colName.Contains("wall") ||
                                 colName.Contains("cliff") || colName.Contains("basalt") || colName.Contains("column")))
                        lowest = Mathf.Min(lowest, h.point.y);
                }
            }
            if (!float.IsPositiveInfinity(lowest)) {
                // The extra 0.35 sinks the plinth below the lowest ground; a plinth is only built
                // when the base is more than about 0.05 under that point.
                float depth = b.min.y - lowest + .35f;
                if (depth > .3f) {
                    var plinth = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    plinth.name = "Ink station stone plinth"; plinth.layer = LayerMask.NameToLayer("Terrain");
                    plinth.transform.SetParent(transform, true);
                    // With the base at y 10 and the ground at 9, depth is 1.35 and the centre
                    // 9.375, so the plinth spans 8.7 to 10.05 and rises 0.05 into the base.
                    plinth.transform.position = new Vector3(b.center.x, b.min.y - depth * .5f + .05f, b.center.z);
                    var lossy = transform.lossyScale;
                    // Dividing by the lossy scale cancels the parent's scale, which applies
                    // because the plinth was parented first; the footprint is 90% of the bounds.
                    plinth.transform.localScale = new Vector3(b.size.x * .9f / Mathf.Max(.01f, lossy.x),
                        depth / Mathf.Max(.01f, lossy.y), b.size.z * .9f / Mathf.Max(.01f, lossy.z));
                    plinth.GetComponent<Renderer>().sharedMaterial = stone;
                    yield return null; // let transform/collider registration commit before gameplay
                }
            }
            // This runs whether or not a plinth was built, so physics queries see the final
            // transforms.
            Physics.SyncTransforms();
        }
        void OnDestroy() { if (stone != null) Destroy(stone); }
    }

    // Shared by authored landscape lamps (Lantern) and our local-only
    // strings. Only the small emissive bulbs are recoloured; wires, bases
    // and all collider-bearing wood remain untouched.
    public sealed class InkLamp : MonoBehaviour {
        public bool StringLights;
        /// <summary>
        /// A shared list of lamps that exist, added on enable and removed only on destroy.
        /// </summary>
        public static readonly List<InkLamp> All = new List<InkLamp>();
        readonly List<(Renderer renderer, Material[] day, Material[] night)> materials =
            new List<(Renderer, Material[], Material[])>();
        readonly List<Material> created = new List<Material>();
        public Light Source;
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void Start() {
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                         Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            foreach (var mr in GetComponentsInChildren<MeshRenderer>()) {
                var day = mr.sharedMaterials; var night = (Material[])day.Clone();
                bool any = false;
                for (int i = 0; i < day.Length; i++) {
                    var src = day[i];
                    var col = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor") :
                              src.HasProperty("_Color") ? src.color : Color.white;
                    // A slot counts as a bulb by its material name, by a bright warm colour, or
                    // for string lights by any channel above 0.5.
                    bool bulb = src.name.IndexOf("E8DAB5", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                (col.r > .8f && col.g > .55f && col.b < .6f) ||
                                (StringLights && col.maxColorComponent > .5f);
                    if (!bulb) continue;
                    // String lights keep their own hue, brightened by 1.35; other lamps get one
                    // fixed warm glow.
                    var glow = StringLights ? col * 1.35f : new Color(1.05f, .92f, .68f);
                    var mat = new Material(shader);
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", glow);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", glow);
                    created.Add(mat); night[i] = mat; any = true;
                }
                // Only renderers with at least one bulb slot are tracked, so SetNight touches
                // nothing else.
                if (any) materials.Add((mr, day, night));
            }
            if (!StringLights) {
                // A short-range point light, off until SetPoint turns it on.
                var g = new GameObject("Warm lantern point light"); g.transform.SetParent(transform, false);
                g.transform.localPosition = new Vector3(.65f, 2.65f, 0);
                Source = g.AddComponent<Light>(); Source.type = LightType.Point;
                Source.color = new Color(1f, .86f, .62f); Source.intensity = 2.2f; Source.range = 9;
                Source.shadows = LightShadows.None; Source.enabled = false;
            }
            // Clearing mode first makes SetNight apply the current state even if it matches the
            // cached value.
            mode = null; SetNight(FactoryRuntime.NightMode);
        }
        bool? mode;
        public void SetNight(bool night) {
            // Repeated calls with the same state do nothing, so the arrays are only swapped on a
            // real change.
            if (mode == night) return; mode = night;
            foreach (var m in materials) if (m.renderer != null) m.renderer.sharedMaterials = night ? m.night : m.day;
        }
        /// <summary>
        /// The point light is switched apart from the materials, and string lights have no light to
        /// switch.
        /// </summary>
        public void SetPoint(bool on) { if (Source != null) Source.enabled = on; }
        void OnDestroy() { All.Remove(this); foreach (var m in created) if (m != null) Destroy(m); }
    }
}
