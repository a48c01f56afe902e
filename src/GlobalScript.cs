using UnityEngine;

/// <summary>
/// The one place a played game's mode is stored across scene loads.
/// </summary>
public class GlobalScript : MonoBehaviour
{
    /// <summary>
    /// Static, so it survives scene loads without this component being in the scene.
    /// </summary>
    public static GameMode CurrentGameMode;

    // The name of the map scene currently being played.
    public static string CurrentMapScene;
}
