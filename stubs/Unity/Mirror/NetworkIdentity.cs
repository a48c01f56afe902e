// Stand-in for Mirror.NetworkIdentity: netId, server/client/owner/local-player state of a networked object,
// and the start/stop callbacks of its NetworkBehaviours in Mirror's order (server, authority, client, local player).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed partial class NetworkIdentity : MonoBehaviour
    {
        // Objects Instantiated at run time (outside a scene load) are not scene objects: SpawnObjects leaves them.
        internal bool _runtimeClone;
        NetworkBehaviour[] _behaviours;
        internal readonly HashSet<NetworkConnectionToClient> observers = new HashSet<NetworkConnectionToClient>();
        bool _serverStarted;

        public uint netId { get; internal set; }
        public ulong sceneId { get; internal set; }
        public uint assetId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isOwned { get; internal set; }
        public bool isLocalPlayer => NetworkClient.localPlayer == (object)this;
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        internal bool isSceneObject => !_runtimeClone && !EngineLoop.IsPrefab(gameObject);

        public NetworkBehaviour[] NetworkBehaviours =>
            _behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkIdentity>(true) == this).ToArray();

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            var src = (NetworkIdentity)source;
            ResetState();
            _behaviours = null;
            // An object counts as a scene object here only when it is copied while no scene is
            // loading (s_loadingHandle is 0); Mirror instead treats an object as a scene object
            // when it has a nonzero sceneId set in the editor.
            _runtimeClone = SceneManager.s_loadingHandle == 0;
            // When the source prefab's assetId is 0, the clone gets a hash of the prefab's name,
            // so two prefabs with one name share an assetId; Mirror takes assetId from the prefab
            // asset's GUID in the editor.
            assetId = EngineLoop.IsPrefab(src.gameObject) ? (src.assetId != 0 ? src.assetId : StableHash(src.gameObject.name)) : src.assetId;
        }

        internal static uint StableHash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s ?? "") { h ^= c; h *= 16777619; }
            return h == 0 ? 1u : h;
        }

        /// <summary>The scene's name and the object's place in it (root name, then child indices and names): the same in
        /// every process that builds the scene.</summary>
        internal ulong SceneIdOf()
        {
            string path = "";
            for (var t = transform; t != null; t = t.parent)
                path = (t.parent != null ? "/" + t.GetSiblingIndex() + ":" : "") + t.name + path;
            return ((ulong)StableHash(gameObject.scene.name) << 32) | StableHash(path);
        }

        internal void ResetState()
        {
            netId = 0; sceneId = 0; isServer = false; isClient = false; isOwned = false; connectionToClient = null; _serverStarted = false;
            observers.Clear();
        }

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            Teardown();
        }

        // ---- server side ---------------------------------------------------------------------------------
        internal void ServerStart(uint id, NetworkConnectionToClient owner)
        {
            netId = id;
            isServer = true;
            // Mirror sets sceneId in the editor. Here it is computed at server start from the
            // scene name and hierarchy path, so renaming or reordering objects changes it.
            if (isSceneObject && sceneId == 0) sceneId = SceneIdOf();
            if (owner != null) { connectionToClient = owner; owner.owned.Add(this); }
            else if (connectionToClient != null) connectionToClient.owned.Add(this);
            if (connectionToClient is LocalConnectionToClient && NetworkClient.isConnected && connectionToClient.identity == this)
                NetworkClient.localPlayer = this;
        }

        internal void CallStartServer()
        {
            if (_serverStarted) return;
            _serverStarted = true;
            foreach (var b in NetworkBehaviours) Call(b, b.OnStartServer);
        }

        // ---- the host's client side -----------------------------------------------------------------------
        internal void HostClientStart(bool localPlayer, bool owner)
        {
            isClient = true;
            NetworkClient.spawned[netId] = this;
            isOwned = owner;
            if (localPlayer) { NetworkClient.localPlayer = this; if (NetworkClient.connection != null) NetworkClient.connection.identity = this; }
            foreach (var b in NetworkBehaviours) b.SnapshotSyncVars();
            if (isOwned) foreach (var b in NetworkBehaviours) Call(b, b.OnStartAuthority);
            foreach (var b in NetworkBehaviours) Call(b, b.OnStartClient);
            if (localPlayer) foreach (var b in NetworkBehaviours) Call(b, b.OnStartLocalPlayer);
        }

        internal void HostClientStop()
        {
            if (!isClient) return;
            bool wasLocal = isLocalPlayer;
            if (wasLocal) foreach (var b in NetworkBehaviours) Call(b, b.OnStopLocalPlayer);
            if (isOwned) foreach (var b in NetworkBehaviours) Call(b, b.OnStopAuthority);
            foreach (var b in NetworkBehaviours) Call(b, b.OnStopClient);
            if (wasLocal) { NetworkClient.localPlayer = null; if (NetworkClient.connection != null && NetworkClient.connection.identity == (object)this) NetworkClient.connection.identity = null; }
            if (NetworkClient.spawned.TryGetValue(netId, out var known) && known == (object)this) NetworkClient.spawned.Remove(netId);
            isClient = false;
            isOwned = false;
        }

        /// <summary>Stops the object on the host's client and on the server (idempotent).</summary>
        internal void Teardown()
        {
            if (isClient) HostClientStop();
            if (!isServer) return;
            if (_serverStarted) foreach (var b in NetworkBehaviours) Call(b, b.OnStopServer);
            _serverStarted = false;
            NetworkServer.Forget(this);
            observers.Clear();
            if (connectionToClient != null)
            {
                connectionToClient.owned.Remove(this);
                if (connectionToClient.identity == (object)this) connectionToClient.identity = null;
            }
            isServer = false;
        }

        static void Call(NetworkBehaviour b, Action callback)
        {
            if ((object)b == null) return;
            try { callback(); }
            catch (Exception e) { Debug.LogException(e, b); }
        }
    }
}
