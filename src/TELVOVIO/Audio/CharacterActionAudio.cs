/*
 * Turns animator state changes into one-shot sounds by comparing each layer's current and next
 * state hashes with the previous frame. A sound fires on the frame a watched state first appears
 * as either the current state or a transition target, so a state reached through a transition
 * plays once, when the transition starts, and not again when it becomes current. A separate check
 * plays a wall-jump sound when the climbing flag drops while the jump flag is set. Sounds go
 * through GameplayAudio.PlayFor with the PlayerController found above, which may be null.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Action SFX via animator state-hash watchers: a sound plays once each time a watched
    /// state is entered, however the animator got there. Attach to a character prefab root or
    /// local avatar.
    /// </summary>
    public class CharacterActionAudio : MonoBehaviour
    {
        private struct Watch { public int hash; public string sfx; public float volume; }

        private static readonly Watch[] States = new[]
        {
            new Watch { hash = Animator.StringToHash("Dive"),           sfx = "dive",         volume = 1f },
            new Watch { hash = Animator.StringToHash("LedgeGrabbed"),   sfx = "ledge_grab",   volume = 1f },
            new Watch { hash = Animator.StringToHash("Climb_Over"),     sfx = "climb_over",   volume = 1f },
            new Watch { hash = Animator.StringToHash("Climb_Start"),    sfx = "wall_stick",   volume = 1f },
            new Watch { hash = Animator.StringToHash("Throw"),          sfx = "throw",        volume = 1f },
            new Watch { hash = Animator.StringToHash("Dash"),           sfx = "dash_burst",   volume = 1f },
            new Watch { hash = Animator.StringToHash("Knockback"),      sfx = "hazard_toss",  volume = 0.8f },
        };

        private static readonly int IsClimbing = Animator.StringToHash("IsClimbing");
        private static readonly int OnJump = Animator.StringToHash("OnJump");

        private Animator _anim;
        private PlayerController _pc;
        /// <summary>
        /// Last frame's hashes per layer; they are reallocated and cleared when the layer count
        /// changes, so states already active at that moment fire again.
        /// </summary>
        private int[] _wasCurrent;
        private int[] _wasNext;
        private bool _hasClimb;
        private bool _hasJump;
        private bool _wasClimbing;

        // Batch-mode runs play no audio, so the component switches itself off there.
        private void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            // May be null if no PlayerController is above this object; it is passed on unchanged.
            _pc = GetComponentInParent<PlayerController>();
            _anim = GetComponentInChildren<Animator>();
            if (_anim == null) { enabled = false; return; }
            // Only read the parameters the controller actually has.
            foreach (var p in _anim.parameters)
            {
                if (p.nameHash == IsClimbing) _hasClimb = true;
                if (p.nameHash == OnJump) _hasJump = true;
            }
        }

        private void Update()
        {
            if (_anim == null || !_anim.isActiveAndEnabled || _anim.runtimeAnimatorController == null) return;
            int layers = _anim.layerCount;
            if (_wasCurrent == null || _wasCurrent.Length != layers)
            {
                _wasCurrent = new int[layers];
                _wasNext = new int[layers];
            }
            for (int l = 0; l < layers; l++)
            {
                int cur = _anim.GetCurrentAnimatorStateInfo(l).shortNameHash;
                // The next state is read only during a transition; otherwise 0 is stored.
                int nxt = _anim.IsInTransition(l) ? _anim.GetNextAnimatorStateInfo(l).shortNameHash : 0;
                foreach (var w in States)
                {
                    bool inNow = cur == w.hash || nxt == w.hash;
                    bool wasIn = _wasCurrent[l] == w.hash || _wasNext[l] == w.hash;
                    if (inNow && !wasIn)
                        GameplayAudio.PlayFor(_pc, w.sfx, transform.position + Vector3.up, w.volume, 1f);
                }
                _wasCurrent[l] = cur;
                _wasNext[l] = nxt;
            }

            if (_hasClimb)
            {
                bool climbing = _anim.GetBool(IsClimbing);
                // Fires only on the frame climbing turns false while OnJump is true, so dropping
                // off a wall without jumping stays silent.
                if (_wasClimbing && !climbing && _hasJump && _anim.GetBool(OnJump))
                    GameplayAudio.PlayFor(_pc, "wall_jump", transform.position + Vector3.up, 1f, 1f);
                _wasClimbing = climbing;
            }
        }
    }
}
