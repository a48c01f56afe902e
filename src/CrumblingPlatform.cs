/*
 * Crumbles the platform once the local player comes near, then rebuilds it. Update checks distance
 * each frame and starts one coroutine that shakes the platform with growing jitter, disables its
 * colliders and flings every renderer's transform as debris under simple gravity for three
 * seconds. The coroutine then hides the pieces, waits respawnTime and restores every cached local
 * pose. The _crumbling and _broken flags stop Update from starting a second sequence while one is
 * running.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Platform that crumbles when player walks on it. Attach to platform GameObject.
/// </summary>
public class CrumblingPlatform : MonoBehaviour
{
    [Header("Detection")]
    [SerializeField] private float detectRadius = 2f;
    [SerializeField] private string playerTag = "Player";
    
    [Header("Timing")]
    [SerializeField] private float shakeTime = 2f;
    [SerializeField] private float shakeIntensity = 0.1f;
    [SerializeField] private float respawnTime = 6f;
    
    [Header("Break")]
    [SerializeField] private float breakForce = 4f;
    [SerializeField] private float gravity = 18f;
    
    [Header("Warning")]
    [SerializeField] private Color warningTint = new Color(1f, 0.5f, 0.2f, 1f);

    /// <summary>
    /// Both the shake offset and the respawn reset use this position, so any runtime move of the
    /// platform is overwritten.
    /// </summary>
    private Vector3 _originalPos;
    /// <summary>
    /// These arrays are cached once in Awake, so children added later are neither hidden nor
    /// restored.
    /// </summary>
    private Collider[] _colliders;
    private Renderer[] _renderers;

    /// <summary>
    /// Rest pose is stored locally for restoring; velocity and spin are set fresh at each break.
    /// </summary>
    private class Piece
    {
        public Transform tr;
        public Vector3 localPos;
        public Quaternion localRot;
        public Vector3 velocity;
        public Vector3 spin;
    }
    private System.Collections.Generic.List<Piece> _pieces = new System.Collections.Generic.List<Piece>();
    private bool _crumbling = false;
    private bool _broken = false;

    void Awake()
    {
        _originalPos = transform.position;
        _colliders = GetComponentsInChildren<Collider>();
        _renderers = GetComponentsInChildren<Renderer>();

        // Register the renderers as the break-apart pieces.
        foreach (Renderer r in _renderers)
        {
            // If the root itself has a renderer, the root transform becomes a piece too and moves
            // as debris.
            _pieces.Add(new Piece
            {
                tr = r.transform,
                localPos = r.transform.localPosition,
                localRot = r.transform.localRotation,
            });
        }
    }

    void Update()
    {
        if (_crumbling || _broken) return;

        // Check if local player is on platform
        PlayerController player = PlayerController.Local;
        if (player == null) return;

        float dist = Vector3.Distance(player.transform.position, transform.position);
        // The radius is measured from the pivot and the player may be at most 0.5 below it.
        // Example: with radius 2, a player 1.9 away at the same height triggers the collapse.
        if (dist <= detectRadius && player.transform.position.y >= transform.position.y - 0.5f)
        {
            StartCoroutine(CrumbleSequence());
        }
    }

    IEnumerator CrumbleSequence()
    {
        _crumbling = true;

        TELVOVIO.Audio.GameplayAudio.PlayAt("platform_rattle", transform.position);

        // Shake
        float timer = 0f;
        while (timer < shakeTime)
        {
            // Jitter grows linearly over the shake, and vertical jitter is 30% of horizontal.
            // Example: at 1 s of 2 with intensity 0.1, horizontal jitter is ±0.05 and vertical
            // ±0.015.
            float shake = shakeIntensity * (timer / shakeTime);
            transform.position = _originalPos + new Vector3(
                Random.Range(-shake, shake),
                Random.Range(-shake * 0.3f, shake * 0.3f),
                Random.Range(-shake, shake)
            );
            timer += Time.deltaTime;
            yield return null;
        }

        // Break!
        _broken = true;
        // Colliders go off at the break so the player drops while the debris animates.
        foreach (Collider c in _colliders) c.enabled = false;

        // Debris flies outward/upward with spin.
        TELVOVIO.Audio.GameplayAudio.PlayAt("platform_crumble", transform.position);

        foreach (Piece p in _pieces)
        {
            Vector3 outward = (p.tr.position - transform.position);
            // The random upward bias of 0.3–1 makes pieces tend upward. A piece at the pivot has a
            // zero outward vector and moves only by the random part.
            Vector3 dir = outward.normalized + new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(0.3f, 1f), Random.Range(-0.5f, 0.5f));
            // Speed is 0.5–1.5× breakForce (2–6 with 4); spin is up to 200°/s.
            p.velocity = dir.normalized * breakForce * Random.Range(0.5f, 1.5f);
            p.spin = Random.insideUnitSphere * 200f;
        }

        // Fall animation
        float fall = 0f;
        // The debris falls for a fixed three seconds regardless of speed.
        while (fall < 3f)
        {
            foreach (Piece p in _pieces)
            {
                if (p.tr == null) continue;
                // Gravity is integrated step by step per frame, and the spin is applied in each
                // piece's local frame.
                p.velocity.y -= gravity * Time.deltaTime;
                p.tr.position += p.velocity * Time.deltaTime;
                p.tr.rotation *= Quaternion.Euler(p.spin * Time.deltaTime);
            }
            fall += Time.deltaTime;
            yield return null;
        }

        // Hide until respawn.
        foreach (Renderer r in _renderers) if (r) r.enabled = false;

        // The full cycle lasts about shakeTime + 3 + respawnTime seconds.
        yield return new WaitForSeconds(respawnTime);

        // Reconstruct.
        transform.position = _originalPos;
        foreach (Piece p in _pieces)
        {
            if (p.tr == null) continue;
            p.tr.localPosition = p.localPos;
            p.tr.localRotation = p.localRot;
        }
        foreach (Renderer r in _renderers) if (r) r.enabled = true;
        foreach (Collider c in _colliders) c.enabled = true;

        TELVOVIO.Audio.GameplayAudio.PlayAt("platform_appear", transform.position);
        // The flags are cleared last, so a player still in range triggers the next collapse on the
        // following frame.
        _crumbling = false;
        _broken = false;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.5f, 0f, 0.3f);
        Gizmos.DrawWireSphere(transform.position, detectRadius);
    }
}
