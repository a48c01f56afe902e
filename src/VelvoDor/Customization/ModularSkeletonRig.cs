using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Makes a character wear an equipment piece that is rigged to a DIFFERENT
    /// skeleton. A bone-only copy of the source rig (renderers and animators
    /// removed) is kept as a child of the character, its bones are matched onto
    /// the character's own skeleton by name, and each frame the copy's bones
    /// follow the matched bones' rotations relative to their bind pose, plus the
    /// hip's movement. Copies are cached per source rig.
    /// </summary>
    [DisallowMultipleComponent]
    public class ModularSkeletonRig : MonoBehaviour
    {
        /// <summary>
        /// This name is used both to look up hips in each twin and the character, and as the
        /// default root bone.
        /// </summary>
        [Tooltip("Name of the hip bone in every rig.")]
        public string hipBone = "CC_Base_Hip";

        class Skeleton
        {
            public Transform root;
            public Transform hip, baseHip;
            public Vector3 hipRest, baseHipRest;
            public int users;
            public Dictionary<string, Transform> map = new Dictionary<string, Transform>();
            public List<(Transform twin, Transform shared, Quaternion twinRest, Quaternion sharedBindInv)> pairs
                = new List<(Transform, Transform, Quaternion, Quaternion)>();
            public float hipRatio = 1f;
        }

        readonly Dictionary<GameObject, Skeleton> _skeletons = new Dictionary<GameObject, Skeleton>();
        /// <summary>
        /// Bind rotations of the character's bones in this object's local space, keyed by bone
        /// name. The first bound mesh wins.
        /// </summary>
        readonly Dictionary<string, Quaternion> _baseRest = new Dictionary<string, Quaternion>();
        readonly Dictionary<SkinnedMeshRenderer, (Transform[] bones, Transform root)> _original
            = new Dictionary<SkinnedMeshRenderer, (Transform[], Transform)>();
        // The character's own bones by name, and its hip position in bind pose,
        // read from the bind matrices rather than the current pose.
        Dictionary<string, Transform> _base;
        Vector3 _baseHipRest;

        void EnsureBase()
        {
            // This is built only once, so bones added to the character later are never picked up.
            if (_base != null) return;
            _base = new Dictionary<string, Transform>();
            var rootBase = transform;
            var anim = GetComponent<Animator>();
            Transform humanHips = (anim != null && anim.isHuman && anim.avatar != null)
                ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            // With a humanoid Animator, the bone search starts at the hips' parent, which keeps
            // unrelated children out of the name map.
            if (humanHips != null && humanHips.parent != null) rootBase = humanHips.parent;
            foreach (var t in rootBase.GetComponentsInChildren<Transform>(true))
                if (!_base.ContainsKey(t.name)) _base[t.name] = t;

            // Bind rotations come from the first skinned mesh that is bound to
            // the humanoid hips, in this object's local space.
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.bones == null) continue;
                var bp = smr.sharedMesh.bindposes;
                // Meshes whose bindposes do not line up one-to-one with their bones are skipped,
                // since their indices could not be paired.
                if (bp.Length != smr.bones.Length) continue;
                if (humanHips != null && System.Array.IndexOf(smr.bones, humanHips) < 0) continue;
                var l2w = smr.transform.localToWorldMatrix;
                var w2l = transform.worldToLocalMatrix;
                for (int i = 0; i < bp.Length; i++)
                {
                    var t = smr.bones[i];
                    if (t == null || _baseRest.ContainsKey(t.name)) continue;
                    // The inverse bindpose gives the bone's bind transform in mesh space. Going
                    // through mesh-to-world and then world-to-this puts it in this object's space.
                    var m = w2l * l2w * bp[i].inverse; // -> base-local
                    _baseRest[t.name] = m.rotation;
                    if (t.name == hipBone) _baseHipRest = m.GetColumn(3);
                }
                // Only the first mesh that yields any bind data is used.
                if (_baseRest.Count > 0) break;
            }
        }

        /// <summary>
        /// Put back the bones remembered for this skinned mesh. No-op for meshes
        /// that were never remembered.
        /// </summary>
        public void UseOriginalBones(SkinnedMeshRenderer smr)
        {
            if (_original.TryGetValue(smr, out var pair))
            {
                smr.bones = pair.bones;
                smr.rootBone = pair.root;
            }
        }

        /// <summary>Remember a skinned mesh's shared-rig bones BEFORE anything
        /// changes it, so a later UseOriginalBones can restore them. Only the
        /// first call per mesh is kept.</summary>
        public void Remember(SkinnedMeshRenderer smr)
        {
            // Later calls are ignored, so a mesh already rebound to a twin does not overwrite the
            // saved originals.
            if (_original.ContainsKey(smr)) return;
            _original[smr] = (smr.bones, smr.rootBone);
        }

        /// <summary>
        /// Returns the twin skeleton's bones for this source rig, one per
        /// requested name, for a renderer to rebind onto. Entries are null for
        /// names the twin does not have.
        /// </summary>
        public Transform[] Bones(GameObject source, float scale, string[] names, string rootName,
                                 out Transform rootBone)
        {
            EnsureBase();
            // The cache is keyed by source asset. If a cached twin's root was destroyed, the twin
            // is rebuilt.
            if (!_skeletons.TryGetValue(source, out var s) || s.root == null)
            {
                s = Build(source, scale);
                _skeletons[source] = s;
            }
            var anim = GetComponent<Animator>();
            // Culled animation would freeze the character's bones, and with them every twin that
            // copies them in LateUpdate.
            if (anim != null && anim.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var result = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++)
                s.map.TryGetValue(names[i], out result[i]);
            // An explicit root name wins; the twin's hip is the fallback.
            s.map.TryGetValue(rootName ?? hipBone, out rootBone);
            if (rootBone == null) rootBone = s.hip;
            return result;
        }

        Skeleton Build(GameObject source, float scale)
        {
            var s = new Skeleton();
            // Instantiate under a disabled holder so the copy's Awakes (Animator,
            // scripts) stay dormant through the whole move-and-scale.
            var holder = new GameObject("__holder");
            holder.SetActive(false);
            var clone = Object.Instantiate(source, holder.transform);
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                Kill(r);
            foreach (var anim in clone.GetComponentsInChildren<Animator>(true))
                Kill(anim);
            clone.name = "Skeleton_" + source.name;
            clone.transform.SetParent(transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one * scale;
            Kill(holder);
            clone.SetActive(true);

            // Twins built outside play mode must never be saved into the scene.
            if (!Application.isPlaying)
                foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                    t.gameObject.hideFlags = HideFlags.DontSave;
            s.root = clone.transform;
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            {
                if (t == clone.transform) continue;
                // A bone named "root" is stored under RL_BoneRoot as well as under its own name,
                // so either lookup finds it.
                var key = t.name == "root" ? "RL_BoneRoot" : t.name;
                if (!s.map.ContainsKey(key)) s.map[key] = t;
                if (!s.map.ContainsKey(t.name)) s.map[t.name] = t;
            }

            // Pose the twin in the source meshes' bind pose, expressed in the
            // source root's space and scaled like the twin.
            var twinBindRot = new Dictionary<string, Matrix4x4>();
            foreach (var smr in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                var bp = smr.sharedMesh.bindposes;
                // Bind matrices are brought into the source root's space and scaled by the twin's
                // scale. This object's transform is applied when the twin bones are placed below.
                var l2w = Matrix4x4.Scale(Vector3.one * scale) * source.transform.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                for (int i = 0; i < smr.bones.Length && i < bp.Length; i++)
                {
                    var t = smr.bones[i];
                    if (t == null || twinBindRot.ContainsKey(t.name)) continue;
                    twinBindRot[t.name] = l2w * bp[i].inverse;
                }
            }
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            {
                if (t == clone.transform) continue;
                if (twinBindRot.TryGetValue(t.name, out var bm))
                    t.SetPositionAndRotation(transform.TransformPoint(bm.GetColumn(3)),
                                             transform.rotation * bm.rotation);
                // Pair each twin bone with the character's bone of the same
                // name, keeping the twin's rest and the inverse of the shared
                // bone's bind rotation.
                string key = t.name == "root" ? "RL_BoneRoot" : t.name;
                if (_base.TryGetValue(key, out var shared))
                {
                    // A bone is paired only if it exists in the character and has a known bind
                    // rotation; all other twin bones keep their bind pose.
                    if (_baseRest.TryGetValue(key, out var sb))
                        s.pairs.Add((t, shared,
                            Quaternion.Inverse(transform.rotation) * t.rotation,
                            Quaternion.Inverse(sb)));
                }
            }
            s.map.TryGetValue(hipBone, out s.hip);
            _base.TryGetValue(hipBone, out s.baseHip);
            if (s.hip != null)
            {
                s.hipRest = transform.InverseTransformPoint(s.hip.position);
                // The character's hip movement is scaled by the ratio of the
                // two rigs' hip heights.
                float legT = s.hipRest.y;
                float legS = _baseHipRest.y;
                // Example: a twin hip at 0.9 and a character hip at 1.0 give a ratio of 0.9, so a
                // 10 cm crouch becomes 9 cm. A zero or negative height falls back to 1.
                s.hipRatio = legS > 0.001f ? legT / legS : 1f;
            }
            return s;
        }

        static void Kill(Object o)
        {
            if (o == null) return;
            // Destroy is not allowed outside play mode.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }

        /// <summary>
        /// Drive every skeleton now, from the body's current pose, instead of
        /// waiting for LateUpdate.
        /// </summary>
        public void SyncNow() => LateUpdate();

        void OnDestroy()
        {
            // Twins are children of this object, but they are killed explicitly so that edit-mode
            // copies are removed as well.
            foreach (var s in _skeletons.Values)
                if (s.root != null) Kill(s.root.gameObject);
        }
        void LateUpdate()
        {
            if (_skeletons.Count == 0) return;
            var wr = transform.rotation;
            var invWr = Quaternion.Inverse(wr);
            foreach (var s in _skeletons.Values)
            {
                if (s.root == null) continue;
                foreach (var (twin, shared, twinRest, sharedBindInv) in s.pairs)
                    twin.rotation = wr * (invWr * shared.rotation * sharedBindInv * twinRest);
                if (s.hip != null && s.baseHip != null)
                {
                    // The hip follows the character's hip displacement from bind pose, in local
                    // space, scaled by the hip-height ratio.
                    var disp = transform.InverseTransformPoint(s.baseHip.position) - _baseHipRest;
                    s.hip.position = transform.TransformPoint(s.hipRest + disp * s.hipRatio);
                }
            }
        }
    }
}
