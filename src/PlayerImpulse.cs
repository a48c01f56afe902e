using UnityEngine;

// helper that launch pads (or anything else that wants to push the player)
// use to reach the player: find the PlayerController behind a collider, add an impulse, done.
public static class PlayerImpulse
{
    public static bool TryGet(Collider collider, out PlayerController player)
    {
        // The search goes up the parents, so a collider on any child of the player counts.
        player = collider != null ? collider.GetComponentInParent<PlayerController>() : null;
        return player != null;
    }

    // true if the thing we just touched is the player. pads and bumpers
    // check this to know if they should bother charging an impulse at all
    public static bool IsPlayer(Collider collider)
    {
        return TryGet(collider, out _);
    }

    // current world-space velocity of whatever the player controller last computed.
    // returns Vector3.zero if there's nobody to read from.
    public static bool TryGetVelocity(Collider collider, out Vector3 velocity)
    {
        if (TryGet(collider, out var player))
        {
            velocity = player.CurrentVelocity;
            return true;
        }
        velocity = Vector3.zero;
        return false;
    }

    // returns false when there's no player (the NPC case, e.g.), in which
    // case whoever asked can decide to add their own movement instead
    public static bool AddImpulse(Collider collider, Vector3 impulse, bool unground = true)
    {
        if (!TryGet(collider, out var player)) return false;
        // Unground defaults to true, so a push lifts the player off the ground unless the caller
        // says otherwise.
        player.AddImpulse(impulse, unground);
        return true;
    }
}
