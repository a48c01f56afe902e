using Mirror;
using UnityEngine;

/// <summary>
/// Connects Mirror as a client to the host:port of a match assignment. The
/// assignment's ticket is handed to MirrorTicketAuthenticator.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
public class GameServerLauncher : MonoBehaviour
{
    private NetworkManager _manager;

    void Awake()
    {
        _manager = GetComponent<NetworkManager>();
    }

    /// <summary>
    /// Mirror connects to the host:port of the assignment, presenting the assignment's
    /// ticket through MirrorTicketAuthenticator.
    /// </summary>
    public bool Connect(MatchAssignment assignment)
    {
        if (assignment == null || !assignment.IsValid)
        {
            Debug.LogError("GameServerLauncher: invalid assignment.");
            return false;
        }
        // Mirror has to be fully stopped before StartClient is called on the same manager.
        if (NetworkClient.active || NetworkServer.active)
        {
            // Stop whatever is still running before starting a new connection.
            Debug.LogWarning("GameServerLauncher: Mirror is already active; stopping first.");
            // StopHost covers the case where server and client both run. Otherwise the client or
            // the server is stopped on its own.
            if (NetworkServer.active && NetworkClient.isConnected) _manager.StopHost();
            else if (NetworkClient.active) _manager.StopClient();
            else if (NetworkServer.active) _manager.StopServer();
        }

        // Pass the ticket to MirrorTicketAuthenticator (client mode).
        var auth = _manager.authenticator as MirrorTicketAuthenticator;
        if (auth == null)
        {
            Debug.LogError("GameServerLauncher: NetworkManager.authenticator is not a MirrorTicketAuthenticator. Assign it on the network rig.");
            return false;
        }
        // Credentials must be in place before StartClient, since the authenticator presents them
        // once the client connects.
        auth.SetClientCredentials(assignment.ticket, NakamaConnection.Instance.UserId);

        // The port is set on the KCP transport or on any other PortTransport.
        if (!ApplyTransportPort(assignment.port))
            return false;

        // Address and port are both set before StartClient reads them.
        _manager.networkAddress = assignment.host;
        Debug.Log($"GameServerLauncher: connecting to {assignment.host}:{assignment.port}");
        _manager.StartClient();
        return true;
    }

    bool ApplyTransportPort(int port)
    {
        var transport = Transport.active;

        // The first matching type wins, so a KcpTransport is always handled here rather than by
        // the PortTransport branch.
        if (transport is kcp2k.KcpTransport kcp)
        {
            // The cast does not range-check: a port above 65535 wraps, so 70000 becomes 4464.
            kcp.port = (ushort)port;
            return true;
        }

        if (transport is PortTransport portTransport)
        {
            portTransport.Port = (ushort)port;
            return true;
        }

        // Deliberately not an exception: returning false is reported at the call site.
        Debug.LogError($"GameServerLauncher: transport {transport?.GetType().Name ?? "none"} does not expose " +
                       "a port; cannot apply the server assignment.");
        return false;
    }
}
