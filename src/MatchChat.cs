/*
 * Clients call Send, which issues the CmdSend command; the server cleans the text, enforces a
 * per-connection one-second limit, and takes the sender's id, name and team from
 * MirrorTicketAuthenticator.Authed and the avatar from the sender's PlayerAvatarSync. It then
 * broadcasts to every client, or targets only same-team connections, and each receiving client
 * raises OnMessage. Separately, the server keeps _online equal to the size of the authenticated
 * set, recounting on server start and on each authentication. Clients learn the count through the
 * SyncVar hook and OnOnlineCountChanged.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// per-server chat channel for the current match.
/// each authenticated peer's role and team are recorded at the ticket handshake; sender identity is taken only from that recorded state.
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class MatchChat : NetworkBehaviour
{
    /// <summary>
    /// Sanitize applies this after trimming and whitespace replacement, then trims again, so a
    /// 250-character message becomes its first 200 characters, or fewer if that cut ends in spaces.
    /// </summary>
    public const int MaxLength = 200;
    /// <summary>
    /// Compared with unscaled time in AllowedToSend: an accepted send at 10.0 blocks one at 10.6,
    /// while one at 11.0 passes because 1.0 is not below the limit.
    /// </summary>
    const float RateLimitSeconds = 1f;

    const string UnknownSender = "Player"; //fallback for a peer with no handshake state

    public const int UnknownAvatar = -1; //sentinel for no avatar payload

    public static MatchChat Instance { get; private set; }

    /// <summary>
    /// Arguments are sender id, sender name, sender team, packed avatar, message and the teamOnly
    /// flag, in the order both receive paths pass them.
    /// </summary>
    public static event Action<string, string, int, int, string, bool> OnMessage;

    /// <summary>
    /// Reads the synced field, so on a client this is the last value the server sent; it is 0 when
    /// no instance exists.
    /// </summary>
    public static int OnlineCount => Instance != null ? Instance._online : 0;

    //server-counted, ticket-handshake authenticated connections

    [SyncVar(hook = nameof(OnOnlineChanged))]
    int _online;

    public static event Action<int> OnOnlineCountChanged;

    /// <summary>
    /// Maps connectionId to the time of that connection's last accepted message; only accepted
    /// sends write to it.
    /// </summary>
    readonly Dictionary<int, float> _lastSend = new Dictionary<int, float>();

    void Awake()
    {
        // The most recent Awake wins; OnDestroy clears the static only if it still points at this
        // component.
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public override void OnStartServer()
    {
        // Clears timestamps from any earlier server run so they cannot block new connections.
        _lastSend.Clear();
        // Counts players who authenticated before the subscription below existed.
        RecountOnline();
        MirrorTicketAuthenticator.OnPlayerAuthenticated += HandleAuthenticated;
    }

    public override void OnStopServer()
    {
        MirrorTicketAuthenticator.OnPlayerAuthenticated -= HandleAuthenticated;
        _lastSend.Clear();
        _online = 0;
    }

    public override void OnStartClient()
    {
        // Gives client listeners the current count at start rather than waiting for the next
        // change.
        OnOnlineCountChanged?.Invoke(_online);
    }

    void HandleAuthenticated(NetworkConnectionToClient conn, MirrorTicketAuthenticator.AuthedPlayer player)
    {
        RecountOnline(); //a new player joined the server
    }

    [Server]
    public void RecountOnline()
    {
        _online = MirrorTicketAuthenticator.Authed.Count;
    }

    void OnOnlineChanged(int old, int now)
    {
        OnOnlineCountChanged?.Invoke(now);
    }

    //local client send
    public static bool Send(string message, bool teamOnly)
    {
        // True only means the command was issued; the server may still drop the message.
        if (Instance == null || !NetworkClient.active) return false;
        if (string.IsNullOrWhiteSpace(message)) return false;
        Instance.CmdSend(message, teamOnly);
        return true;
    }

    [Command(requiresAuthority = false)]
    public void CmdSend(string message, bool teamOnly, NetworkConnectionToClient sender = null)
    {
        // Mirror fills sender on the server for commands that don't require authority; without it
        // there is nobody to attribute the message to.
        if (sender == null) return;

        // Sanitizing runs before the rate limit, so a blank message never uses up the one-second
        // window.
        message = Sanitize(message);
        if (message.Length == 0) return;

        if (!AllowedToSend(sender.connectionId)) return; //rate limit

        int avatar = UnknownAvatar;
        if (sender.identity != null)
        {
            PlayerAvatarSync avatarSync = sender.identity.GetComponent<PlayerAvatarSync>();
            if (avatarSync != null) avatar = avatarSync.PackedLoadout;
        }

        //sender identity from the authenticated ticket handshake, never from a client-supplied value.
        string senderId = string.Empty;
        // A peer missing from Authed ends up with an empty id, this fallback name and team 0.
        string senderName = UnknownSender;
        int senderTeam = 0;
        if (MirrorTicketAuthenticator.Authed.TryGetValue(sender.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
        {
            senderId = authed.UserId ?? string.Empty;
            senderName = string.IsNullOrWhiteSpace(authed.Username) ? UnknownSender : authed.Username;
            senderTeam = authed.Team;
        }
        else
        {
            Debug.LogWarning($"MatchChat: connection {sender.connectionId} sent a message with no " +
                             "authenticated ticket; attributing it to team 0.");
        }
        senderName = Sanitize(senderName); //handshake-owned name is still sanitized

        // Team messages go per connection through TargetReceive; otherwise one ClientRpc reaches
        // all observers with teamOnly false.
        if (teamOnly)
            SendToTeam(senderId, senderName, senderTeam, avatar, message);
        else
            RpcReceive(senderId, senderName, senderTeam, avatar, message, false);
    }

    //recipient loop: only connections whose authenticated team equals the sender's.
    [Server]
    void SendToTeam(string senderId, string senderName, int senderTeam, int avatar, string message)
    {
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            if (conn == null || !conn.isReady) continue;
            // A recipient with no handshake entry counts as team 0, so it receives team 0's
            // messages, and the sender's own connection passes this filter too.
            int recipientTeam = 0;
            if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out MirrorTicketAuthenticator.AuthedPlayer p))
                recipientTeam = p.Team;
            if (recipientTeam != senderTeam) continue; //opponent never receives the payload
            TargetReceive(conn, senderId, senderName, senderTeam, avatar, message, true);
        }
    }

    [ClientRpc]
    void RpcReceive(string senderId, string senderName, int senderTeam, int avatar, string message, bool teamOnly)
    {
        OnMessage?.Invoke(senderId, senderName, senderTeam, avatar, message, teamOnly);
    }

    [TargetRpc]
    void TargetReceive(NetworkConnection target, string senderId, string senderName, int senderTeam, int avatar, string message, bool teamOnly)
    {
        OnMessage?.Invoke(senderId, senderName, senderTeam, avatar, message, teamOnly);
    }

    [Server]
    bool AllowedToSend(int connectionId)
    {
        // Unscaled time keeps the limit independent of Time.timeScale.
        float now = Time.unscaledTime;
        if (_lastSend.TryGetValue(connectionId, out float last) && now - last < RateLimitSeconds)
            return false;
        // The timestamp is recorded only on acceptance, so rejected attempts do not extend the
        // window.
        _lastSend[connectionId] = now;
        return true;
    }

    static string Sanitize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        string clean = raw.Trim();
        // Line breaks and tabs become spaces, so every message arrives as a single line.
        clean = clean.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        clean = StripClosingNoparse(clean);
        if (clean.Length > MaxLength) clean = clean.Substring(0, MaxLength);
        return clean.Trim();
    }

    static string StripClosingNoparse(string text)
    {
        int index;
        // Loops until no occurrence remains, case-insensitively, because a removal can join
        // fragments into a new tag: "</no</noparse>parse>" becomes "</noparse>" and is removed on
        // the next pass.
        while ((index = text.IndexOf("</noparse>", StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            text = text.Remove(index, "</noparse>".Length);
        }

        return text;
    }
}
