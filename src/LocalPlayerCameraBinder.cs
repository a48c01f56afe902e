using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Keeps a CinemachineCamera locked onto this client's own player.
///
/// Why this exists, rather than pointing the camera at a transform in the
/// scene at edit time: on a networked game there is no single player object in
/// the scene - every client has its own copy spawned by Mirror, and each one
/// is owned by exactly one of them. A camera follow target therefore has to be
/// the *local* player's object specifically, and someone has to go read it
/// once that object has actually spawned.
///
/// Uses <see cref="PlayerController.Local"/> rather than scanning for
/// PlayerController components, so this cannot latch onto the wrong one while
/// several are alive.
/// </summary>
[RequireComponent(typeof(CinemachineCamera))]
public class LocalPlayerCameraBinder : MonoBehaviour
{
    [Tooltip("Optional. Defaults to the CinemachineCamera on this GameObject.")]
    [SerializeField] private CinemachineCamera cinemachineCamera;

    void Awake()
    {
        // Falls back to the required component, so a cleared field still resolves.
        if (cinemachineCamera == null) cinemachineCamera = GetComponent<CinemachineCamera>();
    }

    void Update()
    {
        // Polled rather than event-driven on purpose: nothing tells a
        // CinemachineCamera its follow target has been spawned, so retry until
        // it exists.
        PlayerController local = PlayerController.Local;
        // Compared with transform, yet Follow is set to playerCamLookTransform; when those differ
        // this check never matches and the targets are reassigned every frame.
        if (local != null && cinemachineCamera.Follow == local.transform) return;

        if (local != null)
        {
            // Follow and LookAt always point at the same look transform.
            cinemachineCamera.Follow = local.playerCamLookTransform;
            cinemachineCamera.LookAt = local.playerCamLookTransform;
        }
        else if (cinemachineCamera.Follow != null)
        {
            // Torn down cleanly (respawn, scene reload) rather than left
            // pointing at an object that no longer exists.
            cinemachineCamera.Follow = null;
            cinemachineCamera.LookAt = null;
        }
    }
}
