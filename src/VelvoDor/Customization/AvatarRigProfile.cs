using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// The avatar's own skeleton, in its own terms: an Avatar (the bone hierarchy)
    /// plus stored poses for a set of bones, stamped onto a spawned rig.
    /// </summary>
    [CreateAssetMenu(fileName = "RigProfile", menuName = "VelvoDor/Avatar Rig Profile")]
    public class AvatarRigProfile : ScriptableObject
    {
        public Avatar avatar;

        // Bone names with their poses. `positions` and `rotations` are relative to the
        // rig root; bones outside the table are left alone.
        public string[] bones;
        public Vector3[] positions;
        public Quaternion[] rotations;

        /// <summary>
        /// Name lookups are cached per rig root for the whole session, shared by all profiles; the
        /// cache is only rebuilt when the entry is missing or null.
        /// </summary>
        static readonly Dictionary<Transform, Dictionary<string, Transform>> _maps =
            new Dictionary<Transform, Dictionary<string, Transform>>();

        /// <summary>
        /// Stamps these bone poses onto a freshly spawned rig and points its Animator
        /// at the bundled Avatar. The Avatar is only swapped (and the Animator rebound)
        /// when it doesn't already match.
        /// </summary>
        public void ApplyTo(Transform rigRoot, Animator animator)
        {
            if (rigRoot == null || bones == null) return;

            if (!_maps.TryGetValue(rigRoot, out var map) || map == null)
            {
                map = new Dictionary<string, Transform>();
                foreach (var t in rigRoot.GetComponentsInChildren<Transform>(true))
                    if (!map.ContainsKey(t.name)) map[t.name] = t;
                _maps[rigRoot] = map;
            }

            for (int i = 0; i < bones.Length; i++)
            {
                // Bones not present on this rig are skipped; positions and rotations must be at
                // least as long as bones.
                if (!map.TryGetValue(bones[i], out var t) || t == null) continue;

                // Poses are stored relative to the rig root, so the rig can be placed anywhere.
                t.SetPositionAndRotation(
                    rigRoot.TransformPoint(positions[i]),
                    rigRoot.rotation * rotations[i]);
            }

            if (animator != null && avatar != null && animator.avatar != avatar)
            {
                animator.avatar = avatar;
                // Rebind runs only in play mode; in the editor the Avatar is assigned without it.
                if (Application.isPlaying) animator.Rebind();
            }
        }
    }
}
