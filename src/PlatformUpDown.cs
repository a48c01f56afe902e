/*
 * Moves the object up and down on a sine wave between its starting position and `height` above it.
 * Start records that position and picks a random phase offset and speed, and Update sets the
 * absolute position from those each frame rather than adding steps, so the motion never drifts.
 */
using UnityEngine;

public class PlatformUpDown : MonoBehaviour
{
    [Header("Movement")]
    [Tooltip("How far the platform travels upward from its starting position (in world units).")]
    [SerializeField] private float height = 3f;
    public float Height { get { return height; } set { height = value; } }

    [Tooltip("Base speed of the up/down motion. Higher = faster.")]
    [SerializeField] private float speed = 2f;
    public float Speed { get { return speed; } set { speed = value; } }

    [Header("Randomness")]
    [Tooltip("Each platform offsets its cycle by a random amount of time within this range (in seconds), so they don't move in unison. Keep min at 1 or higher for at least a 1 second difference.")]
    [SerializeField] private float minTimeOffset = 1f;
    [SerializeField] private float maxTimeOffset = 4f;

    [Tooltip("Random +/- variation applied to speed on start, so platforms keep drifting apart instead of ever syncing back up. Set to 0 to disable.")]
    [SerializeField] private float speedVariation = 0.5f;

    private Vector3 startPosition;
    private float timeOffset;
    private float actualSpeed;

    void Start()
    {
        startPosition = transform.position;

        timeOffset = Random.Range(minTimeOffset, maxTimeOffset);

        // The 0.01 floor keeps a large variation from stopping or reversing the motion; speed 2
        // with variation 0.5 gives 1.5 to 2.5.
        actualSpeed = Mathf.Max(0.01f, speed + Random.Range(-speedVariation, speedVariation));
    }

    void Update()
    {
        // Sine's -1..1 is remapped to 0..1 and scaled, so the offset runs from 0 to height; with a
        // height of 3 it is 1.5 when the sine is 0.
        float yPos = (Mathf.Sin((Time.time + timeOffset) * actualSpeed) + 1f) * 0.5f * height;

        transform.position = startPosition + Vector3.up * yPos;
    }
}
