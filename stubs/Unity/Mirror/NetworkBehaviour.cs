// Stand-in for Mirror.NetworkBehaviour. Calls of [Command]/[ClientRpc]/[TargetRpc] methods are routed by the run-time
// weaver (Weaver.cs). [SyncVar] fields are polled after LateUpdate: a changed value fires its hook (old, new) on the
// host's client and is sent to ready remote connections (SyncVarMessage), whose copies take it and fire the hook.
// Commands from remote connections (CommandMessage) are invoked here with Mirror's authority check and the sender
// filled in; Rpcs a client of another process receives (RpcMessage) are invoked on its copy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity _identity;
        internal readonly List<SyncSlot> _syncSlots = new List<SyncSlot>();

        public NetworkIdentity netIdentity => _identity != null ? _identity : (_identity = GetComponentInParent<NetworkIdentity>(true));
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
        static NetworkBehaviour() => Weaver.Install();

        public int ComponentIndex => netIdentity != null ? Array.IndexOf(netIdentity.NetworkBehaviours, this) : -1;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            _identity = null;
        }

        // ---- [SyncVar] polling ------------------------------------------------------------------------------
        internal sealed class SyncSlot { public FieldInfo field; public MethodInfo hook; public object last; }
        static readonly Dictionary<Type, (FieldInfo field, MethodInfo hook)[]> s_syncFields = new Dictionary<Type, (FieldInfo, MethodInfo)[]>();

        static (FieldInfo field, MethodInfo hook)[] SyncFieldsOf(Type type)
        {
            if (s_syncFields.TryGetValue(type, out var found)) return found;
            var list = new List<(FieldInfo, MethodInfo)>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = f.GetCustomAttribute<SyncVarAttribute>();
                    if (attr == null) continue;
                    MethodInfo hook = null;
                    if (!string.IsNullOrEmpty(attr.hook))
                    {
                        for (var h = type; h != null && hook == null; h = h.BaseType)
                            hook = h.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                    .FirstOrDefault(m => m.Name == attr.hook && m.GetParameters().Length == 2);
                        // Mirror's weaver rejects a missing hook when it builds. This stub only
                        // logs the missing hook, and the field is still synced without one.
                        if (hook == null) Debug.LogError($"{type.Name}.{f.Name}: SyncVar hook '{attr.hook}(old, new)' not found.");
                    }
                    list.Add((f, hook));
                }
            }
            return s_syncFields[type] = list.ToArray();
        }

        /// <summary>Takes the current [SyncVar] values as known (a spawn carries the state without hooks).</summary>
        internal void SnapshotSyncVars()
        {
            _syncSlots.Clear();
            foreach (var (field, hook) in SyncFieldsOf(GetType()))
                _syncSlots.Add(new SyncSlot { field = field, hook = hook, last = field.GetValue(this) });
        }

        /// <summary>The [SyncVar] values a spawn carries, in field order.</summary>
        internal object[] SyncVarValues() => SyncFieldsOf(GetType()).Select(f => f.field.GetValue(this)).ToArray();

        /// <summary>A copy takes the state its spawn carries, without hooks.</summary>
        internal void ApplySpawnState(object values)
        {
            var fields = SyncFieldsOf(GetType());
            var list = Wire.As(values, typeof(object[])) as object[] ?? Array.Empty<object>();
            for (int i = 0; i < fields.Length && i < list.Length; i++)
                fields[i].field.SetValue(this, Wire.As(list[i], fields[i].field.FieldType));
            SnapshotSyncVars();
        }

        /// <summary>A copy takes a changed [SyncVar] value and fires its hook.</summary>
        internal void ApplySyncVar(string field, object value)
        {
            if (_syncSlots.Count == 0) SnapshotSyncVars();
            var slot = _syncSlots.FirstOrDefault(x => x.field.Name == field);
            if (slot == null) { Debug.LogWarning($"{GetType().Name} has no [SyncVar] {field}."); return; }
            object old = slot.field.GetValue(this), now = Wire.As(value, slot.field.FieldType);
            slot.field.SetValue(this, now);
            slot.last = now;
            if (slot.hook == null || Equals(old, now)) return;
            try { slot.hook.Invoke(this, new[] { old, now }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }

        /// <summary>
        /// Unlike Mirror's weaver-generated setters, which act when the field is assigned, this
        /// stub compares each field with the value from the last poll. A host's hook fires only
        /// here, after LateUpdate. Several assignments in one frame fire it once, with the first
        /// old and last new value (A to B to C gives hook(A, C)). A value set back to what it was
        /// fires nothing and is not sent.
        /// </summary>
        internal void PollSyncVars()
        {
            if (_syncSlots.Count == 0 && SyncFieldsOf(GetType()).Length > 0) SnapshotSyncVars();
            foreach (var slot in _syncSlots)
            {
                object now = slot.field.GetValue(this);
                if (Equals(now, slot.last)) continue;
                object old = slot.last;
                slot.last = now;
                if (isServer)
                    NetworkServer.SendToObservers(netIdentity, new SyncVarMessage { netId = netId, componentIndex = (byte)ComponentIndex, field = slot.field.Name, value = now }, false);
                if (isClient && slot.hook != null)
                {
                    try { slot.hook.Invoke(this, new[] { old, now }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                }
            }
        }

        internal static void PollAll()
        {
            var identities = new HashSet<NetworkIdentity>(NetworkServer.spawned.Values);
            identities.UnionWith(NetworkClient.spawned.Values);
            foreach (var identity in identities.OrderBy(i => i.netId).ToList())
            {
                if (identity == null) continue;
                foreach (var b in identity.NetworkBehaviours)
                    if (b != null) b.PollSyncVars();
            }
        }

        // ---- Commands from remote connections ----------------------------------------------------------------
        internal static void InvokeCommand(NetworkBehaviour target, string functionName, object[] args, NetworkConnectionToClient sender)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == functionName && m.GetCustomAttribute<CommandAttribute>() != null);
            if (method == null)
            {
                Debug.LogWarning($"Command {functionName} not found on {target.GetType().Name} [netId={target.netId}]");
                return;
            }
            var attr = method.GetCustomAttribute<CommandAttribute>();
            if (attr.requiresAuthority && target.connectionToClient != sender)
            {
                Debug.LogWarning($"Command for object without authority [netId={target.netId}]");
                return;
            }
            var ps = method.GetParameters();
            var call = new object[ps.Length];
            int given = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                if (i == ps.Length - 1 && typeof(NetworkConnection).IsAssignableFrom(ps[i].ParameterType))
                    call[i] = sender;
                else if (given < args.Length)
                    call[i] = Wire.As(args[given++], ps[i].ParameterType);
                else if (ps[i].HasDefaultValue)
                    call[i] = ps[i].DefaultValue;
                else
                {
                    Debug.LogWarning($"Command {functionName}: missing argument '{ps[i].Name}'; dropped.");
                    return;
                }
            }
            try { Weaver.InvokeDirect(method, target, call); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (ArgumentException e) { Debug.LogWarning($"Command {functionName}: {e.Message}"); }
        }

        // ---- Rpcs a client of another process receives --------------------------------------------------------
        internal static void InvokeRpc(NetworkBehaviour target, string functionName, object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == functionName && (m.IsDefined(typeof(ClientRpcAttribute)) || m.IsDefined(typeof(TargetRpcAttribute))));
            if (method == null) { Debug.LogWarning($"Rpc {functionName} not found on {target.GetType().Name} [netId={target.netId}]"); return; }
            var ps = method.GetParameters();
            args ??= Array.Empty<object>();
            int skip = method.IsDefined(typeof(TargetRpcAttribute)) && ps.Length > 0 && typeof(NetworkConnection).IsAssignableFrom(ps[0].ParameterType) ? 1 : 0;
            var call = new object[ps.Length];
            if (skip == 1 && ps[0].ParameterType.IsInstanceOfType(NetworkClient.connection)) call[0] = NetworkClient.connection;
            for (int i = skip; i < ps.Length; i++)
                call[i] = i - skip < args.Length ? Wire.As(args[i - skip], ps[i].ParameterType) : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            try { Weaver.InvokeDirect(method, target, call); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (ArgumentException e) { Debug.LogWarning($"Rpc {functionName}: {e.Message}"); }
        }
    }
}
