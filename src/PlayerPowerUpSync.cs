/*
 * Replicates each player's power-up on/off state as one integer bitmask and runs the targeted
 * power-ups (freeze, swap, smoke) on the server. The owner pushes a bit through a command, the
 * server writes the replicated mask, and every other client turns mask changes into per-power-up
 * calls on the PlayerController through one diff routine, both at spawn and in the change hook.
 * Targeted requests go from the owner to the server as commands; the server picks a target from
 * Opponents() and answers with targeted or broadcast RPCs. Bit 30 of the same mask marks a player
 * held by a script, and such players are never picked as targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

/// <summary>Per-player power-up bits, replicated to every client, plus the
/// server-side targeted power-ups (freeze, swap, smoke). Teammates are never
/// targeted.</summary>
[RequireComponent(typeof(PlayerController))]
public class PlayerPowerUpSync : NetworkBehaviour
{
    /// <summary>
    /// Bit n set means the PowerUp with value n is on, and bit 30 is the scripted flag. Only the
    /// server writes it, in CmdSetPowerUp.
    /// </summary>
    [SyncVar(hook = nameof(OnMaskChanged))] private int _mask;
    private PlayerController _controller;

    
    /// <summary>
    /// This shares the mask with the power-up bits, so no PowerUp value may be 30 without colliding
    /// with it.
    /// </summary>
    private const int ScriptedBitIndex = 30;
    private const int ScriptedBit = 1 << ScriptedBitIndex;

    /// <summary>Server clamps client-reported action parameters.</summary>
    private const float MaxFreezeSeconds = 15f;
    /// <summary>
    /// This is compared as a squared distance against the gap between the reported throw origin and
    /// this player's server position.
    /// </summary>
    private const float MaxThrowOriginOffset = 8f;
    private const float MaxThrowSpeed = 40f;
    
    private void Awake() => _controller = GetComponent<PlayerController>();

    /// <summary>Sends the owner's on/off state of a power-up to the server.</summary>
    public void PushLocalState(PowerUp powerUp, bool enabled)
    {
        // With no client or server running, as in offline play, nothing is sent.
        if (!NetworkClient.active && !NetworkServer.active) return;
        if (!isOwned) return;
        CmdSetPowerUp((int)powerUp, enabled);
    }

    [Command]
    private void CmdSetPowerUp(int powerUp, bool enabled)
    {
        int bit = 1 << powerUp;
        // For example, powerUp 2 gives bit 4, so mask 0b0001 becomes 0b0101 when enabling, and
        // 0b0101 becomes 0b0001 when disabling.
        _mask = enabled ? (_mask | bit) : (_mask & ~bit);
    }

    /// <summary>Keeps _controller's public flags in step with replicated mask
    /// changes, and clears a freeze the instant a new scripted
    /// mode arrives.</summary>
    private void OnMaskChanged(int oldMask, int newMask)
    {
        // The owning client's controller is not driven by the replicated mask; only other clients'
        // copies are.
        if (isOwned) return; 

        // New scripted mode takes over from a replicated freeze rather than
        // overlapping it.
        if ((oldMask & ScriptedBit) == 0 && (newMask & ScriptedBit) != 0)
        {
            // This fires only on the 0-to-1 transition of the scripted bit, not while the bit
            // stays set.
            _controller.ClearFrozen();
        }

        ApplyMaskDiff(oldMask, newMask);
    }

    public bool HeldByScript => (_mask & ScriptedBit) != 0;
    /// <summary>
    /// A player counts as held if either the replicated bit or the controller's own flag says so.
    /// </summary>
    private bool IsHeldHere => HeldByScript || _controller.IsHeldByScript;

    /// <summary>
    /// Owner-synced bit for a script-controlled run segment. Held players are
    /// skipped as targets of freeze and swap.
    /// </summary>
    public void PushScripted(bool scripted)
    {
        if (!NetworkClient.active || !isOwned) return;
        CmdSetPowerUp(ScriptedBitIndex, scripted);
    }

    /// <summary>Late joiners need the bits that were already set: the initial
    /// state does not go through the hook here, so it is applied as a diff
    /// against an empty mask.</summary>
    public override void OnStartClient()
    {
        if (isOwned) return;
        // A diff against 0 applies every set bit as on and never applies anything as off.
        ApplyMaskDiff(0, _mask);
    }

    /// <summary>One code path for bits already set before anyone was listening
    /// and bits flipped mid-game.</summary>
    private void ApplyMaskDiff(int oldMask, int newMask)
    {
        // XOR keeps only flipped bits. For old 0b0110 and new 0b0011, changed is 0b0101, so bit 0
        // is applied as on and bit 2 as off.
        int changed = oldMask ^ newMask;
        if (changed == 0) return;
        // Only bits that match a PowerUp value are passed on.
        foreach (PowerUp pu in Enum.GetValues(typeof(PowerUp)))
        {
            int bit = 1 << (int)pu;
            if ((changed & bit) == 0) continue;
            _controller.ApplyReplicatedPowerUp(pu, (newMask & bit) != 0);
        }
    }

    // ------------------------------------------------------------------
    // Targeted power-ups
    // ------------------------------------------------------------------

    /// <summary>Fires on this client when it uses or suffers a power-up.
    /// The flag is true when this client is the target; the string is the
    /// other racer's name.</summary>
    public static event Action<PowerUp, bool, string> PowerNotice;
    /// <summary>
    /// This is raised on the user's client after a targeted power-up found no target and its charge
    /// was returned.
    /// </summary>
    public static event Action<PowerUp> PowerFizzled;

    public void RequestFreezeNearest(float seconds)
    {
        if (!NetworkClient.active || !isOwned) return;
        CmdFreezeNearest(seconds);
    }

    public void RequestSwapWithNextAhead()
    {
        if (!NetworkClient.active || !isOwned) return;
        CmdSwapWithNextAhead();
    }

    [Command]
    private void CmdFreezeNearest(float seconds)
    {
        seconds = Mathf.Min(seconds, MaxFreezeSeconds);
        // Zero and negative durations end here without a fizzle, so no charge is refunded.
        if (seconds <= 0f) return;

        PlayerPowerUpSync target = null;
        // Squared distances keep the same order as distances. On a tie the first opponent found
        // wins, because equal values are skipped.
        float best = float.MaxValue;
        // Closest opponent by distance.
        foreach (var opponent in Opponents())
        {
            float d = (opponent.transform.position - transform.position).sqrMagnitude;
            if (d >= best) continue;
            best = d;
            target = opponent;
        }

        // With no eligible opponent, the fizzle goes only to the caller's connection.
        if (target == null)
        {
            TargetPowerFizzled(connectionToClient, (int)PowerUp.Freeze);
            return;
        }

        // This runs on every client's copy of the target, and each copy skips the freeze if the
        // target is held there.
        target.RpcFrozen(seconds);
        Announce(PowerUp.Freeze, target);
    }

    [Command]
    private void CmdSwapWithNextAhead()
    {
        // The target is the opponent with the smallest progress strictly above the caller's. If
        // mine is 0.4 and the others are 0.3, 0.6 and 0.5, the 0.5 player is chosen.
        float mine = RaceProgress.Of(transform.position);
        PlayerPowerUpSync target = null;
        float best = float.MaxValue;
        foreach (var opponent in Opponents())
        {
            float progress = RaceProgress.Of(opponent.transform.position);
            if (progress <= mine || progress >= best) continue;
            best = progress;
            target = opponent;
        }

        if (target == null)
        {
            TargetPowerFizzled(connectionToClient, (int)PowerUp.Swap);
            return;
        }

        // Positions and rotations are exchanged.
        Vector3 mineNow = transform.position;
        // The caller's pose is captured first. Each warp goes only to the connection owning the
        // player that moves.
        Quaternion mineRot = transform.rotation;
        TargetWarp(connectionToClient, target.transform.position, target.transform.rotation);
        target.TargetWarp(target.connectionToClient, mineNow, mineRot);
        Announce(PowerUp.Swap, target);
    }

    public void RequestSmokeThrow(Vector3 origin, Vector3 velocity, float flightTime)
    {
        if (!NetworkClient.active || !isOwned) return;
        CmdThrowSmoke(origin, velocity, flightTime);
    }

    [Command]
    private void CmdThrowSmoke(Vector3 origin, Vector3 velocity, float flightTime)
    {
        
        if ((origin - transform.position).sqrMagnitude > MaxThrowOriginOffset * MaxThrowOriginOffset) return;
        if (velocity.sqrMagnitude > MaxThrowSpeed * MaxThrowSpeed) return;
        // Written as a negated comparison so that a NaN flight time is rejected as well as a
        // negative one.
        if (!(flightTime >= 0f)) return; 
        // The flight time is capped at SmokeBombThrower.MaxFlightSeconds before it is broadcast.
        RpcSmokeThrown(origin, velocity, Mathf.Min(flightTime, SmokeBombThrower.MaxFlightSeconds));
    }

    /// <summary>
    /// The thrower's own client is left out of this replay.
    /// </summary>
    [ClientRpc(includeOwner = false)]
    private void RpcSmokeThrown(Vector3 origin, Vector3 velocity, float flightTime)
    {
        _controller.PlayReplicatedSmokeThrow(origin, velocity, flightTime);
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    private void Announce(PowerUp powerUp, PlayerPowerUpSync target)
    {
        // The target gets true with the caller's name, and the caller gets false with the target's
        // name.
        target.TargetPowerNotice(target.connectionToClient, (int)powerUp, true, NameOf(connectionToClient));
        TargetPowerNotice(connectionToClient, (int)powerUp, false, NameOf(target.connectionToClient));
    }

    [TargetRpc]
    private void TargetPowerNotice(NetworkConnectionToClient target, int powerUp, bool iAmTarget, string otherName)
    {
        // A swap target held by a script locally gets no notice.
        if (iAmTarget && powerUp == (int)PowerUp.Swap && _controller.IsHeldByScript) return;
        // A freeze target that is held here ignores the freeze, so no notice either.
        if (iAmTarget && powerUp == (int)PowerUp.Freeze && IsHeldHere) return;
        PowerNotice?.Invoke((PowerUp)powerUp, iAmTarget, otherName);
    }

    /// <summary>
    /// This arrives only on the connection passed in, which is the caller's own.
    /// </summary>
    [TargetRpc]
    private void TargetPowerFizzled(NetworkConnectionToClient target, int powerUp)
    {
        // A fizzled power-up gives its charge back.
        _controller.CancelPowerUp((PowerUp)powerUp);
        GearCharges.Add((PowerUp)powerUp, 1);
        PowerFizzled?.Invoke((PowerUp)powerUp);
    }

    [ClientRpc]
    private void RpcFrozen(float seconds)
    {
        if (IsHeldHere) return; // held by a script: no freeze
        _controller.ApplyFrozen(seconds);
    }

    [TargetRpc]
    private void TargetWarp(NetworkConnectionToClient target, Vector3 position, Quaternion rotation)
    {
        _controller.WarpTo(position, rotation);
        TELVOVIO.Audio.GameplayAudio.Play2D("swap_warp", 1f, 1f);
    }

    /// <summary>Spawned players with a client connection other than this one,
    /// excluding players held by a script and teammates.</summary>
    private IEnumerable<PlayerPowerUpSync> Opponents()
    {
        // A team of -1 means the team is unknown. In that case nobody is excluded as a teammate.
        int myTeam = TeamOf(connectionToClient);
        foreach (var identity in NetworkServer.spawned.Values)
        {
            if (identity == null || identity == netIdentity) continue;
            // Spawned objects without a client connection are never targets.
            if (identity.connectionToClient == null) continue;
            if (!identity.TryGetComponent<PlayerPowerUpSync>(out var candidate)) continue;
            // Reads the server's own mask, so a held player is skipped before any RPC is sent.
            if ((candidate._mask & ScriptedBit) != 0) continue;
            int team = TeamOf(identity.connectionToClient);
            if (myTeam >= 0 && team == myTeam) continue;
            yield return candidate;
        }
    }

    private static string NameOf(NetworkConnectionToClient connection)
    {
        // A null connection, an unauthenticated id or an empty username all fall back to "A
        // PLAYER".
        if (connection != null && MirrorTicketAuthenticator.Authed.TryGetValue(connection.connectionId, out var authedPlayer)
            && !string.IsNullOrEmpty(authedPlayer.Username))
        {
            return authedPlayer.Username;
        }
        return "A PLAYER";
    }

    private static int TeamOf(NetworkConnectionToClient connection)
    {
        // This returns -1 for a null connection or an id with no authenticated entry.
        if (connection == null) return -1;
        return MirrorTicketAuthenticator.Authed.TryGetValue(connection.connectionId, out var authedPlayer)
            ? authedPlayer.Team
            : -1;
    }
}
