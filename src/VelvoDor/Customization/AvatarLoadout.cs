/*
 * Packs an outfit of six variant indices plus a skin preset into one int and back, and builds one
 * from saved preferences. Pack and Unpack share one bit layout, and FromPrefs clamps each stored
 * value to what the catalog actually offers.
 */
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// An outfit as a single int: 6 x 4-bit variant nibbles (bits 0-23) plus a
    /// 4-bit skin preset (bits 24-27).
    /// </summary>
    public struct AvatarLoadout
    {
        public const int Slots = 6;
        public const int Bits  = 4;
        /// <summary>
        /// Max is 15, both the largest index a 4-bit field holds and the mask for one field.
        /// </summary>
        public const int Max   = (1 << Bits) - 1;

        public int[] variants;   // per slot: ACTIVE variant index
        public int   skin;

        public static AvatarLoadout Default() =>
            new AvatarLoadout { variants = new int[Slots], skin = 0 };

        public int Pack()
        {
            int v = 0;
            for (int i = 0; i < Slots; i++)
            {
                // Clamping keeps a value inside its own nibble, so slot 2 at variant 5 adds 5 << 8
                // = 0x500; missing slots pack as 0.
                int n = variants != null && i < variants.Length ? Mathf.Clamp(variants[i], 0, Max) : 0;
                v |= (n & Max) << (i * Bits);
            }
            v |= (Mathf.Clamp(skin, 0, Max) & Max) << (Slots * Bits);
            return v;
        }

        public static AvatarLoadout Unpack(int packed)
        {
            var l = Default();
            for (int i = 0; i < Slots; i++)
                l.variants[i] = (packed >> (i * Bits)) & Max;
            l.skin = (packed >> (Slots * Bits)) & Max;
            return l;
        }

        public static AvatarLoadout FromPrefs(AvatarCatalog catalog, string prefix = "VelvoDor.Avatar.")
        {
            var l = Default();
            if (catalog == null) return l;

            for (int i = 0; i < Slots && i < catalog.SlotCount; i++)
            {
                var key = prefix + catalog.GetSlot(i).slotName;
                if (PlayerPrefs.HasKey(key))
                {
                    int count = catalog.VariantCount(i);
                    // A slot with no variants keeps the default 0.
                    if (count > 0) l.variants[i] = Mathf.Clamp(PlayerPrefs.GetInt(key), 0, count - 1);
                }
            }

            var sk = prefix + "__skin";
            if (PlayerPrefs.HasKey(sk))
                l.skin = Mathf.Clamp(PlayerPrefs.GetInt(sk), 0, Mathf.Max(0, catalog.SkinCount - 1));

            return l;
        }
    }
}
