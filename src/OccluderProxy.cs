using UnityEngine;

/// <summary>
/// Hides its own mesh renderer on wake.
/// </summary>
[RequireComponent(typeof(MeshRenderer))]
public class OccluderProxy : MonoBehaviour
{
    void Awake()
    {
        // Only the renderer is turned off; the object and any other components stay active.
        GetComponent<MeshRenderer>().enabled = false;
    }
}
