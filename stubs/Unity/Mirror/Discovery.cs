// Stand-in for Mirror.Discovery (NetworkDiscovery, NetworkDiscoveryHUD, ServerRequest/ServerResponse): LAN discovery
// within this process. AdvertiseServer registers the discovery as a host; StartDiscovery asks every advertising host
// on the next network update and then every ActiveDiscoveryInterval seconds, raising the static
// NetworkDiscoveryHUD.OnDiscoverServerAction with a Uri such as kcp://127.0.0.1:7777.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using UnityEngine;

namespace Mirror.Discovery
{
    public struct ServerRequest : NetworkMessage { }

    public struct ServerResponse : NetworkMessage
    {
        public IPEndPoint EndPoint { get; set; }
        public Uri uri;
        public long serverId;
    }

    [DisallowMultipleComponent]
    public partial class NetworkDiscovery : MonoBehaviour
    {
        static readonly List<NetworkDiscovery> s_advertisers = new List<NetworkDiscovery>();
        static readonly List<NetworkDiscovery> s_searchers = new List<NetworkDiscovery>();
        static readonly System.Random s_random = new System.Random();

        public long secretHandshake;
        public int serverBroadcastListenPort = 47777;
        public bool enableActiveDiscovery = true;
        public float ActiveDiscoveryInterval = 3f;
        public Transport transport;

        long _serverId;
        double _nextRequest;
        public long ServerId => _serverId != 0 ? _serverId : (_serverId = NextId());

        static long NextId()
        {
            var bytes = new byte[8];
            lock (s_random) s_random.NextBytes(bytes);
            long id = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
            return id == 0 ? 1 : id;
        }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            _serverId = 0;
        }

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            s_advertisers.Remove(this);
            s_searchers.Remove(this);
        }

        public void AdvertiseServer()
        {
            NetworkLoop.Ensure();
            if (transport == null) transport = Transport.active;
            if (transport == null) { Debug.LogError("NetworkDiscovery: no transport to advertise."); return; }
            if (!s_advertisers.Contains(this)) s_advertisers.Add(this);
        }

        public void StartDiscovery()
        {
            NetworkLoop.Ensure();
            if (!s_searchers.Contains(this)) s_searchers.Add(this);
            _nextRequest = 0;
        }

        public void StopDiscovery()
        {
            s_advertisers.Remove(this);
            s_searchers.Remove(this);
        }

        /// <summary>The answer this host gives a discovery request.</summary>
        protected virtual ServerResponse ProcessRequest(ServerRequest request, IPEndPoint endpoint)
        {
            var t = transport != null ? transport : Transport.active;
            return new ServerResponse { serverId = ServerId, uri = t != null ? t.ServerUri() : null };
        }

        /// <summary>A host answered: its uri is rewritten to the address the answer came from.</summary>
        protected virtual void ProcessResponse(ServerResponse response, IPEndPoint endpoint)
        {
            response.EndPoint = endpoint;
            if (response.uri != null)
                response.uri = new UriBuilder(response.uri) { Host = endpoint.Address.ToString() }.Uri;
            // Unlike Mirror's NetworkDiscovery, which passes the response to its OnServerFound
            // event on the component, this stub raises only the static NetworkDiscoveryHUD event.
            NetworkDiscoveryHUD.RaiseDiscovered(response);
        }

        internal static void Tick()
        {
            if (s_searchers.Count == 0) return;
            double now = Time.unscaledTimeAsDouble;
            foreach (var searcher in s_searchers.ToList())
            {
                if (searcher == null) { s_searchers.Remove(searcher); continue; }
                if (now < searcher._nextRequest) continue;
                searcher._nextRequest = searcher.enableActiveDiscovery ? now + Math.Max(0.1f, searcher.ActiveDiscoveryInterval) : double.MaxValue;
                foreach (var host in s_advertisers.ToList())
                {
                    if (host == null || host.secretHandshake != searcher.secretHandshake) continue;
                    // Unlike Mirror, which sends UDP broadcasts on the network, this stub finds
                    // hosts only among advertising discoveries of this process that have the same
                    // secretHandshake. Both endpoints it reports are loopback at the configured
                    // ports.
                    var response = host.ProcessRequest(new ServerRequest(), new IPEndPoint(IPAddress.Loopback, searcher.serverBroadcastListenPort));
                    if (response.uri == null) continue;
                    searcher.ProcessResponse(response, new IPEndPoint(IPAddress.Loopback, host.serverBroadcastListenPort));
                }
            }
        }

        internal static void ResetStatics()
        {
            s_advertisers.Clear();
            s_searchers.Clear();
            NetworkDiscoveryHUD.ResetStatics();
        }
    }

    /// <summary>Keeps the servers found; every server any discovery of this process finds is also raised on the static event.</summary>
    [DisallowMultipleComponent]
    public partial class NetworkDiscoveryHUD : MonoBehaviour
    {
        public static event Action<ServerResponse> OnDiscoverServerAction;
        internal static void RaiseDiscovered(ServerResponse info) => OnDiscoverServerAction?.Invoke(info);
        internal static void ResetStatics() => OnDiscoverServerAction = null;
    }
}
