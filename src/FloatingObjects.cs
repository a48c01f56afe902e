/*
 * Bobs an object in a sine wave around where it stood at Awake by writing its transform every
 * frame, with an optional random phase so that copies drift apart.
 */
using UnityEngine;

public class FloatingObjects : MonoBehaviour
{
    [SerializeField, Min(0f)] private float floatHeight = 0.25f;
    [SerializeField, Min(0f)] private float floatSpeed = 1f;
    [SerializeField] private bool randomizeStartOffset = true;
    private Vector3 startWorldPosition;
    private float timeOffset;

    private void Awake()
    {
        startWorldPosition = transform.position;
        timeOffset = randomizeStartOffset ? UnityEngine.Random.Range(0f, Mathf.PI * 2f) : 0f;
    }

    private void Update()
    {
        // The wave is computed from Time.time rather than accumulated, so a slow frame skips ahead
        // along the wave instead of stretching it.
        float offsetY = Mathf.Sin(Time.time * floatSpeed + timeOffset) * floatHeight;
        transform.position = startWorldPosition + Vector3.up * offsetY;
    }

    /// <summary>Call after teleporting this object so future motion is relative to the new spot.</summary>
    public void ResetFloatingOrigin()
    {
        startWorldPosition = transform.position;
    }
}
