// Stand-in for the game's ropes: a rope hangs from an anchor and grows one segment a frame.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Rope : MonoBehaviourPun
{
    public float Segments;
    public int SegmentCount;
    public float spacing = 1f;
    public GameObject ropeSegmentPrefab;

    // The rope is parented to the anchor point, so it goes wherever its anchor goes.
    public void AttachToAnchor_Rpc(PhotonView anchor, float segments)
    {
        transform.SetParent(anchor.GetComponent<RopeAnchor>().anchorPoint, false);
        transform.localPosition = Vector3.zero;
        Segments = segments;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (SegmentCount >= Segments) return;
        var segment = Object.Instantiate(ropeSegmentPrefab, transform.position + Vector3.down * (spacing * SegmentCount),
            transform.rotation, transform);
        segment.SetActive(true);
        SegmentCount++;
    }
}

public class RopeSpool : MonoBehaviour
{
    public bool isAntiRope;
    public GameObject ropePrefab;
}

public class RopeAnchor : MonoBehaviour
{
    public Transform anchorPoint;
    public GameObject normalPart, ghostPart;
}
