// Stand-in for Mirror's Transport, PortTransport and kcp2k.KcpTransport: the transport holds the port a server
// listens on and a client connects to (the loopback wire at that port is Wire.cs), and gives discovery the server's Uri.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract partial class Transport : MonoBehaviour
    {
        public static Transport active;
        public virtual Uri ServerUri() => new UriBuilder { Scheme = "memory", Host = "localhost", Port = (this as PortTransport)?.Port ?? 0 }.Uri;
    }

    public interface PortTransport
    {
        ushort Port { get; set; }
    }
}

namespace kcp2k
{
    public partial class KcpTransport : Mirror.Transport, Mirror.PortTransport
    {
        public const string Scheme = "kcp";
        public ushort port = 7777;
        public ushort Port { get => port; set => port = value; }
        public override Uri ServerUri() => new UriBuilder { Scheme = Scheme, Host = "localhost", Port = port }.Uri;
    }
}
