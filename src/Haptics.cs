using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Haptic pulses at the strength the player chose in settings (Off, Low, High). A pulse runs the
/// current gamepad's motors for a moment; on a phone the heavier pulses buzz the device.
/// Pulses do not stack: a stronger one takes over, a weaker one during a stronger is dropped.
/// </summary>
public static class Haptics
{
    private static float _strength;
    private static float _until;
    private static Runner _runner;

    public static void Play(HapticImpact impact)
    {
        switch (impact)
        {
            case HapticImpact.Selection: Rumble(0.2f, 0.03f); break;
            case HapticImpact.Light: Rumble(0.45f, 0.06f); break;
            default: Rumble(0.8f, 0.12f); break;
        }
    }

    /// <summary>Runs the motors at <paramref name="strength"/> (0..1, before the setting's scale) for some seconds.</summary>
    public static void Rumble(float strength, float seconds)
    {
        float scale = Scale;
        if (scale <= 0f || seconds <= 0f || Application.isBatchMode) return;
        strength = Mathf.Clamp01(strength) * scale;
        if (strength <= 0f) return;

        float now = Time.unscaledTime;
        if (now < _until && strength < _strength) return;
        _strength = strength;
        _until = Mathf.Max(_until, now + seconds);

        Gamepad pad = Gamepad.current;
        // The low-frequency motor carries the weight, the high one the crispness.
        if (pad != null) pad.SetMotorSpeeds(strength * 0.6f, strength);
        if (Application.isMobilePlatform && strength >= 0.6f) Handheld.Vibrate();
        EnsureRunner();
    }

    private static float Scale
    {
        get
        {
            switch (GameSettings.HapticIntensity)
            {
                case HapticIntensity.Off: return 0f;
                case HapticIntensity.Low: return 0.5f;
                default: return 1f;
            }
        }
    }

    private static void Stop()
    {
        _strength = 0f;
        Gamepad pad = Gamepad.current;
        if (pad != null) pad.ResetHaptics();
    }

    private static void EnsureRunner()
    {
        if (_runner != null) return;
        var go = new GameObject("Haptics") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<Runner>();
    }

    // Turns the motors off when a pulse ends.
    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            if (_strength > 0f && Time.unscaledTime >= _until) Stop();
        }

        private void OnDestroy()
        {
            if (_strength > 0f) Stop();
            if (_runner == this) _runner = null;
        }
    }
}
