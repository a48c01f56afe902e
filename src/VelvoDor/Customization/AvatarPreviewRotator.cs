using UnityEngine;
using UnityEngine.EventSystems;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Drag-to-spin plus flick momentum for the avatar preview: drag on it and the character
    /// turns with your fingers; let go and it coasts a little before easing to a stop (higher
    /// Inertia Damping = stops sooner). It idles — doesn't spin — unless Spin When Idle is on.
    ///
    /// Setup: a transparent UI graphic over the character's area, with this on it.
    /// Set Target to the rig (or the level's turntable).
    /// </summary>
    public class AvatarPreviewRotator : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] Transform target;

        [Tooltip("Turned together with the target (e.g. the studio turntable).")]
        [SerializeField] Transform[] alsoRotate;

        [SerializeField] bool spinWhenIdle;
        [SerializeField] float dragSensitivity   = 0.35f;

        [Tooltip("How quickly a flick slows down (higher = stops sooner).")]
        [SerializeField] float inertiaDamping    = 4f;

        [Tooltip("Fastest a flick can spin the character (degrees per second).")]
        [SerializeField] float maxSpinSpeed      = 540f;

        [SerializeField] float idleSpinSpeed     = 8f;

        bool dragging;
        float velocity;
        int lastDragFrame;

        void Update()
        {
            // While a finger holds the character, only DragBy turns it, with no coasting or idle
            // spin.
            if (target == null || dragging) return;

            // Below 0.5 °/s the coast counts as finished, matching IsTurning.
            if (Mathf.Abs(velocity) > 0.5f)
            {
                Turn(velocity * Time.unscaledDeltaTime);
                // Exponential decay: with damping 4 a spin drops to about e^-4 ≈ 2% of its speed
                // after one second.
                velocity *= Mathf.Exp(-inertiaDamping * Time.unscaledDeltaTime);
            }
            else if (spinWhenIdle)
                Turn(idleSpinSpeed * Time.unscaledDeltaTime);
        }

        public void OnBeginDrag(PointerEventData eventData) => Grab();
        public void OnEndDrag(PointerEventData eventData) => Release();

        public void OnDrag(PointerEventData eventData)
            => DragBy(-eventData.delta.x * dragSensitivity);

        public void Grab()
        {
            dragging = true;
            // Grabbing discards any leftover coast so the character stops under the finger.
            velocity = 0f;
        }

        /// The raw turn step, for callers that already know how far they want to go
        /// this frame rather than where the pointer is.
        public void DragBy(float degrees)
        {
            Turn(degrees);
            lastDragFrame = Time.frameCount;

            // Track how fast the finger/button is moving so letting go keeps the spin going.
            var dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            // Smoothed half toward the instantaneous rate and capped, e.g. 10 degrees in a 16 ms
            // frame is 625 °/s, which is cut to 540.
            velocity = Mathf.Clamp(Mathf.Lerp(velocity, degrees / dt, 0.5f), -maxSpinSpeed, maxSpinSpeed);
        }

        public void Release()
        {
            dragging = false;
            // A finger that stopped moving before letting go leaves no momentum behind.
            if (Time.frameCount - lastDragFrame > 1) velocity = 0f;
        }

        /// Cuts the spin dead.
        public void Stop()
        {
            dragging = false;
            velocity = 0f;
        }

        void Turn(float angle)
        {
            // Turns about world up, so a tilted rig still spins about the vertical axis.
            if (target != null) target.Rotate(Vector3.up, angle, Space.World);
            if (alsoRotate != null)
                foreach (var extra in alsoRotate)
                    if (extra != null) extra.Rotate(Vector3.up, angle, Space.World);
        }

        /// Switch which transform gets turned (e.g. when the avatar rig is replaced).
        public void SetTarget(Transform t) => target = t;

        /// True while the avatar is spinning — as you first drag or while it's coasting
        /// to a stop after a flick — and False once it's settled.
        public bool IsTurning => dragging || Mathf.Abs(velocity) > 0.5f;
    }
}
