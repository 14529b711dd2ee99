/*
 * Fits a candy rope site onto native cliffs once. Fit finds the ground under the authored top and
 * tries 32 landings, from four reaches by eight turns. It scores each landing by drop, turn and
 * extra reach, then rotates and stretches the site, moves LowerPad to the best landing and sets
 * the child rope length. Ground supplies every height sample, and a site with no acceptable
 * landing deactivates itself.
 */
using UnityEngine;

namespace InkTogether;

public sealed class CandyRopeSite : MonoBehaviour
{
    public Vector3 OriginalTop;
    public Vector3 Direction;
    public float Reach;
    public Transform LowerPad;
    private bool fitted;

    // Highest native rock, wall or terrain hit below the ceiling, ignoring
    // generated map pieces.
    private static RaycastHit? Ground(Vector3 p, float ceiling)
    {
        RaycastHit? best = null;
        foreach (var hit in Physics.RaycastAll(new Vector3(p.x, ceiling, p.z), Vector3.down, 1000f,
                     LayerMask.GetMask("Map", "Terrain"), QueryTriggerInteraction.Ignore))
        {
            bool mine = false;
            // The walk starts at the hit transform itself, so a collider named PeakMapForge, or
            // anything under such an object, is skipped.
            for (var parent = hit.transform; parent != null; parent = parent.parent)
                if (parent.name == "PeakMapForge") { mine = true; break; }
            var name = hit.collider.name;
            bool cliff = name.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) >= 0
                         || name.IndexOf("Wall", System.StringComparison.OrdinalIgnoreCase) >= 0
                         || name.IndexOf("Terrain", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (!mine && cliff && (best == null || hit.point.y > best.Value.point.y)) best = hit;
        }
        return best;
    }

    public void Fit()
    {
        // The flag is set before any search, so a site deactivated for lack of a landing is never
        // searched again.
        if (fitted) return;
        fitted = true;
        // Searching from 70 above OriginalTop lets the anchor snap up onto a cliff top above the
        // authored point; with no hit, the authored height stays.
        var start = Ground(OriginalTop, OriginalTop.y + 70f);
        var anchor = OriginalTop;
        if (start != null) anchor.y = start.Value.point.y;
        float bestScore = float.MaxValue;
        float reach = Reach;
        var direction = Direction;
        var below = anchor - Direction;
        foreach (float distance in new[] { Reach, Reach + 4f, Reach + 8f, Reach + 12f })
            foreach (float turn in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                var candidate = Quaternion.Euler(0, turn, 0) * Direction;
                // The ceiling just 1.8 above the anchor stops a probe from landing on ground
                // higher than the top.
                var pad = Ground(anchor + candidate * distance, anchor.y + 1.8f);
                if (pad == null) continue;
                float drop = anchor.y - pad.Value.point.y;
                // Accept drops between 18 and 46 m, preferring about 31 m with
                // little turn and little extra reach.
                if (drop < 18 || drop > 46) continue;
                // Example: drop 31, turn 45 and reach Reach+4 score 0 + 3.6 + 1.2 = 4.8, which
                // beats a straight drop of 25 at base reach, scoring 6.
                float score = Mathf.Abs(drop - 31f) + Mathf.Abs(turn) * 0.08f
                              + Mathf.Abs(distance - Reach) * 0.3f;
                if (score < bestScore)
                {
                    bestScore = score;
                    direction = candidate;
                    below = pad.Value.point;
                    reach = distance;
                }
            }
        if (bestScore == float.MaxValue)
        {
            Debug.LogWarning("Candy rope site skipped: no reachable long cliff at " + name);
            gameObject.SetActive(false);
            return;
        }
        transform.SetPositionAndRotation(anchor, Quaternion.FromToRotation(Direction, direction));
        // Stretch factor: Reach 10 chosen at 18 gives 1.8; the Max keeps a Reach below 1 from
        // inflating it.
        float extension = reach / Mathf.Max(1f, Reach);
        transform.localScale = new Vector3(extension, 1f, extension);
        if (LowerPad != null)
        {
            LowerPad.position = new Vector3(below.x, below.y + 0.12f, below.z);
            var scale = LowerPad.localScale;
            // Dividing x and z by the stretch keeps the pad's footprint unchanged when it inherits
            // this transform's scale.
            LowerPad.localScale = new Vector3(scale.x / extension, scale.y, scale.z / extension);
        }
        var rope = GetComponentInChildren<CandyFixedRope>();
        if (rope != null)
        {
            // Accepted drops of 18 to 46 give 19.45 to 47.45, inside the clamp; a 31 m drop yields
            // a 32.45 m rope.
            rope.Length = Mathf.Clamp(anchor.y - below.y + 1.45f, 5, 49);
        }
        Debug.Log("Candy rope fitted: " + name + ", actual drop " +
                  (anchor.y - below.y).ToString("0.0") + ", native rope " +
                  (rope == null ? 0 : rope.Length).ToString("0.0"));
    }
}
