// Stand-in for Mirror's weaver, done at run time. When the Harmony library (Lib.Harmony, assembly 0Harmony) is
// loadable, each [Command]/[ClientRpc]/[TargetRpc]/[Server]/[Client] method of the game's NetworkBehaviours gets a
// prefix that routes the call as Mirror's woven code does: a Command runs on the server with the host's connection
// as sender, or from a client of another process goes over the wire as a CommandMessage; a ClientRpc runs on the
// host's client unless includeOwner=false excludes it, and reaches ready remote connections as RpcMessage; a
// TargetRpc runs on the host's client only when aimed at it, else reaches that remote connection. Without Harmony these calls stay plain method calls on the one shared object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    internal static class Weaver
    {
        static bool s_tried;
        static object s_harmony;
        static MethodInfo s_patch;
        static ConstructorInfo s_harmonyMethod;
        static readonly HashSet<Assembly> s_done = new HashSet<Assembly>();
        // Set just before the stand-in itself invokes a woven method (a remote Command): the prefix lets it through.
        [ThreadStatic] static bool s_direct;

        internal static void Install()
        {
            if (s_tried) return;
            s_tried = true;
            var harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false);
            var methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false);
            if (harmonyType == null || methodType == null) return;
            try
            {
                s_harmony = Activator.CreateInstance(harmonyType, "mirror.standin.weaver");
                s_patch = harmonyType.GetMethods().First(m => m.Name == "Patch" && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
                s_harmonyMethod = methodType.GetConstructor(new[] { typeof(MethodInfo) });
            }
            catch (Exception e) { Debug.LogWarning("Mirror weaver unavailable: " + e.Message); s_harmony = null; return; }
            AppDomain.CurrentDomain.AssemblyLoad += (_, a) => WeaveAssembly(a.LoadedAssembly);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) WeaveAssembly(asm);
        }

        internal static bool Active => s_harmony != null;

        static void WeaveAssembly(Assembly asm)
        {
            if (s_harmony == null || asm.IsDynamic || asm == typeof(Weaver).Assembly || !s_done.Add(asm)) return;
            if (!asm.GetReferencedAssemblies().Any(r => r.Name == typeof(Weaver).Assembly.GetName().Name)) return;
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    string prefix =
                        m.IsDefined(typeof(CommandAttribute)) ? nameof(CommandPrefix) :
                        m.IsDefined(typeof(ClientRpcAttribute)) ? nameof(ClientRpcPrefix) :
                        m.IsDefined(typeof(TargetRpcAttribute)) ? nameof(TargetRpcPrefix) :
                        m.IsDefined(typeof(ServerAttribute)) ? nameof(ServerPrefix) :
                        m.IsDefined(typeof(ServerCallbackAttribute)) ? nameof(ServerCallbackPrefix) :
                        m.IsDefined(typeof(ClientAttribute)) ? nameof(ClientPrefix) :
                        m.IsDefined(typeof(ClientCallbackAttribute)) ? nameof(ClientCallbackPrefix) : null;
                    if (prefix == null) continue;
                    // Mirror's weaver rejects, at build time, a Command, ClientRpc or TargetRpc
                    // that is static or declared outside a NetworkBehaviour. Here such methods are
                    // only skipped, so they stay unpatched and run as plain calls.
                    if (m.IsStatic && (prefix == nameof(CommandPrefix) || prefix == nameof(ClientRpcPrefix) || prefix == nameof(TargetRpcPrefix))) continue;
                    if (!m.IsStatic && !typeof(NetworkBehaviour).IsAssignableFrom(type) && (prefix == nameof(CommandPrefix) || prefix == nameof(ClientRpcPrefix) || prefix == nameof(TargetRpcPrefix))) continue;
                    try
                    {
                        var hm = s_harmonyMethod.Invoke(new object[] { typeof(Weaver).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static) });
                        var ps = s_patch.GetParameters();
                        var call = new object[ps.Length];
                        call[0] = m;
                        call[1] = hm;
                        s_patch.Invoke(s_harmony, call);
                    }
                    catch (Exception e) { Debug.LogWarning($"Mirror weaver: could not weave {type.Name}.{m.Name}: {(e.InnerException ?? e).Message}"); }
                }
            }
        }

        /// <summary>Invokes a woven method as the stand-in's own dispatch (no routing).</summary>
        internal static object InvokeDirect(MethodInfo method, object target, object[] args)
        {
            s_direct = Active;
            try { return method.Invoke(target, args); }
            finally { s_direct = false; }
        }

        static bool TakeDirect()
        {
            if (!s_direct) return false;
            s_direct = false;
            return true;
        }

        static RpcMessage Rpc(NetworkBehaviour nb, MethodBase m, IEnumerable<object> args) => new RpcMessage
        {
            netId = nb.netId,
            componentIndex = (byte)nb.ComponentIndex,
            functionName = m.Name,
            args = args.ToArray(),
        };

        // ---- prefixes (Harmony binds them by parameter name) ---------------------------------------------------
        static bool CommandPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (TakeDirect()) return true;
            var nb = (NetworkBehaviour)__instance;
            var attr = __originalMethod.GetCustomAttribute<CommandAttribute>();
            string name = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
            if (!NetworkClient.active) { Debug.LogError($"Command {name} called on {nb.name} without an active client."); return false; }
            if (!NetworkClient.ready) { Debug.LogError($"Command {name} called on {nb.name} while NetworkClient is not ready.\nThis may be ignored if client intentionally set NotReady."); return false; }
            if (attr.requiresAuthority && !(nb.isLocalPlayer || nb.isOwned)) { Debug.LogWarning($"Command {name} called on {nb.name} without authority."); return false; }
            var ps = __originalMethod.GetParameters();
            if (!nb.isServer && (NetworkClient.connection as NetworkConnectionToServer)?.link != null)
            {
                bool hasSender = ps.Length > 0 && typeof(NetworkConnection).IsAssignableFrom(ps[ps.Length - 1].ParameterType);
                NetworkClient.Send(new CommandMessage
                {
                    netId = nb.netId,
                    componentIndex = (byte)nb.ComponentIndex,
                    functionName = __originalMethod.Name,
                    args = hasSender ? __args.Take(ps.Length - 1).ToArray() : __args.ToArray(),
                });
                return false;
            }
            var sender = NetworkServer.localConnection;
            if (sender == null || !nb.isServer) { Debug.LogWarning($"Spawned object not found when handling Command message {name} netId={nb.netId}"); return false; }
            if (attr.requiresAuthority && nb.connectionToClient != sender) { Debug.LogWarning($"Command for object without authority [netId={nb.netId}]"); return false; }
            if (ps.Length > 0 && typeof(NetworkConnection).IsAssignableFrom(ps[ps.Length - 1].ParameterType))
                __args[ps.Length - 1] = sender;
            return true;
        }

        static bool ClientRpcPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (TakeDirect()) return true;
            var nb = (NetworkBehaviour)__instance;
            var attr = __originalMethod.GetCustomAttribute<ClientRpcAttribute>();
            string name = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
            if (!NetworkServer.active) { Debug.LogError($"RPC Function {name} called without an active server."); return false; }
            if (!nb.isServer) { Debug.LogWarning($"ClientRpc {name} called on un-spawned object: {nb.name}"); return false; }
            var identity = nb.netIdentity;
            var owner = identity.connectionToClient;
            var msg = Rpc(nb, __originalMethod, __args);
            foreach (var conn in identity.observers.ToList())
                if (!(conn is LocalConnectionToClient) && conn.isReady && (attr.includeOwner || conn != owner)) conn.Send(msg);
            var local = NetworkServer.localConnection;
            return local != null && nb.isClient && identity.observers.Contains(local) && (attr.includeOwner || owner != local);
        }

        static bool TargetRpcPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (TakeDirect()) return true;
            var nb = (NetworkBehaviour)__instance;
            string name = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
            if (!NetworkServer.active) { Debug.LogError($"TargetRPC {name} was called on {nb.name} when server not active."); return false; }
            if (!nb.isServer) { Debug.LogWarning($"TargetRpc {name} called on {nb.name} but that object has not been spawned or has been unspawned."); return false; }
            var ps = __originalMethod.GetParameters();
            bool hasTarget = ps.Length > 0 && typeof(NetworkConnection).IsAssignableFrom(ps[0].ParameterType);
            var conn = (hasTarget ? __args[0] as NetworkConnection : null) ?? nb.connectionToClient;
            if (conn == null)
            {
                Debug.LogError($"TargetRPC {name} can't be sent because it was given a null connection. Make sure {nb.name} is owned by a connection, or if you pass a connection manually then make sure it's not null.");
                return false;
            }
            if (conn is LocalConnectionToClient) return nb.isClient;
            if (conn is NetworkConnectionToClient remote) remote.Send(Rpc(nb, __originalMethod, hasTarget ? __args.Skip(1) : __args));
            else Debug.LogError($"TargetRPC {name} called on {nb.name} requires a NetworkConnectionToClient but was given {conn.GetType().Name}");
            return false;
        }

        static bool ServerPrefix(MethodBase __originalMethod)
        {
            if (NetworkServer.active) return true;
            Debug.LogWarning($"[Server] function '{__originalMethod.DeclaringType.FullName}.{__originalMethod.Name}' called when server was not active");
            return false;
        }
        static bool ServerCallbackPrefix() => NetworkServer.active;
        static bool ClientPrefix(MethodBase __originalMethod)
        {
            if (NetworkClient.active) return true;
            Debug.LogWarning($"[Client] function '{__originalMethod.DeclaringType.FullName}.{__originalMethod.Name}' called when client was not active");
            return false;
        }
        static bool ClientCallbackPrefix() => NetworkClient.active;
    }
}
