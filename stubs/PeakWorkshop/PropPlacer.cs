// Stand-in for the workshop's prop builder: each prop is a cube under "PeakMapForge"; also its keep-alive.
using System.Runtime.CompilerServices;
using PeakMapForge.Format;
using PeakMapForge.Npc;
using UnityEngine;

namespace PeakMapForge.Build;

public static class PropPlacer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Place(PropSpec spec)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "model:" + spec.Model + "(Clone)";
        GameObject root = GameObject.Find("PeakMapForge");
        if (root != null) go.transform.SetParent(root.transform, false);
        go.layer = LayerMask.NameToLayer("Map");
        go.transform.position = V(spec.Pos);
        go.transform.rotation = Quaternion.Euler(V(spec.Rot));
        go.transform.localScale = V(spec.Scale);
        if (!string.IsNullOrEmpty(spec.Color) && ColorUtility.TryParseHtmlString(spec.Color, out Color color))
        {
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            var material = new Material(renderer.sharedMaterial) { color = color };
            material.SetColor("_BaseColor", color);
            renderer.sharedMaterial = material;
        }
        if (spec.Interact != null)
        {
            PropInteraction use = go.AddComponent<PropInteraction>();
            use.Name = spec.Interact.Name;
            use.Action = spec.Interact.Action;
            use.Arg = spec.Interact.Arg;
        }
        return go;
    }

    static Vector3 V(float[] v) => new Vector3(v[0], v[1], v[2]);
}

public class PropInteraction : MonoBehaviour, IInteractible
{
    public string Name, Action, Arg;

    public string GetName() => Name;
    public string GetInteractionText() => Name;
    public bool IsInteractible(Character c) => true;
    public void Interact(Character c) => NpcManager.Instance?.HostAction(Action, Arg);
}

// There is no server here: Pump only counts the keep-alives it would send.
public static class NetKeepAlive
{
    public static int Pumped;

    public static void Pump(bool force) => Pumped++;
}
