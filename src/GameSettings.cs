using System;
using UnityEngine;

/// <summary>
/// The player's game settings (the non-audio half of the settings screen), kept in PlayerPrefs.
/// Values change at once; <see cref="Flush"/> writes them to disk (the settings screen calls it
/// when it hides, and it runs on focus loss and quit).
/// </summary>
public static class GameSettings
{
    public const float MinCameraSensitivity = 0.1f;
    public const float MaxCameraSensitivity = 3f;
    public const float DefaultCameraSensitivity = 1f;

    private const string KHaptics = "settings.haptics";
    private const string KCamera = "settings.cameraSensitivity";
    private const string KShowFps = "settings.showFps";
    private const string KShowStatus = "settings.showStatus";
    private const string KReduceMotion = "settings.reduceMotion";
    private const string KChatFromStrangers = "settings.chatFromStrangers";
    private const string KMatchInvites = "settings.matchInvites";
    private const string KBlockVoiceChat = "settings.blockVoiceChat";

    private static bool _loaded, _flushHooked;
    private static HapticIntensity _haptics;
    private static float _camera;
    private static bool _showFps, _showStatus, _reduceMotion, _chatFromStrangers, _matchInvites, _blockVoiceChat;

    public static HapticIntensity HapticIntensity
    {
        get { Load(); return _haptics; }
        set
        {
            Load();
            if (!Enum.IsDefined(typeof(HapticIntensity), value)) value = HapticIntensity.High;
            if (_haptics == value) return;
            _haptics = value;
            PlayerPrefs.SetInt(KHaptics, (int)value);
        }
    }

    /// <summary>The camera sensitivity the player picked (the "Camera" slider).</summary>
    public static float CameraSensitivity
    {
        get { Load(); return _camera; }
        set
        {
            Load();
            value = Mathf.Clamp(value, MinCameraSensitivity, MaxCameraSensitivity);
            if (Mathf.Approximately(_camera, value)) return;
            _camera = value;
            PlayerPrefs.SetFloat(KCamera, value);
        }
    }

    /// <summary>The multiplier camera look applies: 1 at the default sensitivity.</summary>
    public static float CameraSensitivityScale => CameraSensitivity / DefaultCameraSensitivity;

    public static bool ShowFps { get { Load(); return _showFps; } set { Load(); SetBool(ref _showFps, KShowFps, value); } }
    /// <summary>Show others that this player is online.</summary>
    public static bool ShowStatus { get { Load(); return _showStatus; } set { Load(); SetBool(ref _showStatus, KShowStatus, value); } }
    public static bool ReduceMotion { get { Load(); return _reduceMotion; } set { Load(); SetBool(ref _reduceMotion, KReduceMotion, value); } }
    public static bool ChatFromStrangers { get { Load(); return _chatFromStrangers; } set { Load(); SetBool(ref _chatFromStrangers, KChatFromStrangers, value); } }
    public static bool MatchInvites { get { Load(); return _matchInvites; } set { Load(); SetBool(ref _matchInvites, KMatchInvites, value); } }
    public static bool BlockVoiceChat { get { Load(); return _blockVoiceChat; } set { Load(); SetBool(ref _blockVoiceChat, KBlockVoiceChat, value); } }

    public static void Flush() => PlayerPrefs.Save();

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        int haptics = PlayerPrefs.GetInt(KHaptics, (int)HapticIntensity.High);
        _haptics = Enum.IsDefined(typeof(HapticIntensity), haptics) ? (HapticIntensity)haptics : HapticIntensity.High;
        _camera = Mathf.Clamp(PlayerPrefs.GetFloat(KCamera, DefaultCameraSensitivity), MinCameraSensitivity, MaxCameraSensitivity);
        _showFps = PlayerPrefs.GetInt(KShowFps, 0) == 1;
        _showStatus = PlayerPrefs.GetInt(KShowStatus, 1) == 1;
        _reduceMotion = PlayerPrefs.GetInt(KReduceMotion, 0) == 1;
        _chatFromStrangers = PlayerPrefs.GetInt(KChatFromStrangers, 1) == 1;
        _matchInvites = PlayerPrefs.GetInt(KMatchInvites, 1) == 1;
        _blockVoiceChat = PlayerPrefs.GetInt(KBlockVoiceChat, 0) == 1;

        if (_flushHooked) return;
        _flushHooked = true;
        Application.focusChanged += focused => { if (!focused) Flush(); };
        Application.quitting += Flush;
    }

    private static void SetBool(ref bool field, string key, bool value)
    {
        if (field == value) return;
        field = value;
        PlayerPrefs.SetInt(key, value ? 1 : 0);
    }
}
