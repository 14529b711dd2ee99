/*
 * Runs a shared zip-line ride and spawns a networked fixed rope for a Photon room. CandyZipHandle
 * is a climb handle that only accepts a rider near its start point; BeginRide stamps a start time
 * into a room property, and every client's FixedUpdate reads that timestamp to move the handle
 * along the same eased, sagging path, hold it at the end, then glide it back to Begin.
 * CandyFixedRope lets the master instantiate a native rope prefab once and anchor it to this
 * object's PhotonView through a buffered RPC.
 */
using Photon.Pun;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace InkTogether {
    // Over-long handle: the visible trolley is built from plain Unity cubes.
    // The ride runs from the shared start time, then returns to the start.
    public sealed class CandyZipHandle : ClimbHandle, IInteractible {
        public string Id;
        public Vector3 Begin, End;
        public float Duration;
        double localStart = -1, endAt = -1;
        bool released;
        Vector3 returnFrom;
        readonly List<Material> visualMaterials = new List<Material>();

        /// <summary>
        /// The room's run value is part of the key, so a new run never picks up an earlier run's
        /// start time; with no room or no run value it falls back to 1.
        /// </summary>
        string Key => "ink1.zip." + Id + "." + (PhotonNetwork.CurrentRoom?.CustomProperties["pmf.run"] ?? 1);

        // Public native API: name returned by IInteractible.GetName.
        public string GetName() => "云间滑索 · 按 E 搭乘";
        // Public native HUD extension point: prompt text under the raycast.
        public string GetInteractionText() => "搭乘 / 空格松手";
        /// <summary>
        /// A seat is only offered while nobody hangs on it and the handle sits within 0.5 m of
        /// Begin, since 0.25 is the squared distance.
        /// </summary>
        public bool IsInteractible(Character c) =>
            hanger == null && (transform.position - Begin).sqrMagnitude < .25f;
        public void Interact(Character c) {
            if (IsInteractible(c)) base.Interact(c);
        }

        public void CreateTrolleyVisual() {
            var root = new GameObject("Candy trolley visual");
            root.transform.SetParent(transform, false);
            // Dividing by the handle's x scale cancels the parent's scale, so the cube sizes below
            // act as world sizes when that scale is uniform.
            root.transform.localScale = Vector3.one / transform.localScale.x;
            var original = GetComponent<Renderer>().sharedMaterial;
            Material Material(string html) {
                // Each colour is a copy of the handle's own material, kept in visualMaterials so
                // OnDestroy can free it.
                var m = new Material(original);
                ColorUtility.TryParseHtmlString(html, out var c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                visualMaterials.Add(m); return m;
            }
            void Part(string name, Vector3 p, Vector3 size, Material mat) {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = name; g.transform.SetParent(root.transform, false);
                g.transform.localPosition = p; g.transform.localScale = size;
                // Colliders are turned off so the decorative cubes neither block the rider nor
                // take raycasts.
                g.GetComponent<Collider>().enabled = false;
                g.GetComponent<Renderer>().sharedMaterial = mat;
            }
            var brass = Material("#E5BD6D");
            var brown = Material("#74472F");
            Part("Trolley hanging arm", new Vector3(0, .5f, 0), new Vector3(.08f, 1, .08f), brass);
            Part("Trolley grip", Vector3.zero, new Vector3(.8f, .12f, .12f), brass);
            Part("Trolley wheel housing", new Vector3(0, 1.1f, 0), new Vector3(.6f, .22f, .25f), brown);
            Part("Trolley safety hook", new Vector3(0, .95f, 0), new Vector3(.32f, .12f, .12f), brass);
        }

        // Master seeds a shared room property with the ride's start time.
        public void BeginRide(Character c) {
            // The local start is set at once so the rider moves before the room property comes
            // back.
            localStart = PhotonNetwork.Time; endAt = -1; released = false;
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null) {
                // Only the master writes the shared start; other clients get it later through
                // FixedUpdate.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Key] = PhotonNetwork.Time });
                var npcType = Type.GetType("PeakMapForge.Npc.NpcManager, PeakWorkshop");
                // The NPC manager is reached by reflection, so if its Instance or SetFlag is
                // missing the flag is skipped without error.
                var manager = AccessTools.Property(npcType, "Instance")?.GetValue(null);
                if (manager != null)
                    AccessTools.Method(manager.GetType(), "SetFlag", new[] { typeof(string), typeof(bool) })?.Invoke(manager, new object[] { "zip_used", true });
            }
        }
        public void StopRide() {
            // An earlier end time is kept, and the return path starts from wherever the handle is
            // now.
            if (endAt < 0) endAt = PhotonNetwork.Time;
            returnFrom = transform.position; released = true;
        }
        void FixedUpdate() {
            double now = PhotonNetwork.Time, start = localStart;
            if (PhotonNetwork.CurrentRoom?.CustomProperties is Hashtable p &&
                p.TryGetValue(Key, out var v) && v is double s) {
                // Only a newer shared start time restarts the ride; old
                // timestamps never restart a seat that has already fallen.
                if (s > localStart + .1) { localStart = s; endAt = -1; released = false; }
                start = localStart;
            }
            if (start < 0) return;
            // u is the share of Duration that has passed; with Duration 10 and 5 s elapsed, u is
            // 0.5.
            float u = Mathf.Clamp01((float)((now - start) / Duration));
            if (!released) {
                float t = TravelProgress(u, Duration);
                // The downward offset sin(t·π)·0.3 is zero at both ends and deepest, 0.3 m,
                // halfway along the line.
                GetComponent<Rigidbody>().MovePosition(Vector3.Lerp(Begin, End, t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * .3f));
                // The handle waits 0.8 s past the full Duration at End before it is released.
                if (u >= 1f && now - start > Duration + .8) {
                    // After the ride has finished, a local rider lets go.
                    if (hanger != null && hanger.IsLocal) hanger.refs.climbing.CancelHandle(false);
                    if (endAt < 0) endAt = now; returnFrom = End; released = true;
                }
            }
            if (released) {
                if (endAt < 0) endAt = now;
                // The 2 s subtraction holds the handle still after release, and the clamp keeps r
                // at 0 for that time; the way back then takes another full Duration.
                float r = Mathf.Clamp01((float)((now - endAt - 2) / Duration));
                GetComponent<Rigidbody>().MovePosition(Vector3.Lerp(returnFrom, Begin, TravelProgress(r, Duration)));
            }
        }

        // Eased start and end, constant speed between them.
        public static float TravelProgress(float t, float duration) {
            // a is the share of the trip spent easing at each end: at most 0.15, and smaller for
            // long rides (Duration 50 gives 0.05).
            float a = Mathf.Min(.15f, 2.5f / Mathf.Max(1, duration));
            float peak = 1f - a;
            // The pieces meet with equal value and slope; with a = 0.15 both the ease-in and the
            // linear part give about 0.088 at t = a, and t = 1 gives exactly 1.
            if (t < a) return t * t / (2 * a * peak);
            if (t > 1f - a) return 1f - (1f - t) * (1f - t) / (2 * a * peak);
            return (t - a * .5f) / peak;
        }

        void OnDestroy() { foreach (var m in visualMaterials) if (m != null) Destroy(m); }
    }

    // The master spawns one fixed rope from the native rope prefab and
    // anchors it to this object's view.
    public sealed class CandyFixedRope : MonoBehaviour {
        public float Length;
        Rope spawned;
        float retry;
        void Update() {
            // Only the master acts, at most once per second of unscaled time, until a rope has
            // been spawned.
            if (spawned != null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Time.unscaledTime < retry) return;
            retry = Time.unscaledTime + 1f;
            var view = GetComponent<PhotonView>();
            // A view with id 0 has not been assigned on the network yet, so the rope would have
            // nothing to attach to.
            if (view == null || view.ViewID == 0) return;
            GameObject prefab = null;
            // FindObjectsOfTypeAll also finds spools that are not active in the scene, and the
            // first non-anti spool with a prefab is used.
            foreach (var spool in Resources.FindObjectsOfTypeAll<RopeSpool>()) {
                if (!spool.isAntiRope && spool.ropePrefab != null) { prefab = spool.ropePrefab; break; }
            }
            if (prefab == null) return;
            var instance = PhotonNetwork.Instantiate(prefab.name, transform.position, Quaternion.identity, 0,
                new object[] { "ink1.fixed", Length });
            spawned = instance.GetComponent<Rope>();
            if (spawned == null) { Debug.LogError("Candy fixed rope: native rope prefab missing component."); return; }
            FactoryRuntime.NormalizeFixedRope(spawned);
            const float nodeSpacing = 1.3f;
            // One node per 1.3 m plus one, clamped to 3–40; a length of 10 gives 8 segments and a
            // length of 2 gives 3.
            spawned.Segments = Mathf.Clamp(Mathf.Floor(Length / nodeSpacing) + 1f, 3f, 40f);
            // AllBuffered lets players who join later also attach the rope to this anchor.
            spawned.photonView.RPC("AttachToAnchor_Rpc", RpcTarget.AllBuffered, view, spawned.Segments);
        }
        void OnDestroy() {
            // Only the master destroys the networked rope, matching who spawned it.
            if (spawned != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(spawned.gameObject);
        }
    }

    public sealed class CandyRopeConfigured : MonoBehaviour {
        public int CollidersFitted = -1;
    }

    public sealed class InkPropTag : MonoBehaviour {
        public string Group = "";
    }

}
