using System.Reflection;
using UnityEngine;

/// <summary>
/// The runner's climbing rules as other components see them. The climbing itself lives in
/// PlayerController (its climbable mask, the Sticky Gloves walls); this component beside it is
/// the handle WallClimbSystem widens and restores, so <see cref="climbableLayer"/> reads and
/// writes the PlayerController's own climbable layers.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerController))]
public class PlayerTraversalController : MonoBehaviour
{
    // PlayerController keeps the mask as a serialized private field; it is the one the climb
    // probes read, so it is the one changed here.
    static readonly FieldInfo ClimbableMaskField =
        typeof(PlayerController).GetField("climbableMask", BindingFlags.Instance | BindingFlags.NonPublic);

    PlayerController _controller;

    PlayerController Controller => _controller != null ? _controller : (_controller = GetComponent<PlayerController>());

    /// <summary>Layers the runner may start a climb against.</summary>
    public LayerMask climbableLayer
    {
        get => Controller != null ? (LayerMask)ClimbableMaskField.GetValue(Controller) : default;
        set { if (Controller != null) ClimbableMaskField.SetValue(Controller, value); }
    }
}
