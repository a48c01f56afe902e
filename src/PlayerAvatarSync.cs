using Mirror;
using UnityEngine;
using VelvoDor.Customization;

/// <summary>
/// Dresses every copy of a runner in its owner's outfit and tells everyone its team. The owner
/// sends the outfit it saved in the customizer (packed into one int); the server fills in the
/// team from the connection's match ticket. Both replicate, and each copy applies the outfit
/// through its AvatarApplier (whose own apply-from-prefs is off on the networked prefab).
/// </summary>
[DisallowMultipleComponent]
public class PlayerAvatarSync : NetworkBehaviour
{
    /// <summary>No outfit received yet.</summary>
    public const int NoLoadout = -1;

    [Tooltip("The avatar to dress; found on this object or its children when left empty.")]
    [SerializeField] private AvatarApplier applier;

    [SyncVar(hook = nameof(OnLoadoutChanged))] private int _packedLoadout = NoLoadout;
    [SyncVar] private int _team = -1;

    /// <summary>The outfit as <see cref="AvatarLoadout.Pack"/> packs it, or -1 before it arrives.</summary>
    public int PackedLoadout => _packedLoadout;

    /// <summary>The runner's team from its match ticket, or -1 while unknown.</summary>
    public int Team => _team;

    private AvatarApplier Applier => applier != null ? applier : (applier = GetComponentInChildren<AvatarApplier>(true));

    public override void OnStartServer()
    {
        JDNetworkManager.OnPlayerSpawned += HandlePlayerSpawned;
        ResolveTeam(connectionToClient);
    }

    public override void OnStopServer()
    {
        JDNetworkManager.OnPlayerSpawned -= HandlePlayerSpawned;
    }

    private void OnDestroy()
    {
        JDNetworkManager.OnPlayerSpawned -= HandlePlayerSpawned;
    }

    // AddPlayerForConnection may start the object before it is tied to its connection; the spawn
    // event says whose it is.
    private void HandlePlayerSpawned(NetworkConnectionToClient conn, int team)
    {
        if (conn == null || conn.identity != netIdentity) return;
        _team = team;
    }

    private void ResolveTeam(NetworkConnectionToClient conn)
    {
        if (conn == null) return;
        if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
            _team = authed.Team;
    }

    public override void OnStartClient()
    {
        // The spawn carries the current value without a hook call.
        if (_packedLoadout != NoLoadout) ApplyLoadout(_packedLoadout);
    }

    public override void OnStartLocalPlayer()
    {
        var catalog = Applier != null ? Applier.Catalog : null;
        int packed = AvatarLoadout.FromPrefs(catalog).Pack();
        // Dressed at once here; the others follow when the value comes back.
        ApplyLoadout(packed);
        CmdSetLoadout(packed);
    }

    [Command]
    private void CmdSetLoadout(int packed)
    {
        // Only the bits a packed outfit uses (six 4-bit slots and a 4-bit skin).
        _packedLoadout = packed & 0x0FFFFFFF;
    }

    private void OnLoadoutChanged(int oldValue, int newValue)
    {
        if (newValue != NoLoadout) ApplyLoadout(newValue);
    }

    private void ApplyLoadout(int packed)
    {
        if (Applier != null) Applier.Apply(packed);
    }
}
