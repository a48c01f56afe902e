using UnityEngine;

/// <summary>
/// Editor-time configuration for one point of a BuddyPath. The buddy flies
/// through the sampled curve of its path; points only change how it feels there.
/// </summary>
public class BuddyPoint : MonoBehaviour
{
    public enum Mood { Calm, Excited, Jump, Danger, Look }

    /// <summary>
    /// Only read when waitForPlayer is set; the minimum keeps the trigger circle from becoming too
    /// small to reach.
    /// </summary>
    [Min(0.5f)] public float waitRadius = 4f;

    [Tooltip("The buddy stops here and waits until the player comes within Wait Radius.")]
    public bool waitForPlayer;

    [Tooltip("Colour and behaviour while flying to / waiting at this point.")]
    public Mood mood = Mood.Calm;

    /// <summary>
    /// Turning this off only changes the celebration; the buddy still waits if waitForPlayer is
    /// set.
    /// </summary>
    [Tooltip("Reaching this stop is celebrated (a lap round the player, a heart, confetti). "
             + "Off for routine stops, like the wait before each mushroom bounce: a party on every "
             + "one distracted the player.")]
    public bool celebrate = true;

    /// <summary>
    /// Applies to the stretch ending here, so the first point's value is used only at distance 0 by
    /// SpeedAt.
    /// </summary>
    [Tooltip("Speed multiplier for the stretch leading INTO this point.")]
    [Range(0.3f, 3f)] public float speed = 1f;
}
