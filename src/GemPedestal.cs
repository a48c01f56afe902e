/*
 * Makes a sphere trigger into a one-shot gem socket. While a tagged player overlaps it, each
 * trigger call asks the quest whether the gem is held. On the first success it places the gem,
 * plays the effect and sound, and starts a coroutine that scales up the hidden seated gem before
 * growing the bridge. Without the gem it shows only a throttled hint.
 */
using System.Collections;
using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// A gem socket: stand on it while holding the gem and it seats the gem and raises its
/// bridge. Entering with no gem toasts what's missing instead.
/// </summary>
public class GemPedestal : MonoBehaviour
{
    [Tooltip("The gem shown in the socket once placed (a copy of the pickup, hidden until then).")]
    public GameObject seatedGem;
    public VineBridge bridge;
    public string playerTag = "Player";
    public float triggerRadius = 2.2f;
    public GameObject placeFX;
    public float placeFXScale = 1f;
    public string placeSfx = "powerup";
    public float glowRiseSeconds = 1.2f;

    bool _done;

    void Awake()
    {
        var col = GetComponent<SphereCollider>();
        if (col == null) col = gameObject.AddComponent<SphereCollider>();
        col.isTrigger = true;
        // Dividing by the x scale makes the world radius equal triggerRadius; at scale 2 the local
        // radius is 1.1.
        col.radius = triggerRadius / Mathf.Max(0.001f, transform.lossyScale.x);
        var body = GetComponent<Rigidbody>();
        if (body == null) body = gameObject.AddComponent<Rigidbody>();
        // A kinematic body lets this trigger raise events without the pedestal being pushed or
        // falling.
        body.isKinematic = true;
        body.useGravity = false;
        if (seatedGem) seatedGem.SetActive(false);
    }

    void OnTriggerEnter(Collider other) => TryPlace(other);
    void OnTriggerStay(Collider other) => TryPlace(other);

    void TryPlace(Collider other)
    {
        if (_done || !other.CompareTag(playerTag)) return;
        var quest = PondQuest.Instance;
        if (quest == null) return;
        if (!quest.HasGem)
        {
            // Stay fires every physics step, so the hint shows only when a call lands on a frame
            // divisible by 90, about every 1.5 s at 60 fps.
            if (Time.frameCount % 90 == 0) quest.Toast("There is a socket here. It wants a gem.");
            return;
        }
        // This is set before the effects so later Stay calls during the same overlap return at
        // once.
        _done = true;
        quest.PlaceGem();
        if (placeFX)
        {
            var fx = Object.Instantiate(placeFX, transform.position, Quaternion.identity);
            fx.transform.localScale = Vector3.one * placeFXScale;
            Object.Destroy(fx, 6f);
        }
        if (!string.IsNullOrEmpty(placeSfx))
        {
            var am = AudioManager.Instance;
            if (am != null) am.PlaySfx(placeSfx);
        }
        StartCoroutine(Seat());
    }

    IEnumerator Seat()
    {
        if (seatedGem)
        {
            seatedGem.SetActive(true);
            // rise into the socket and glow up over glowRiseSeconds
            Vector3 full = seatedGem.transform.localScale;
            // The gem starts at 20% of its authored scale and eases to full with SmoothStep; the
            // assignment after the loop lands exactly on the authored scale.
            seatedGem.transform.localScale = full * 0.2f;
            float t = 0f;
            while (t < glowRiseSeconds)
            {
                t += Time.deltaTime;
                float s = Mathf.SmoothStep(0f, 1f, t / glowRiseSeconds);
                seatedGem.transform.localScale = full * Mathf.Lerp(0.2f, 1f, s);
                yield return null;
            }
            seatedGem.transform.localScale = full;
        }
        // The bridge grows after the gem finishes scaling, or at once when no seated gem is set.
        if (bridge) bridge.Grow();
    }
}
