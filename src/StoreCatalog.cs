using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One store tab's items, in card order. An entry without an item id is a
/// placeholder: its card shows, but nothing can be bought from it.
/// </summary>
[CreateAssetMenu(menuName = "Store/Catalog", fileName = "StoreCatalog")]
public class StoreCatalog : ScriptableObject
{
    [Serializable]
    public class Entry
    {
        [Tooltip("What the store sells: GlueGloves, DoubleJumpShoes, Dash, InvisibleCloak, StaminaJuice. Empty: a placeholder card.")]
        public string itemId;

        [Tooltip("Price in coins.")]
        public int price;

        public bool IsPlaceholder => string.IsNullOrEmpty(itemId);
    }

    public List<Entry> entries = new List<Entry>();
}
