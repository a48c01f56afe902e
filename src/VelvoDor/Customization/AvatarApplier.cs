using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Swaps a character's clothing meshes and accessories at runtime to match a
    /// saved <see cref="AvatarLoadout"/>. Attach to the avatar root that carries
    /// the body <see cref="SkinnedMeshRenderer"/>s and point it at the catalog.
    ///
    /// Each slot's <see cref="AvatarCatalog.Variant"/> carries the mesh, the
    /// bone-name list and the skeleton it was exported against; applying a
    /// variant rebinds that mesh through the character's
    /// <see cref="ModularSkeletonRig"/>, so the head stays on the head and the
    /// feet on the feet.
    /// </summary>
    [DisallowMultipleComponent]
    public class AvatarApplier : MonoBehaviour
    {
        [Tooltip("Apply whatever the customizer saved to PlayerPrefs as soon as this avatar starts. Turn OFF on the networked prefab - PlayerAvatarSync drives it there so remote copies are not overwritten by this machine's prefs.")]
        [SerializeField] private bool applyPrefsOnStart = true;
        [Tooltip("Part table asset. Rebuild it from the customizer with Tools > VelvoDor > Rebuild Avatar Catalog.")]
        [SerializeField] private AvatarCatalog catalog;
        [Tooltip("One renderer per catalog slot, in catalog order (Head, Torso, Arms, Legs, Bandages, Shoes). Auto-resolved by renderer name when left empty.")]
        [SerializeField] private SkinnedMeshRenderer[] slotRenderers;

        /// <summary>Generous local-space box for every skinned slot.
        /// Clothing pieces can extend beyond the renderer's stored bounds,
        /// and with updateWhenOffscreen off a too-small box can fail the
        /// camera's planes while the mesh is plainly on screen. The box is
        /// fixed, so no per-frame bounds recalculation is needed.</summary>
        private static readonly Bounds SafeBounds =
            new Bounds(Vector3.zero, new Vector3(3.6f, 3.6f, 3.6f));

        public static void ApplySafeBounds(SkinnedMeshRenderer r)
        {
            if (r == null) return;
            r.localBounds = SafeBounds;
            r.updateWhenOffscreen = false;
        }

        public AvatarCatalog Catalog => catalog;
        public AvatarLoadout Current { get; private set; }

        private void Awake()
        {
            ResolveRenderers();
            foreach (var r in slotRenderers)
                if (r != null) ApplySafeBounds(r);
        }

        private void Start()
        {
            if (applyPrefsOnStart) ApplyFromPrefs();
        }

        private void ResolveRenderers()
        {
            if (catalog == null) return;
            // The inspector array is kept only when it matches the slot count and has no empty
            // entries; otherwise every slot is looked up again by name.
            if (slotRenderers != null && slotRenderers.Length == catalog.SlotCount)
            {
                bool complete = true;
                for (int i = 0; i < slotRenderers.Length; i++)
                    if (slotRenderers[i] == null) { complete = false; break; }
                if (complete) return;
            }

            var all = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            slotRenderers = new SkinnedMeshRenderer[catalog.SlotCount];
            for (int s = 0; s < catalog.SlotCount; s++)
            {
                string want = catalog.GetSlot(s).rendererName;
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    if (all[i].name != want) continue;
                    // The first renderer with a matching name wins, inactive children included.
                    slotRenderers[s] = all[i];
                    break;
                }
                if (slotRenderers[s] == null)
                    Debug.LogWarning($"AvatarApplier on {name}: no renderer named '{want}' for slot '{catalog.GetSlot(s).slotName}'.");
            }
        }

        public void ApplyFromPrefs()
        {
            Apply(AvatarLoadout.FromPrefs(catalog, "VelvoDor.Avatar."));
        }

        public void Apply(int packed)
        {
            Apply(AvatarLoadout.Unpack(packed));
        }

        public void Apply(AvatarLoadout loadout)
        {
            if (catalog == null || slotRenderers == null) return;
            // Current is set even when slots are later skipped, so it reflects the requested
            // loadout, not what was actually shown.
            Current = loadout;

            for (int s = 0; s < slotRenderers.Length && s < catalog.SlotCount; s++)
            {
                var r = slotRenderers[s];
                if (r == null) continue;

                // A missing or short variants array falls back to variant 0 for the slots it
                // lacks.
                int idx = loadout.variants != null && s < loadout.variants.Length ? loadout.variants[s] : 0;
                var variant = catalog.GetVariant(s, idx);
                if (variant == null) continue;

                // Rig first, then the mesh.
                if (variant.rig != null)
                {
                    // The rig moves the animator's skeleton before the mesh is rebound, so the
                    // bone lookup below finds the adjusted bones.
                    var anim = GetComponentInChildren<Animator>(true);
                    variant.rig.ApplyTo(
                        anim != null ? anim.transform : transform, anim);
                }

                var couple = r.GetComponentInParent<ModularSkeletonRig>();
                if (couple == null)
                {
                    // Plain character with no coupling on it yet: add one to
                    // the animator's object (or this one).
                    var anim   = r.GetComponentInParent<Animator>();
                    var target = anim != null ? anim.gameObject : gameObject;
                    couple = target.AddComponent<ModularSkeletonRig>();
                }
                // Records the renderer's bones so UseOriginalBones can restore them when a variant
                // carries no skeleton data.
                couple.Remember(r);

                if (variant.skeleton != null && variant.boneNames != null && variant.boneNames.Length > 0)
                {
                    r.bones = couple.Bones(variant.skeleton, variant.skeletonScale,
                        variant.boneNames, variant.rootBoneName, out var newRoot);
                    r.rootBone = newRoot;
                }
                else
                {
                    couple.UseOriginalBones(r);
                }

                if (variant.mesh != null)
                {
                    r.sharedMesh = variant.mesh;
                    // A new mesh brings its own stored bounds, so the fixed box is applied again.
                    ApplySafeBounds(r);
                }

                var mats = variant.GetMaterials(loadout.skin);
                if (mats != null) r.sharedMaterials = mats;

                // A variant without a mesh hides the slot rather than leaving the previous mesh
                // showing.
                r.enabled = variant.mesh != null;
            }
        }
    }
}
