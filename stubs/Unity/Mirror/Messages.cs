// Stand-in for Mirror's attributes, enums and built-in network messages. The attributes mark members: the run-time
// weaver (Weaver.cs) routes [Command]/[ClientRpc]/[TargetRpc] calls, NetworkBehaviour reads [SyncVar] fields and
// hooks by reflection, and the remote paths find Commands and Rpcs by name.
using System;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }
    public enum SceneOperation : byte { Normal, LoadAdditive, UnloadAdditive }

    public static class Channels
    {
        public const int Reliable = 0;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public bool includeOwner = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : PropertyAttribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientCallbackAttribute : Attribute { }

    // ---- built-in messages ----------------------------------------------------------------------------
    public struct ReadyMessage : NetworkMessage { }
    public struct NotReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }
    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }
    /// <summary>What a remote client is told when an object is spawned for it.</summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isOwner;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        /// <summary>Each NetworkBehaviour's [SyncVar] values, in field order.</summary>
        public object[] payload;
    }
    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }
    /// <summary>A changed [SyncVar] as a remote observer receives it.</summary>
    public struct SyncVarMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public string field;
        public object value;
    }
    /// <summary>A Command a client sends: the component's method by name with its arguments.</summary>
    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public string functionName;
        public object[] args;
    }
    /// <summary>A runner's pose: from its owner to the server, and from the server to the other clients.</summary>
    public struct TransformMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public Vector3 position;
        public Quaternion rotation;
    }
    /// <summary>A ClientRpc/TargetRpc as a remote client receives it.</summary>
    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public string functionName;
        public object[] args;
    }
}
