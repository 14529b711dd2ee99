// Stand-in for the game's native prop generation: scatters copies of the level's vegetation templates on its ground.
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PropGrouper : MonoBehaviour
{
    internal GameObject[] templates;
    internal int[] counts;
    internal Vector2 min, max;
    readonly List<GameObject> made = new();
    readonly Stopwatch slice = new();

    // True once the current frame's time slice is used up.
    bool ShouldWaitForFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => slice.ElapsedMilliseconds > 8;
    }

    // Removes the copies of an earlier run, then drops each try onto the highest terrain piece (a direct child
    // of the level root) that stands above the sea; the same Random state gives the same places.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunImmediatelySimple()
    {
        foreach (var old in made) if (old != null) Destroy(old);
        made.Clear();
        slice.Restart();
        var levelRoot = transform.parent;
        for (int k = 0; k < templates.Length; k++)
            for (int i = 0; i < counts[k]; i++)
            {
                var p = new Vector3(Random.Range(min.x, max.x), 1000f, Random.Range(min.y, max.y));
                var turn = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                RaycastHit? top = null;
                foreach (var hit in Physics.RaycastAll(p, Vector3.down, 2000f, LayerMask.GetMask("Map", "Terrain"),
                             QueryTriggerInteraction.Ignore))
                    if (hit.transform.parent == levelRoot && (top == null || hit.point.y > top.Value.point.y)) top = hit;
                if (top == null || top.Value.point.y < 1.5f || top.Value.normal.y < 0.7f) continue;
                var copy = Instantiate(templates[k], top.Value.point, turn, transform);
                copy.SetActive(true);
                made.Add(copy);
                // An immediate run never waits: it only starts the next slice.
                if (ShouldWaitForFrame) slice.Restart();
            }
    }
}
