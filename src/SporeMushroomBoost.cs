using UnityEngine;

// Gives one bouncy mushroom its own bounce height.
[DisallowMultipleComponent]
public class SporeMushroomBoost : MonoBehaviour
{
    /// <summary>
    /// 1 gives a normal jump, and 3 bounces three times the normal jump height.
    /// </summary>
    [Tooltip("Bounce height for THIS mushroom, as a multiple of the player's normal jump height.")]
    [Range(1f, 5f)] public float heightMultiplier = 3f;
}
