// Builds scene objects as the Unity player would load them; see Scenes.cs.
using UnityEngine;

public static partial class MatchScene
{
    public static void Build()
    {
    }
}
