using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// The customizer's mode in the scene: from the scene's start until it is left, the preview
    /// runner can be turned by hand.
    /// </summary>
    public class AvatarCustomizerMode : MonoBehaviour
    {
        [Tooltip("The runner (or its turntable) that Spin turns. Empty: this object.")]
        [SerializeField] private Transform target;

        public bool IsActive { get; private set; }

        private Transform Target => target != null ? target : transform;

        private void Start()
        {
            IsActive = true;
        }

        /// <summary>Turns the runner about its up axis by <paramref name="degrees"/>.</summary>
        public void Spin(float degrees)
        {
            if (!IsActive) return;
            Target.Rotate(Vector3.up, degrees, Space.World);
        }

        /// <summary>Leaves the mode: the runner is no longer turned.</summary>
        public void Exit()
        {
            IsActive = false;
        }
    }
}
