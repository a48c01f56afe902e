/*
 * Moves a CharacterController-driven player from keyboard input and reports the sibling
 * CharacterFootsteps state (surface, horizontal speed, grounded) together with the current music
 * and ambience in an optional text label. Awake caches both components once. Each Update then
 * reads keys, picks walk or run speed, applies jump or gravity to the vertical velocity, moves,
 * turns toward the move direction and refreshes the label.
 */
using UnityEngine;
using TMPro;

namespace TELVOVIO.Audio.Demo
{
    /// <summary>
    /// Test rig for the audio system — walk onto a test surface and confirm the right
    /// footstep bank plays.
    /// Drop this + CharacterFootsteps onto the player.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class AudioDemoWalker : MonoBehaviour
    {
        public float walkSpeed = 4f;
        public float runSpeed = 8f;
        public float jumpSpeed = 6f;
        public float gravity = 20f;
        public TMP_Text statusText;

        private CharacterController _cc;
        private Vector3 _vel;
        private CharacterFootsteps _steps;

        private void Awake()
        {
            _cc = GetComponent<CharacterController>();
            // _steps stays null when no CharacterFootsteps is attached; Update then skips the
            // label but movement still works.
            _steps = GetComponent<CharacterFootsteps>();
        }

        private void Update()
        {
            // Raw keyboard axes: WASD/arrows, no dependency.
            float x = 0f, z = 0f;
            // Keyboard.current is null when no keyboard exists; every input then stays zero or
            // false and only the vertical velocity logic runs.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) x -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) x += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) z -= 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) z += 1f;
            }
            bool run = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            bool jump = kb != null && kb.spaceKey.wasPressedThisFrame;
            // Normalizing keeps diagonals at the same speed: input (1,0,1) becomes length 1, so a
            // diagonal walk is 4 m/s rather than about 5.66.
            Vector3 move = new Vector3(x, 0f, z).normalized * (run ? runSpeed : walkSpeed);

            if (_cc.isGrounded)
            {
                // A small constant downward speed while grounded keeps the controller in contact
                // with the ground between frames; a jump then replaces it with jumpSpeed.
                _vel.y = -1f;
                if (jump) _vel.y = jumpSpeed;
            }
            else _vel.y -= gravity * Time.deltaTime;

            _cc.Move((move + Vector3.up * _vel.y) * Time.deltaTime);
            // Rotation only runs with real input, because move is either zero or full walk/run
            // speed and LookRotation needs a non-zero direction.
            if (move.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(move), 12f * Time.deltaTime);

            // Null track names are shown as "-" so the label reads cleanly when nothing is
            // playing.
            if (statusText != null && _steps != null)
                statusText.text = $"Surface: <b>{_steps.CurrentSurface}</b>   speed {_steps.HorizontalSpeed:0.0} m/s   {(_steps.Grounded ? "grounded" : "air")}\nMusic: {AudioManager.Instance.CurrentMusic ?? "-"}   Ambience: {AudioManager.Instance.CurrentAmbience ?? "-"}";
        }
    }
}
