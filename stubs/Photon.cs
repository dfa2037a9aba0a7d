// Stand-in for Photon PUN (Photon.Pun), the game's networking, which can't be had here: the room state
// that the host sets and room objects made from the prefabs that the game registered by resource path.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsConnected { get; set; }
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        // The game's prefabs by resource path (Photon loads them from Resources).
        public static readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!ResourceCache.TryGetValue(prefabName, out GameObject prefab)) return null;
            GameObject copy = Object.Instantiate(prefab, position, rotation);
            copy.AddComponent<PhotonView>().InstantiationData = data;
            return copy;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public object[] InstantiationData { get; set; }
    }
}
