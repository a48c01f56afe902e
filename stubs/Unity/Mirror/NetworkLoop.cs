// Stand-in for Mirror's hooks into the player loop: after EarlyUpdate the pending client connect is resolved,
// the wire's messages are handled, discovery runs and host messages are delivered; after LateUpdate host messages
// are delivered again and [SyncVar] fields are polled. EngineLoop.ResetHooks clears all of Mirror's static state.
using UnityEngine;

namespace Mirror
{
    internal static class NetworkLoop
    {
        static bool s_installed;

        internal static void Ensure()
        {
            if (s_installed) return;
            s_installed = true;
            Weaver.Install();
            EngineLoop.EarlyUpdate += EarlyUpdate;
            EngineLoop.PostLateUpdate += LateUpdate;
            EngineLoop.ResetHooks += Reset;
        }

        static void EarlyUpdate()
        {
            NetworkClient.ResolvePendingConnect();
            Wire.Pump();
            Discovery.NetworkDiscovery.Tick();
            NetworkClient.Flush();
        }

        static void LateUpdate()
        {
            NetworkClient.Flush();
            NetworkBehaviour.PollAll();
            NetworkClient.Flush();
        }

        static void Reset()
        {
            NetworkClient.ResetStatics();
            NetworkServer.ResetStatics();
            NetworkManager.ResetStatics();
            Discovery.NetworkDiscovery.ResetStatics();
            Transport.active = null;
        }
    }
}
