// Stand-in for the workshop's network view helper: view IDs for objects placed after the build.
using Photon.Pun;
using UnityEngine;

namespace PeakMapForge.Net;

public static class NetViews
{
    public static void AssignLive(GameObject go)
    {
        foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            if (view.ViewID == 0) PhotonNetwork.AllocateViewID(view);
    }
}
