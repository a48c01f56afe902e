/*
 * Forwards fixed music, ambience, sound-effect and UI-sound requests to the shared AudioManager
 * instance through parameterless methods, so each can be bound to a button, plus one footstep
 * trigger that takes a surface name as a string.
 */
using UnityEngine;

namespace TELVOVIO.Audio.Demo
{
    /// <summary>Wire these to UI buttons / gameplay moments to audition every track.</summary>
    public class AudioDemoActions : MonoBehaviour
    {
        public void MusicA() => AudioManager.Instance.PlayMusic("TunnelSprint");
        public void MusicB() => AudioManager.Instance.PlayMusic("DemoLoop");
        public void MusicStop() => AudioManager.Instance.StopMusic();

        public void AmbienceWind() => AudioManager.Instance.PlayAmbience("Wind");
        public void AmbienceCity() => AudioManager.Instance.PlayAmbience("City");
        public void AmbienceStop() => AudioManager.Instance.StopAmbience();

        public void SfxPowerUp() => AudioManager.Instance.PlaySfx("powerup");
        public void UiSuccess() => AudioManager.Instance.PlayUi(UiSound.Success);
        public void UiError() => AudioManager.Instance.PlayUi(UiSound.Error);

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws on any name that is not a SurfaceType
        /// member; the step plays three units in front of Camera.main, so the scene needs a camera
        /// tagged MainCamera.
        /// </summary>
        public void Step(string surface)
            => AudioManager.Instance.PlayFootstep(
                (SurfaceType)System.Enum.Parse(typeof(SurfaceType), surface),
                Camera.main.transform.position + Camera.main.transform.forward * 3f);
    }
}
