// Stand-in for the workshop's network view helper: view IDs for objects placed after the build.
using Photon.Pun;
using UnityEngine;

namespace PeakMapForge.Net;

public static class NetViews
{
    // Returns how many views got an ID.
    public static int AssignLive(GameObject go)
    {
        int assigned = 0;
        foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            if (view.ViewID == 0) { PhotonNetwork.AllocateViewID(view); assigned++; }
        return assigned;
    }
}
