using System;
using Kart.Matches;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// In-match gameplay sounds in one place: bounce pads, the mushroom king and the beacons.
    /// </summary>
    public static class GameplayAudio
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Install()
        {
            // Unsubscribed first, so a play session without a domain reload never hears twice.
            MushroomJumperBounce.OnBounced -= OnMushroomBounce;
            MushroomJumperBounce.OnBounced += OnMushroomBounce;
            MushroomKingLauncher.OnCharge -= OnKingCharge;
            MushroomKingLauncher.OnCharge += OnKingCharge;
            MushroomKingLauncher.OnLaunch -= OnKingLaunch;
            MushroomKingLauncher.OnLaunch += OnKingLaunch;
            NavBeacon.OnReached -= OnBeaconReached;
            NavBeacon.OnReached += OnBeaconReached;
            _kingCharge = null;
            _kingChargeClip = null;
        }

        // A headless server has nobody to hear anything.
        static bool Silent => Application.isBatchMode;

        // the king's charge plays through this source so the launch can cut it short, and this is
        // which clip that source is wearing, so an end that doesn't own it won't stop it.
        static AudioSource _kingCharge;
        static AudioClip _kingChargeClip;

        /// <summary>2D SFX that follows the racer's settings (its faction's sound bank).</summary>
        public static AudioSource PlayFor(PlayerController who, string sfx, Vector3 at, float volumeScale = 1f, float pitch = 1f)
        {
            // The local racer hears its own sounds up close; anyone else's come from where they are.
            bool mine = who != null && (who == PlayerController.Local || who.IsLocalOwner);
            return mine ? Play2D(sfx, volumeScale, pitch) : PlayAt(sfx, at, volumeScale, pitch);
        }

        /// <summary>3D SFX on the sfx channel, so the SFX mute and volume apply to it.</summary>
        public static AudioSource PlayAt(string sfx, Vector3 at, float volumeScale = 1f, float pitch = 1f)
        {
            if (Silent || string.IsNullOrEmpty(sfx)) return null;
            return AudioManager.Instance.PlaySfx(sfx, at, volumeScale, pitch);
        }

        public static void Music(string track, string then = null, float fade = 0.5f)
        {
            if (Silent || string.IsNullOrEmpty(track)) return;
            if (string.IsNullOrEmpty(then)) AudioManager.Instance.PlayMusic(track, fade);
            else AudioManager.Instance.PlayMusicThen(track, then, fade);
        }

        // a looped one-shot that stops after the given seconds
        public static void PlayLoopAt(string sfx, Vector3 at, float seconds, float fadeOut = 1f)
        {
            if (Silent || string.IsNullOrEmpty(sfx)) return;
            AudioManager.Instance.PlaySfxLoop(sfx, at, seconds, fadeOut);
        }

        /// <summary>A looped 2D one-shot that stops after the given seconds.</summary>
        public static void PlayLoop2D(string sfx, float seconds, float fadeOut = 0.5f)
        {
            if (Silent || string.IsNullOrEmpty(sfx)) return;
            AudioManager.Instance.PlaySfxLoop(sfx, null, seconds, fadeOut);
        }

        public static AudioClip Clip(string sfx)
        {
            AudioLibrary.SfxEntry entry = Entry(sfx);
            return entry != null ? entry.clips[UnityEngine.Random.Range(0, entry.clips.Length)] : null;
        }

        // The library entry with at least one clip, or null (also on a headless server).
        static AudioLibrary.SfxEntry Entry(string sfx)
        {
            if (Silent || string.IsNullOrEmpty(sfx)) return null;
            AudioLibrary.SfxEntry entry = AudioManager.Instance.Library?.GetSfx(sfx);
            return entry != null && entry.clips != null && entry.clips.Length > 0 ? entry : null;
        }

        /// <summary>
        /// A looping emitter on a world object. Returns null when no clip was attached.
        /// </summary>
        public static LoopEmitter AttachLoop(GameObject go, string sfx)
        {
            AudioLibrary.SfxEntry entry = Entry(sfx);
            if (entry == null) return null;
            return LoopEmitter.Attach(go, entry.clips[0], entry.volume, entry.maxDistance, entry.pitch);
        }

        /// <summary>
        /// Resolves an event through the bank and plays it on a 2D voice.
        /// </summary>
        public static AudioSource Play2D(string sfx, float volumeScale = 1f, float pitch = 1f)
        {
            if (Silent || string.IsNullOrEmpty(sfx)) return null;
            return AudioManager.Instance.PlaySfx(sfx, null, volumeScale, pitch);
        }

        // --- mushrooms -----------------------------------------------------------

        static void OnMushroomBounce(MushroomJumperBounce m, Collider player)
        {
            // The result is not checked; pc may be null when the collider isn't a racer, and
            // PlayFor receives it as is.
            PlayerImpulse.TryGet(player, out PlayerController pc);
            Vector3 at = m.transform.position;

            // gummy vs regular is distinguished by name on the pad, its parent or its renderer (no tag on the assets)
            bool gummy = IsGummy(m.name)
                      || (m.transform.parent != null && IsGummy(m.transform.parent.name))
                      || m.GetComponentInChildren<Renderer>() is Renderer r && IsGummy(r.name);

            PlayFor(pc, gummy ? "gummy_bounce" : "mushroom_bounce", at);
            PlayFor(pc, "launch_whoosh", at, 0.7f, 1.1f);
        }

        static bool IsGummy(string n)
            => n.IndexOf("gummy", StringComparison.OrdinalIgnoreCase) >= 0;

        // --- the mushroom king (arming takes a few seconds and can be cancelled) ----

        static void OnKingCharge(MushroomKingLauncher k, PlayerController pc)
        {
            // Stopping first means a re-armed charge never leaves an earlier charge sound running.
            StopKingCharge();
            _kingCharge = PlayFor(pc, "mushroom_king_charge", k.transform.position);
            _kingChargeClip = _kingCharge != null ? _kingCharge.clip : null;
        }

        static void OnKingLaunch(MushroomKingLauncher k, PlayerController pc)
        {
            StopKingCharge();
            PlayFor(pc, "mushroom_king_launch", k.transform.position);
            PlayFor(pc, "launch_whoosh", k.transform.position, pitch: 0.9f);
        }

        static void StopKingCharge()
        {
            // The clip check stops only a source still playing the charge clip, so a pooled source
            // reused for another sound is left alone.
            if (_kingCharge != null && _kingCharge.isPlaying && _kingCharge.clip == _kingChargeClip)
                _kingCharge.Stop();
            _kingCharge = null;
            _kingChargeClip = null;
        }

        // --- billboard beacons ---------------------------------------------------

        static void OnBeaconReached(NavBeacon b)
        {
            PlayAt("beacon_reached", b.transform.position);
        }
    }
}
