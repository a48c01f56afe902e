using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// One interchangeable mesh for a slot, with its skins and, for parts from another character, the
    /// skeleton it rides on.
    /// </summary>
    [Serializable]
    public class AvatarVariant
    {
        public string displayName = "Variant";

        public Mesh mesh;

        [Tooltip("Skeleton this part brings (set on TORSO variants): the rig takes these proportions " +
                 "so the character's own body renders exactly as modelled.")]
        public AvatarRigProfile rig;

        [Tooltip("For parts from another character: that character's FBX. The part keeps its ORIGINAL " +
                 "skinning on that character's own skeleton.")]
        public GameObject skeleton;

        public List<Material> skins = new List<Material>();

        [Tooltip("Materials for extra submeshes, e.g. a belt merged into the torso or a face on a " +
                 "head. Shared by every skin.")]
        public List<Material> extraMaterials = new List<Material>();

        public float skeletonScale = 1f;
        public string[] boneNames;
        public string rootBoneName;

        public Material GetSkin(int skinIndex)
        {
            if (skins != null && skins.Count > 0)
            {
                // Clamped like the catalog's skins: with two skins, index 5 picks skins[1].
                return skins[Mathf.Clamp(skinIndex, 0, skins.Count - 1)];
            }
            return null;
        }

        /// <summary>
        /// Every material for this part: the skin first, then the extras. Submesh i uses material i.
        /// </summary>
        public Material[] GetMaterials(int skinIndex)
        {
            Material skin = GetSkin(skinIndex);
            if (skin == null) return null;

            int extras = extraMaterials != null ? extraMaterials.Count : 0;
            // Material i goes to submesh i: the skin on submesh 0, then the extras in list order.
            Material[] materials = new Material[1 + extras];
            materials[0] = skin;
            for (int i = 0; i < extras; i++)
            {
                materials[i + 1] = extraMaterials[i];
            }

            return materials;
        }
    }

    /// <summary>
    /// One segment of the modular avatar: a named part with its renderer (on the scene instance), its own
    /// list of interchangeable meshes, and its own memory of which one is active.
    /// </summary>
    [Serializable]
    public class AvatarSlot
    {
        public string slotName = "Slot";

        public SkinnedMeshRenderer target;

        public List<AvatarVariant> variants = new List<AvatarVariant>();

        /// <summary>
        /// Not validated when set, so Current returns null for any index outside the variant list.
        /// </summary>
        [SerializeField] private int currentIndex;

        public int CurrentIndex { get { return currentIndex; } set { currentIndex = value; } }
        public int VariantCount { get { return variants == null ? 0 : variants.Count; } }

        public AvatarVariant Current
        {
            get
            {
                if (variants == null || currentIndex < 0 || currentIndex >= variants.Count) return null;
                return variants[currentIndex];
            }
        }
    }

    /// <summary>
    /// The modular avatar: several parts (torso, hair, glasses...), each with its own variants, switched and
    /// previewed independently. Each part is its own SkinnedMeshRenderer, so swapping a part rebinds the new
    /// mesh to a skeleton.
    ///
    /// Wire it once in the scene: drag each SkinnedMeshRenderer into its slot's "target", fill in the
    /// slots' variants, then drive it through the actions below. No UI component or input handling lives
    /// here - the Canvas buttons or a keyboard all just call the same methods.
    /// </summary>
    [DisallowMultipleComponent]
    public class AvatarCustomManager : MonoBehaviour
    {
        [Header("Slots")]
        [SerializeField] private List<AvatarSlot> slots = new List<AvatarSlot>();

        [Header("Skins")]
        [SerializeField] private List<string> skinNames = new List<string>();

        [Header("Behaviour")]
        [SerializeField] private bool applyOnStart = true;
        [SerializeField] private bool persistSelection = true;

        /// <summary>
        /// Each slot is saved under this prefix plus its slotName, so two slots with the same name
        /// overwrite each other's saved choice.
        /// </summary>
        [SerializeField] private string saveKeyPrefix = "VelvoDor.Avatar.";

        public int SlotCount { get { return slots == null ? 0 : slots.Count; } }

        public AvatarSlot GetSlot(int index)
        {
            if (slots == null || index < 0 || index >= slots.Count) return null;
            return slots[index];
        }

        public string GetSlotName(int index)
        {
            AvatarSlot slot = GetSlot(index);
            return slot == null ? string.Empty : slot.slotName;
        }

        public string GetVariantName(int index)
        {
            AvatarSlot slot = GetSlot(index);
            if (slot == null) return string.Empty;
            AvatarVariant variant = slot.Current;
            return variant == null ? "None" : variant.displayName;
        }

        public int GetVariantIndex(int index)
        {
            AvatarSlot slot = GetSlot(index);
            return slot == null ? 0 : slot.CurrentIndex;
        }

        public int GetVariantCount(int index)
        {
            AvatarSlot slot = GetSlot(index);
            return slot == null ? 0 : slot.VariantCount;
        }

        /// <summary>Fires after a slot's variant has been applied, with that slot's index.</summary>
        public event Action<int> SlotChanged;

        private void Start()
        {
            // Load runs before ApplyAll so the first applied look is the saved one rather than the
            // Inspector defaults.
            if (persistSelection) Load();
            if (applyOnStart) ApplyAll();
        }

        /// <summary>
        /// Applies every slot's current variant to its renderer (mesh + colour).
        /// </summary>
        public void ApplyAll()
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                Apply(slotIndex);
            }
        }

        /// <summary>
        /// Applies one slot's current variant to its renderer: visibility, mesh, skeleton and material.
        /// </summary>
        public void Apply(int slotIndex)
        {
            AvatarSlot slot = GetSlot(slotIndex);
            if (slot == null || slot.target == null) return;

            AvatarVariant variant = slot.Current;
            if (variant == null) return;

            SkinnedMeshRenderer target = slot.target;

            // Rig FIRST: characters of different sizes share one body, so the skeleton this part brings
            // sets the proportions.
            if (variant.rig != null)
            {
                Animator anim = target.GetComponentInParent<Animator>();
                // Without an Animator the rig is applied to the renderer's scene root instead.
                variant.rig.ApplyTo(anim != null ? anim.transform : target.transform.root, anim);
            }

            // A part from another character keeps its original skinning: its bones come from that
            // character's own skeleton, provided through the rig on the animator's object.
            ModularSkeletonRig rig = target.GetComponentInParent<ModularSkeletonRig>();
            if (rig == null)
            {
                Animator animator = target.GetComponentInParent<Animator>();
                GameObject rigHost = animator != null ? animator.gameObject : target.transform.root.gameObject;
                // The rig is created on first use and then found again by later calls, so all
                // parts under one Animator share a single rig.
                rig = rigHost.AddComponent<ModularSkeletonRig>();
            }

            // Called before any rebinding, so the renderer's own bones are recorded while they are
            // still the originals.
            rig.Remember(target);

            // A foreign skeleton is used only when both the FBX and its bone names are set;
            // otherwise the host's original bones are restored.
            if (variant.skeleton != null && variant.boneNames != null && variant.boneNames.Length > 0)
            {
                Transform source;
                target.bones = rig.Bones(
                    variant.skeleton, variant.skeletonScale, variant.boneNames, variant.rootBoneName, out source);
                target.rootBone = source;
            }
            else
            {
                // Only for sources that share the host's EXACT skeleton: the same bones can serve two
                // renderers safely.
                rig.UseOriginalBones(target);
            }

            // The bones and root bone are read back here and set again after the mesh and
            // materials change, so the new sharedMesh stays bound to the skeleton chosen above.
            Transform[] bones = target.bones;
            Transform rootBone = target.rootBone;

            target.sharedMesh = variant.mesh;

            // The part's skin plus its extras when it has a skin; otherwise its current materials stay.
            Material[] materials = variant.GetMaterials(skinIndex);
            if (materials != null)
            {
                target.sharedMaterials = materials;
            }

            target.bones = bones;
            target.rootBone = rootBone;

            // A variant with no mesh hides the part, which lets a slot offer "nothing equipped".
            target.enabled = variant.mesh != null;

            if (SlotChanged != null) SlotChanged(slotIndex);
        }

        /// <summary>
        /// Advances one slot to the next variant, wrapping to the first after the last.
        /// </summary>
        public void Next(int slotIndex) { Step(slotIndex, 1); }

        /// <summary>
        /// Moves one slot back to the previous variant, wrapping to the last from the first.
        /// </summary>
        public void Previous(int slotIndex) { Step(slotIndex, -1); }

        /// <summary>
        /// Moves one slot by the given number of variants (can be negative), wrapping both ways.
        /// </summary>
        public void Step(int slotIndex, int direction)
        {
            AvatarSlot slot = GetSlot(slotIndex);
            if (slot == null) return;

            int count = slot.VariantCount;
            if (count <= 0) return;

            int index = slot.CurrentIndex + direction;
            // The double modulo keeps the result in 0..count-1 for negative steps too: with count
            // 3, 0 + (-1) gives 2.
            index = ((index % count) + count) % count;

            slot.CurrentIndex = index;
            Apply(slotIndex);

            if (persistSelection) Save();
        }

        /// <summary>
        /// Sets one slot directly to a variant index, clamped to what exists.
        /// </summary>
        public void SetVariant(int slotIndex, int variantIndex)
        {
            AvatarSlot slot = GetSlot(slotIndex);
            if (slot == null || slot.VariantCount == 0) return;

            slot.CurrentIndex = Mathf.Clamp(variantIndex, 0, slot.VariantCount - 1);
            Apply(slotIndex);

            if (persistSelection) Save();
        }

        /// <summary>
        /// Set every slot to the same variant index (clamped per slot) - a whole-character equivalent
        /// to everyone swapping at once.
        /// </summary>
        public void SetAllToVariant(int variantIndex)
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                // Every slot is applied without checking for a null entry, unlike GetSlot.
                AvatarSlot slot = slots[slotIndex];
                if (slot.VariantCount == 0) continue;

                slot.CurrentIndex = Mathf.Clamp(variantIndex, 0, slot.VariantCount - 1);
                Apply(slotIndex);
            }

            if (persistSelection) Save();
        }

        /// <summary>
        /// Picks a random variant for every slot independently - handy for a quick "surprise me" preview.
        /// </summary>
        public void Randomize()
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                AvatarSlot slot = slots[slotIndex];
                if (slot.VariantCount == 0) continue;

                // Range with int arguments excludes the upper bound, so the result is always a
                // valid index.
                slot.CurrentIndex = UnityEngine.Random.Range(0, slot.VariantCount);
                Apply(slotIndex);
            }

            if (persistSelection) Save();
        }

        public void Save()
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                // One PlayerPrefs write per slot, plus the skin index under the reserved key
                // "__skin".
                PlayerPrefs.SetInt(saveKeyPrefix + slots[slotIndex].slotName, slots[slotIndex].CurrentIndex);
            }
            PlayerPrefs.SetInt(saveKeyPrefix + "__skin", skinIndex);

            PlayerPrefs.Save();
        }

        public void Load()
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                string key = saveKeyPrefix + slots[slotIndex].slotName;
                if (!PlayerPrefs.HasKey(key)) continue;

                int saved = PlayerPrefs.GetInt(key);
                // A saved index is clamped to the variants that exist now, so a shorter list still
                // loads.
                if (slots[slotIndex].VariantCount > 0)
                {
                    slots[slotIndex].CurrentIndex = Mathf.Clamp(saved, 0, slots[slotIndex].VariantCount - 1);
                }
            }

            // The skin is restored only when skin names exist, clamped to their count.
            if (PlayerPrefs.HasKey(saveKeyPrefix + "__skin") && SkinCount > 0)
            {
                skinIndex = Mathf.Clamp(PlayerPrefs.GetInt(saveKeyPrefix + "__skin"), 0, SkinCount - 1);
            }
        }

        /// <summary>Erases the saved slot choices, so the next Load finds none of them.</summary>
        public void ClearSaved()
        {
            for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
            {
                PlayerPrefs.DeleteKey(saveKeyPrefix + slots[slotIndex].slotName);
            }
            PlayerPrefs.Save();
        }

        [SerializeField]
        private int skinIndex;

        public int SkinCount { get { return skinNames == null ? 0 : skinNames.Count; } }
        public int SkinIndex { get { return skinIndex; } }

        /// <summary>NAME of the active skin ("" when no skin names are set).</summary>
        public string CurrentSkinName
        {
            get
            {
                return skinNames == null || skinNames.Count == 0
                    ? string.Empty
                    : skinNames[Mathf.Clamp(skinIndex, 0, skinNames.Count - 1)];
            }
        }

        public void NextSkin() { StepSkin(1); }
        public void PreviousSkin() { StepSkin(-1); }

        public void StepSkin(int direction)
        {
            int count = SkinCount;
            if (count <= 0) return;

            int index = skinIndex + direction;
            // Wraps both ways, as in Step: with four skins, skin 3 + 1 gives 0.
            skinIndex = ((index % count) + count) % count;

            // Every slot is reapplied because a skin recolours the whole character.
            ApplyAll();

            if (persistSelection) Save();
        }

        public void SetSkin(int index)
        {
            if (SkinCount <= 0) return;

            skinIndex = Mathf.Clamp(index, 0, SkinCount - 1);
            ApplyAll();

            if (persistSelection) Save();
        }
    }
}
