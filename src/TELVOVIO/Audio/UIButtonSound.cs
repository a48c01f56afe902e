using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Plays the shared UI sounds for the Button / Toggle / Slider on the same
    /// object: one generic UI click that every menu and popup plays, instead of
    /// bespoke tones per screen.
    /// </summary>
    public class UIButtonSound : MonoBehaviour, IPointerEnterHandler
    {
        public UiSound clickSound;
        public UiSound hoverSound = UiSound.Hover;
        public bool playHover;

        void Awake()
        {
            Button b = GetComponent<Button>();
            // Only the button uses the configurable clickSound. Toggles and sliders always play
            // their fixed sounds.
            if (b != null) b.onClick.AddListener(() => AudioManager.Instance.PlayUi(clickSound));
            Toggle t = GetComponent<Toggle>();
            if (t != null) t.onValueChanged.AddListener(_ => AudioManager.Instance.PlayUi(UiSound.Toggle));
            Slider s = GetComponent<Slider>();
            // last starts at -1, so the first change on a 0..1 slider always plays. After that, a
            // sound plays only once the value moves more than 0.05 from the last played value:
            // 0.50 to 0.53 is silent, 0.56 plays and becomes the new reference.
            if (s != null) { float last = -1f; s.onValueChanged.AddListener(v => { if (Mathf.Abs(v - last) > 0.05f) { last = v; AudioManager.Instance.PlayUi(UiSound.Slider); } }); }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            if (playHover) AudioManager.Instance.PlayUi(hoverSound);
        }
    }

    /// <summary>
    /// Sweeps this object's hierarchy and attaches UI sounds to all Buttons /
    /// Toggles / Sliders that do not already have one, so wiring a whole menu's
    /// interactions is one component instead of per-prefab wiring. Idempotent:
    /// anything already carrying UIButtonSound is left alone.
    /// </summary>
    public class UIAudioAutoHook : MonoBehaviour
    {
        public bool includeInactive = true;

        void Awake() => Hook();

        public void Hook()
        {
            // The check is per GameObject, so one UIButtonSound serves an object carrying several
            // controls. On inactive objects, the added component's Awake, and with it the
            // listeners, waits until first activation.
            foreach (var b in GetComponentsInChildren<Button>(includeInactive))
                if (b.GetComponent<UIButtonSound>() == null) b.gameObject.AddComponent<UIButtonSound>();
            foreach (var t in GetComponentsInChildren<Toggle>(includeInactive))
                if (t.GetComponent<UIButtonSound>() == null) t.gameObject.AddComponent<UIButtonSound>();
            foreach (var s in GetComponentsInChildren<Slider>(includeInactive))
                if (s.GetComponent<UIButtonSound>() == null) s.gameObject.AddComponent<UIButtonSound>();
        }
    }

    /// <summary>
    /// Volume / mute controls bound to the stored audio settings.
    /// </summary>
    public class AudioSettingsPanel : MonoBehaviour
    {
        public Slider master, music, sfx;
        public Toggle musicOn, sfxOn;

        void OnEnable()
        {
            // Setting without notify keeps loading a stored value from writing it back or firing
            // the slider sound.
            if (master) { master.SetValueWithoutNotify(AudioSettings.MasterVolume); master.onValueChanged.AddListener(v => AudioSettings.MasterVolume = v); }
            if (music) { music.SetValueWithoutNotify(AudioSettings.MusicVolume); music.onValueChanged.AddListener(v => AudioSettings.MusicVolume = v); }
            if (sfx) { sfx.SetValueWithoutNotify(AudioSettings.SfxVolume); sfx.onValueChanged.AddListener(v => AudioSettings.SfxVolume = v); }
            if (musicOn) { musicOn.SetIsOnWithoutNotify(AudioSettings.MusicEnabled); musicOn.onValueChanged.AddListener(v => AudioSettings.MusicEnabled = v); }
            if (sfxOn) { sfxOn.SetIsOnWithoutNotify(AudioSettings.SfxEnabled); sfxOn.onValueChanged.AddListener(v => AudioSettings.SfxEnabled = v); }
        }

        void OnDisable()
        {
            // RemoveAllListeners clears every script-added listener on these controls, including
            // those added by other components such as UIButtonSound. Listeners set in the
            // Inspector are kept.
            if (master) master.onValueChanged.RemoveAllListeners();
            if (music) music.onValueChanged.RemoveAllListeners();
            if (sfx) sfx.onValueChanged.RemoveAllListeners();
            if (musicOn) musicOn.onValueChanged.RemoveAllListeners();
            if (sfxOn) sfxOn.onValueChanged.RemoveAllListeners();
        }
    }
}
