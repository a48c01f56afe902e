using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mushroom cap the player can hop across. Landing on one puts the PlayerController into
/// mushroom traversal: it glides to <see cref="Center"/>, waits for an 8-way stick choice and
/// hops to the next pad found in <see cref="All"/> (or to plain ground that way).
/// </summary>
[DisallowMultipleComponent]
public class MushroomPad : MonoBehaviour
{
    public static readonly List<MushroomPad> All = new List<MushroomPad>();

    Collider _col;

    /// <summary>The world point a hop lands on: the top centre of the cap.</summary>
    public Vector3 Center
    {
        get
        {
            if (_col == null) _col = GetComponentInChildren<Collider>();
            if (_col == null) return transform.position;
            Bounds b = _col.bounds;
            return new Vector3(b.center.x, b.max.y, b.center.z);
        }
    }

    void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    void OnDisable()
    {
        All.Remove(this);
    }
}
