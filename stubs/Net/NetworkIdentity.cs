// Stand-in for UnityEngine.Networking's NetworkIdentity, NetworkBehaviour and NetworkServer (UNet can't be had here).
// This process is the host: ids are handed out on Spawn or on first use, and a registry maps them back to objects.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint next = 1;
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> live = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        // Not copied by Instantiate: a clone gets its own id.
        [System.NonSerialized] NetworkInstanceId id;
        [System.NonSerialized] GameObject idFor;

        public NetworkInstanceId netId
        {
            get
            {
                if (id.IsEmpty() || !ReferenceEquals(idFor, gameObject))
                {
                    id = new NetworkInstanceId(next++);
                    idFor = gameObject;
                    live[id] = this;
                }
                return id;
            }
        }

        // The live object with this id, or null.
        public static GameObject Find(NetworkInstanceId netId)
        {
            if (!live.TryGetValue(netId, out var ni)) return null;
            if (ni) return ni.gameObject;
            live.Remove(netId);
            return null;
        }

        internal static NetworkIdentity Of(GameObject go)
        {
            var ni = go.GetComponent<NetworkIdentity>();
            return ni ? ni : go.AddComponent<NetworkIdentity>();
        }

        void OnDestroy()
        {
            if (ReferenceEquals(idFor, gameObject) && live.TryGetValue(id, out var ni) && ReferenceEquals(ni, this)) live.Remove(id);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => NetworkIdentity.Of(gameObject).netId;
        public bool isServer => NetworkServer.active;
        public bool isClient => true;
        public bool hasAuthority => true;
    }

    public static class NetworkServer
    {
        public static bool active = true;

        public static void Spawn(GameObject obj) { _ = NetworkIdentity.Of(obj).netId; }

        public static void Destroy(GameObject obj) { Object.Destroy(obj); }
    }
}
