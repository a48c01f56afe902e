using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// The game's feedback moments in one place: each is a sound through the AudioManager and a
/// haptic pulse or rumble through <see cref="Haptics"/>, so every screen and system that marks
/// the same moment feels the same. A dedicated server plays nothing.
/// </summary>
public static class GameFeel
{
    /// <summary>A refused action (not enough coins, a failed sign-in).</summary>
    public static void UiError()
    {
        Ui(UiSound.Error);
        Haptics.Play(HapticImpact.Light);
    }

    /// <summary>A challenge reward was picked or revealed.</summary>
    public static void ChallengeReward()
    {
        Stinger("challenge_reward");
        Haptics.Rumble(0.7f, 0.2f);
    }

    /// <summary>The monthly challenge's run has started.</summary>
    public static void ChallengeStarted()
    {
        Sfx("challenge_start");
        Haptics.Play(HapticImpact.Medium);
    }

    /// <summary>The monthly challenge was completed in this run.</summary>
    public static void ChallengeCompleted()
    {
        Stinger("challenge_complete");
        Haptics.Rumble(0.9f, 0.3f);
    }

    public static void ChatSent()
    {
        Sfx("chat_send");
        Haptics.Play(HapticImpact.Selection);
    }

    public static void ChatReceived()
    {
        Sfx("chat_receive");
        Haptics.Play(HapticImpact.Light);
    }

    /// <summary>A risked stake paid out at a checkpoint.</summary>
    public static void RiskPaid()
    {
        Stinger("risk_paid");
        Haptics.Play(HapticImpact.Medium);
    }

    /// <summary>The one big hit as the win platform erupts.</summary>
    public static void WinThump()
    {
        Sfx("win_thump");
        Haptics.Rumble(1f, 0.35f);
    }

    /// <summary>Called about ten times a second while boosting; keeps a light rumble going.</summary>
    public static void BoostRumble(float strength)
    {
        Haptics.Rumble(Mathf.Clamp01(strength) * 0.35f, 0.12f);
    }

    /// <summary>A smoke bomb went off here; felt more the closer the local runner stands.</summary>
    public static void SmokeDetonation(Vector3 position)
    {
        const float feltWithin = 15f;
        PlayerController me = PlayerController.Local;
        float distance = me != null ? Vector3.Distance(me.transform.position, position) : feltWithin * 0.5f;
        float strength = 1f - Mathf.Clamp01(distance / feltWithin);
        if (strength > 0f) Haptics.Rumble(0.8f * strength, 0.25f);
    }

    private static bool Silent => GameServerBootstrap.IsGameServer || Application.isBatchMode;

    private static void Ui(UiSound sound)
    {
        if (!Silent) AudioManager.Instance.PlayUi(sound);
    }

    private static void Sfx(string name)
    {
        if (!Silent) AudioManager.Instance.PlaySfx(name);
    }

    private static void Stinger(string name)
    {
        if (!Silent) AudioManager.Instance.PlayStinger(name);
    }
}
