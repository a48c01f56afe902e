using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Trigger zone that switches to a layered ambience bed, optionally swapping
    /// the music, when the player enters it.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class AmbienceZone : MonoBehaviour
    {
        public string ambienceProfile;          // AudioLibrary.AmbienceProfile.name
        public string musicTrack;               // AudioLibrary.MusicTrack.name
        public float fade = 2f;
        public string playerTag = "Player";

        /// <summary>
        /// Marks the collider as a trigger as soon as the component is added.
        /// </summary>
        void Reset() => GetComponent<Collider>().isTrigger = true;

        void OnTriggerEnter(Collider other)
        {
            // Accepts either the tag or a CharacterFootsteps above the collider, so child
            // colliders of the player count. An empty name leaves that layer as it is.
            if (!other.CompareTag(playerTag) &&
                other.GetComponentInParent<CharacterFootsteps>() == null) return;
            if (!string.IsNullOrEmpty(ambienceProfile))
                AudioManager.Instance.PlayAmbience(ambienceProfile, fade);
            if (!string.IsNullOrEmpty(musicTrack))
                AudioManager.Instance.PlayMusic(musicTrack, fade);
        }
    }
}
