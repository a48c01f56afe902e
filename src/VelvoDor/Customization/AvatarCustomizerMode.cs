using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// The customizer's mode in the scene: while it is active the preview runner can be
    /// turned by hand, and the objects that belong to it (the studio, its canvas) are shown.
    /// </summary>
    public class AvatarCustomizerMode : MonoBehaviour
    {
        [Tooltip("The runner (or its turntable) that Spin turns. Empty: this object.")]
        [SerializeField] private Transform target;

        [Tooltip("Objects shown only while the mode is active (the studio, its camera).")]
        [SerializeField] private GameObject[] showWhileActive;

        [Tooltip("Start in the mode when the scene loads.")]
        [SerializeField] private bool activeOnStart = true;

        public bool IsActive { get; private set; }

        private Transform Target => target != null ? target : transform;

        private void Start()
        {
            if (activeOnStart) Enter();
        }

        private void Enter()
        {
            if (IsActive) return;
            IsActive = true;
            SetShown(true);
        }

        /// <summary>Turns the runner about its up axis by <paramref name="degrees"/>.</summary>
        public void Spin(float degrees)
        {
            if (!IsActive) return;
            Target.Rotate(Vector3.up, degrees, Space.World);
        }

        /// <summary>Leaves the mode: the runner is no longer turned and the studio is hidden.</summary>
        public void Exit()
        {
            if (!IsActive) return;
            IsActive = false;
            SetShown(false);
        }

        private void SetShown(bool shown)
        {
            if (showWhileActive == null) return;
            foreach (var go in showWhileActive)
            {
                if (go != null && go.activeSelf != shown) go.SetActive(shown);
            }
        }
    }
}
