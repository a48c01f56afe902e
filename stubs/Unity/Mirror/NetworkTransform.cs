// Stand-in for Mirror's NetworkTransform with client authority (sync direction client to server), as on the runner
// prefab: after LateUpdate of a frame in which it moved, the owner's copy sends its pose to the server (TransformMessage);
// the server places its copy there and sends each pose its copy takes to the other ready clients, whose copies are
// placed at the last pose received (no interpolation).
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public class NetworkTransform : NetworkBehaviour
    {
        Vector3 _sentPosition;
        Quaternion _sentRotation;
        bool _sent;

        void LateUpdate()
        {
            if (netId == 0 || !(isServer || (isClient && isOwned))) return;
            var t = transform;
            if (_sent && t.position == _sentPosition && t.rotation == _sentRotation) return;
            _sent = true;
            _sentPosition = t.position;
            _sentRotation = t.rotation;
            var msg = new TransformMessage { netId = netId, componentIndex = (byte)ComponentIndex, position = t.position, rotation = t.rotation };
            if (!isServer) { if (NetworkClient.ready) NetworkClient.Send(msg); return; }
            foreach (var conn in netIdentity.observers)
                if (conn.isReady && !(conn is LocalConnectionToClient) && conn != connectionToClient) conn.Send(msg);
        }

        static NetworkTransform Of(NetworkIdentity identity, byte index) =>
            identity != null && index < identity.NetworkBehaviours.Length ? identity.NetworkBehaviours[index] as NetworkTransform : null;

        internal static void OnServerMessage(NetworkConnectionToClient conn, TransformMessage msg)
        {
            NetworkServer.spawned.TryGetValue(msg.netId, out var identity);
            var nt = Of(identity, msg.componentIndex);
            if (nt == null || nt.connectionToClient != conn) return;
            nt.transform.SetPositionAndRotation(msg.position, msg.rotation);
        }

        internal static void OnClientMessage(TransformMessage msg)
        {
            NetworkClient.spawned.TryGetValue(msg.netId, out var identity);
            var nt = Of(identity, msg.componentIndex);
            if (nt == null || nt.isOwned) return;
            nt.transform.SetPositionAndRotation(msg.position, msg.rotation);
        }
    }
}
