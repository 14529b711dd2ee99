// Stand-in for Photon PUN: one process, so every room is this client's and every RPC target is local.
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new();
        internal Room(string name) { Name = name; }
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public static class PhotonNetwork
    {
        static int lastViewId;
        static PhotonNetwork() { EngineLoop.Resetting += () => { LeaveRoom(); lastViewId = 0; }; }

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; private set; }
        /// <summary>
        /// Local engine time here, not PUN's shared server time.
        /// </summary>
        public static double Time => UnityEngine.Time.unscaledTime;

        /// <summary>
        /// The room exists at once here; in PUN these calls only send a request, and the room is
        /// entered later through callbacks.
        /// </summary>
        public static bool CreateRoom(string roomName) { CurrentRoom = new Room(roomName); IsMasterClient = true; return true; }
        public static bool JoinRoom(string roomName) { CurrentRoom = new Room(roomName); IsMasterClient = false; return true; }
        public static bool LeaveRoom() { bool was = InRoom; CurrentRoom = null; IsMasterClient = false; return was; }

        public static void AllocateViewID(PhotonView view) => view.ViewID = ++lastViewId;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = null;
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.name == prefabName && !go.activeInHierarchy && (prefab == null || prefab.transform.parent != null && go.transform.parent == null))
                    prefab = go;
            if (prefab == null) { Debug.LogError("PhotonNetwork.Instantiate: no prefab named " + prefabName); return null; }
            var copy = Object.Instantiate(prefab, position, rotation);
            var view = copy.GetComponent<PhotonView>();
            if (view != null) { AllocateViewID(view); view.InstantiationData = data; }
            copy.SetActive(true);
            return copy;
        }

        public static void Destroy(GameObject target) => Object.Destroy(target);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public object[] InstantiationData;

        /// <summary>
        /// The target is ignored and the method runs at once, only on this object and with no
        /// [PunRPC] check, unlike PUN, which sends it to the targeted clients.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
                for (var t = behaviour.GetType(); t != null; t = t.BaseType)
                    if (t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is MethodInfo m)
                    {
                        m.Invoke(behaviour, parameters);
                        break;
                    }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;
        public PhotonView photonView => view != null ? view : view = GetComponent<PhotonView>();
    }
}
