/*
 * Authenticates Mirror connections by checking the client's match ticket against a Nakama RPC
 * before the server accepts the connection. The client stores its ticket and user id through
 * SetClientCredentials and sends them in an AuthRequestMessage once it connects. The server posts
 * the ticket and its server id to rpc_gs_validate_ticket, then parses the reply in
 * HandleValidation. On success it records an AuthedPlayer in the static Authed map, sends code
 * 100, accepts the connection and raises OnPlayerAuthenticated. Every failure path instead sends
 * code 200 with a reason and rejects.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Mirror authenticator that authenticates a game-server client connection with
/// the Nakama match ticket the player joined through matchmaking.
///
/// Wire it as the Network Manager's Authenticator:
///   server - receives ticket, calls rpc_gs_validate_ticket, accepts/rejects.
///   client - sends its ticket as soon as it connects.
/// </summary>
public class MirrorTicketAuthenticator : NetworkAuthenticator
{
    #region Messages

    /// <summary>
    /// UserId may be left empty, in which case the server skips the identity comparison and trusts
    /// only the ticket.
    /// </summary>
    public struct AuthRequestMessage : NetworkMessage
    {
        public string Ticket;
        public string UserId;
    }

    public struct AuthResponseMessage : NetworkMessage
    {
        /// <summary>
        /// Code 100 means accepted and 200 means rejected; the client treats any code other than
        /// 100 as a rejection.
        /// </summary>
        public byte Code;
        public string Message;
    }

    #endregion

    #region Server

    /// <summary>
    /// Users accepted by this process, keyed by connection id.
    /// </summary>
    public static readonly Dictionary<int, AuthedPlayer> Authed = new Dictionary<int, AuthedPlayer>();

    /// <summary>
    /// Each field is copied directly from the validation response, so its values are only as
    /// complete as the RPC reply.
    /// </summary>
    public class AuthedPlayer
    {
        public string UserId;
        public string Username;

        /// <summary>The Nakama match this player joined.</summary>
        public string MatchId;

        public string Mode;

        /// <summary>Which side of the match this player is on.</summary>
        public int Team;

        /// <summary>Position on that side, 0-based.</summary>
        public int Slot;

        public string Scene;
    }

    /// <summary>Raised once a client's ticket is accepted.</summary>
    public static event Action<NetworkConnectionToClient, AuthedPlayer> OnPlayerAuthenticated;

    public override void OnStartServer()
    {
        // The false argument lets the handler run before the connection is authenticated, which it
        // must because this message is what authenticates it.
        NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequestMessage, false);
    }

    public override void OnStopServer()
    {
        NetworkServer.UnregisterHandler<AuthRequestMessage>();
        // Authed is static and outlives the component, so it is cleared when the server stops to
        // start the next run empty.
        Authed.Clear();
    }

    public override void OnServerAuthenticate(NetworkConnectionToClient conn)
    {
        // Responses are sent after the Nakama RPC comes back, via HandleValidation.
    }

    private void OnAuthRequestMessage(NetworkConnectionToClient conn, AuthRequestMessage msg)
    {
        if (string.IsNullOrEmpty(msg.Ticket))
        {
            Reject(conn, "missing ticket");
            return;
        }

        if (!NakamaServerApi.Instance.IsConfigured)
        {
            Debug.LogError("TicketAuth: NakamaServerApi is not configured; rejecting all connections.");
            Reject(conn, "server misconfigured");
            return;
        }

        string serverId = GameServerBootstrap.ServerId;
        // Quotes and backslashes are stripped first, so a ticket of ab"c produces
        // {"ticket":"abc","server_id":"..."}.
        string payload = "{\"ticket\":\"" + Sanitize(msg.Ticket) + "\"" +
                         ",\"server_id\":\"" + Sanitize(serverId) + "\"}";

        // The RPC completes asynchronously, so the connection may close before HandleValidation
        // runs.
        StartCoroutine(NakamaServerApi.Instance.Rpc(
            "rpc_gs_validate_ticket",
            payload,
            (success, response) => HandleValidation(conn, msg, success, response)));
    }

    private void HandleValidation(NetworkConnectionToClient conn, AuthRequestMessage msg, bool success, string response)
    {
        // A connection that is not ready and no longer in NetworkServer.connections has dropped
        // while the RPC was pending, so it is ignored without any response.
        if (conn == null || (!conn.isReady && !NetworkServer.connections.ContainsKey(conn.connectionId)))
        {
            Debug.Log("TicketAuth: connection went away during validation.");
            return;
        }

        if (!success)
        {
            Debug.LogWarning("TicketAuth: validation call failed - " + response);
            Reject(conn, "could not verify ticket");
            return;
        }

        TicketValidation result = null;
        try
        {
            result = JsonUtility.FromJson<TicketValidation>(response);
        }
        catch (Exception e)
        {
            Debug.LogWarning("TicketAuth: bad validation response - " + e.Message);
        }

        // A parse exception leaves result null, so malformed replies fall into the same rejection
        // as a refused ticket.
        if (result == null || !result.ok || string.IsNullOrEmpty(result.user_id))
        {
            Debug.LogWarning("TicketAuth: ticket rejected by Nakama.");
            Reject(conn, "invalid ticket");
            return;
        }

        // Guard against a client claiming an identity the ticket does not belong to.
        if (!string.IsNullOrEmpty(msg.UserId) && msg.UserId != result.user_id)
        {
            Debug.LogWarning($"TicketAuth: claimed user {msg.UserId} but ticket belongs to {result.user_id}.");
            Reject(conn, "identity mismatch");
            return;
        }

        AuthedPlayer player = new AuthedPlayer
        {
            UserId = result.user_id,
            Username = result.username,
            MatchId = result.match_id,
            Mode = result.mode,
            Team = result.team,
            Slot = result.slot,
            Scene = result.scene,
        };

        // The indexer overwrites any earlier entry stored under the same connection id.
        Authed[conn.connectionId] = player;

        // The accept code is sent before ServerAccept so that the client receives it while its
        // authentication handler is still registered.
        conn.Send(new AuthResponseMessage { Code = 100, Message = "ok" });
        ServerAccept(conn);

        Debug.Log($"TicketAuth: accepted {player.Username} ({player.UserId}) as team {player.Team} slot {player.Slot}");
        OnPlayerAuthenticated?.Invoke(conn, player);
    }

    private void Reject(NetworkConnectionToClient conn, string reason)
    {
        conn.Send(new AuthResponseMessage { Code = 200, Message = reason });
        // The connection is marked unauthenticated explicitly before ServerReject disconnects it.
        conn.isAuthenticated = false;
        ServerReject(conn);
    }

    #endregion

    #region Client

    /// <summary>Set through SetClientCredentials before StartClient is called.</summary>
    private string _ticket;
    private string _userId;

    public string ClientUserId => _userId;

    /// <summary>
    /// Must be called before StartClient, because OnClientAuthenticate reads these fields as soon
    /// as the connection opens.
    /// </summary>
    public void SetClientCredentials(string ticket, string userId)
    {
        _ticket = ticket;
        _userId = userId;
    }

    public override void OnStartClient()
    {
        NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponseMessage, false);
    }

    public override void OnStopClient()
    {
        NetworkClient.UnregisterHandler<AuthResponseMessage>();
    }

    public override void OnClientAuthenticate()
    {
        if (string.IsNullOrEmpty(_ticket))
        {
            Debug.LogError("TicketAuth: no ticket set; call SetClientCredentials before StartClient.");
            ClientReject();
            return;
        }

        // Sent with Mirror's default channel; the server answers later, once its RPC returns.
        NetworkClient.Send(new AuthRequestMessage { Ticket = _ticket, UserId = _userId });
    }

    private void OnAuthResponseMessage(AuthResponseMessage msg)
    {
        if (msg.Code == 100)
        {
            ClientAccept();
        }
        else
        {
            Debug.LogError("TicketAuth: server rejected us - " + msg.Message);
            ClientReject();
        }
    }

    #endregion

    // Minimal guard: strips characters that would break the hand-built JSON above.
    private static string Sanitize(string value)
    {
        // Null or empty values become an empty string, so the payload always stays valid JSON.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // Characters are only removed, never escaped, so a\b"c becomes abc.
        return value.Replace("\\", string.Empty).Replace("\"", string.Empty);
    }
}
