using System.Collections;
using TELVOVIO.Audio;
using UnityEngine;

namespace Kart.Matches
{
    /// <summary>
    /// The fly-over that opens a match. Once the local runner exists it waits a moment, then
    /// flies its own camera through the shots in order (each held for shotSeconds, eased from one
    /// to the next) while <see cref="IsPlaying"/> holds the match in its intro stage; then it hands
    /// the view back and starts the match's music. <see cref="Skip"/> ends it at once.
    /// </summary>
    [DisallowMultipleComponent]
    public class MatchIntroCutscene : MonoBehaviour
    {
        /// <summary>True while an intro is running.</summary>
        public static bool IsPlaying { get; private set; }

        [Tooltip("Camera the fly-over looks through; on only while it plays. Empty: a plain timed hold.")]
        [SerializeField] private Camera introCamera;
        [Tooltip("Camera poses, in order.")]
        [SerializeField] private Transform[] shots = new Transform[0];
        [Tooltip("Seconds spent travelling to and holding each shot.")]
        [Min(0.1f)][SerializeField] private float shotSeconds = 2.5f;
        [Tooltip("Seconds to hold when there are no shots.")]
        [Min(0f)][SerializeField] private float holdSeconds = 3f;
        [Tooltip("Seconds after the runner appears before the fly-over starts (keep it under MatchUI's introStartGrace).")]
        [Min(0f)][SerializeField] private float startDelay = 0.5f;
        [Tooltip("Music started when the intro ends (skipped or not). Empty: none.")]
        [SerializeField] private string musicOnEnd = "";

        private Coroutine _run;
        private bool _skip;

        private void OnEnable()
        {
            if (introCamera != null) introCamera.enabled = false;
            _skip = false;
            _run = StartCoroutine(Run());
        }

        private void OnDisable()
        {
            if (_run != null) StopCoroutine(_run);
            _run = null;
            if (IsPlaying) Finish(playMusic: false);
        }

        /// <summary>Ends the intro now.</summary>
        public void Skip()
        {
            if (IsPlaying) _skip = true;
        }

        private IEnumerator Run()
        {
            while (MatchSession.Player == null) yield return null;
            for (float t = 0f; t < startDelay; t += Time.deltaTime) yield return null;

            IsPlaying = true;
            if (introCamera != null && shots != null && shots.Length > 0)
            {
                introCamera.enabled = true;
                Transform cam = introCamera.transform;
                cam.SetPositionAndRotation(shots[0].position, shots[0].rotation);
                for (int i = 0; i < shots.Length && !_skip; i++)
                {
                    Transform shot = shots[i];
                    if (shot == null) continue;
                    Vector3 fromPos = cam.position;
                    Quaternion fromRot = cam.rotation;
                    // The first half of a shot travels there, the second half holds it.
                    for (float t = 0f; t < shotSeconds && !_skip; t += Time.deltaTime)
                    {
                        float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / (shotSeconds * 0.5f)));
                        cam.SetPositionAndRotation(Vector3.Lerp(fromPos, shot.position, k),
                                                   Quaternion.Slerp(fromRot, shot.rotation, k));
                        yield return null;
                    }
                }
            }
            else
            {
                for (float t = 0f; t < holdSeconds && !_skip; t += Time.deltaTime) yield return null;
            }

            _run = null;
            Finish(playMusic: true);
        }

        private void Finish(bool playMusic)
        {
            IsPlaying = false;
            _skip = false;
            if (introCamera != null) introCamera.enabled = false;
            if (playMusic && !string.IsNullOrEmpty(musicOnEnd) && !Application.isBatchMode)
                AudioManager.Instance.PlayMusic(musicOnEnd);
        }
    }
}
