/*
 * Publishes the player's position and a fade radius to shaders through one global vector,
 * _CloudPlayerPos, with xyz as the position and w as the radius. It runs in LateUpdate in play
 * mode and also in the editor unless applyInEditMode is off. A zero vector stands for no fade.
 */
using UnityEngine;

[ExecuteAlways]
public class VolumetricCloudController : MonoBehaviour
{
    [Header("Player Fade")]
    [Tooltip("Tag used to find the player.")]
    public string playerTag = "Player";

    [Tooltip("Player transform. Auto-found by tag if left empty.")]
    public Transform player;

    [Tooltip("Radius (world units) of the hole the player opens in the cloud. 0 disables it.")]
    public float playerFadeRadius = 14f;

    [Tooltip("Also apply the fade in the Scene view / edit mode.")]
    public bool applyInEditMode = true;

    private static readonly int PlayerPosId = Shader.PropertyToID("_CloudPlayerPos");

    void OnEnable()
    {
        // Enabling or disabling clears the vector so no earlier position lingers.
        Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
    }

    void OnDisable()
    {
        Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
    }

    void LateUpdate()
    {
        if (!Application.isPlaying && !applyInEditMode)
            return;

        // While no player is assigned, the tag is searched every LateUpdate until one is found.
        if (player == null && !string.IsNullOrEmpty(playerTag))
        {
            var go = GameObject.FindGameObjectWithTag(playerTag);
            if (go != null) player = go.transform;
        }

        if (player == null || playerFadeRadius <= 0f)
        {
            Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
            return;
        }

        Vector3 p = player.position;
        Shader.SetGlobalVector(PlayerPosId, new Vector4(p.x, p.y, p.z, playerFadeRadius));
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
        // The unit cube drawn in local space shows the object's scaled bounds.
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawWireCube(Vector3.zero, Vector3.one);

        if (player != null && playerFadeRadius > 0f)
        {
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(1f, 0.7f, 0.2f, 0.8f);
            Gizmos.DrawWireSphere(player.position, playerFadeRadius);
        }
    }
}
