using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Modular part catalog for one character: every selectable part (hair, torso, glasses, hat...) with its
    /// own KIT of skins.
    ///
    /// A skin is a COMPLETE recolour of the whole simple part - ALL of its materials at once (body colour +
    /// lenses + frames + shade, or body + straps + buckle, whatever the part is made of), all sharing ONE
    /// atlas. So equipping a skin is a single material swap and can never mix skins or colours.
    ///
    /// This asset holds no scene references, so create and edit it in the Editor from the asset menu.
    /// </summary>
    [CreateAssetMenu(fileName = "AvatarCatalog", menuName = "VelvoDor/Avatar Catalog")]
    public class AvatarCatalog : ScriptableObject
    {
        [System.Serializable]
        public class Variant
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
                    // An out-of-range skin index falls back to the nearest end: with three skins,
                    // index 7 gives skins[2] and -1 gives skins[0].
                    return skins[Mathf.Clamp(skinIndex, 0, skins.Count - 1)];
                }
                // No skins at all yields null, which callers read as "keep whatever materials the
                // renderer has now".
                return null;
            }

            /// <summary>
            /// Every material for this part: the skin first, then the extras. Submesh i uses material i.
            /// </summary>
            public Material[] GetMaterials(int skinIndex)
            {
                Material skin = GetSkin(skinIndex);
                // Without a skin the extras are not returned either, so a part with extras but no
                // skins keeps its current materials.
                if (skin == null) return null;

                int extras = extraMaterials != null ? extraMaterials.Count : 0;
                // Slot 0 is the skin and the extras follow in order, so with two extras the array
                // is [skin, extra0, extra1] for submeshes 0, 1 and 2.
                Material[] materials = new Material[1 + extras];
                materials[0] = skin;
                for (int i = 0; i < extras; i++)
                {
                    materials[i + 1] = extraMaterials[i];
                }

                return materials;
            }
        }

        [System.Serializable]
        public class Slot
        {
            /// <summary>
            /// Slots are matched by this name, so renaming the GameObject on the avatar breaks the
            /// match.
            /// </summary>
            [Tooltip("Must match the renderer's GameObject name on the avatar (mesh_002 etc.).")]
            public string rendererName = "";

            public string slotName = "Slot";
            public List<Variant> variants = new List<Variant>();
        }

        public List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Skin indices are shared across all slots: skin i of the character means skins[i] on
        /// every variant.
        /// </summary>
        public List<string> skinNames = new List<string>();

        public int SlotCount { get { return slots == null ? 0 : slots.Count; } }
        public int SkinCount { get { return skinNames == null ? 0 : skinNames.Count; } }

        public Slot GetSlot(int i)
        {
            if (slots == null || i < 0 || i >= slots.Count) return null;
            return slots[i];
        }

        public Variant GetVariant(int slotIndex, int variantIndex)
        {
            Slot slot = GetSlot(slotIndex);
            if (slot == null || slot.variants == null || slot.variants.Count == 0) return null;
            // The variant index is clamped rather than rejected, so a stale index still resolves
            // to the first or last variant.
            return slot.variants[Mathf.Clamp(variantIndex, 0, slot.variants.Count - 1)];
        }

        public int VariantCount(int slotIndex)
        {
            Slot slot = GetSlot(slotIndex);
            return slot == null || slot.variants == null ? 0 : slot.variants.Count;
        }
    }
}
