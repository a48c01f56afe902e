using TELVOVIO.Audio;
using UnityEngine;

// An object in the pond that you pick up simply by walking into it (no prompt).
//
// Two kinds, chosen in the inspector. Touching it tells PondQuest exactly once.

public class PondPickup : MonoBehaviour
{
    public enum Kind { BoatKey, Gem }
    public Kind kind;

    public string playerTag = "Player";
    public float triggerRadius = 1.6f;

    [Header("Idle motion")]
    public float spinSpeed = 40f;
    public float bobHeight = 0.15f;
    public float bobSpeed = 1.6f;

    [Header("When taken")]
    public Transform takenHome;     // parent it tucks under once taken; without one it is hidden
    public GameObject takeFX;       // an effect to spawn as you take it (optional)
    public float takeFXScale = 1f;  // sized to the pickup

    public string takeSfx = "coin";   // SFX to play as you take it; empty = silent

    private Vector3 _base;
    private bool _taken;

    void Awake()
    {
        _base = transform.position;
        var col = GetComponent<SphereCollider>();
        if (col == null) col = gameObject.AddComponent<SphereCollider>();
        col.isTrigger = true;
        // The radius is given in world units, so divide by the object's scale to keep the
        // reach the same however small or large the mesh is.
        float ls = Mathf.Max(0.001f, transform.lossyScale.x);
        col.radius = triggerRadius / ls;
        var rb = GetComponent<Rigidbody>();
        if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
        // A kinematic body with no gravity lets the trigger raise its events while the pickup is
        // moved by script.
        rb.isKinematic = true; rb.useGravity = false;
    }

    void Update()
    {
        if (_taken) return;
        transform.Rotate(0f, spinSpeed * Time.deltaTime, 0f, Space.World);
        transform.position = _base + Vector3.up * (Mathf.Sin(Time.time * bobSpeed) * bobHeight);
    }

    void OnTriggerEnter(Collider other)
    {
        // The taken flag keeps a second collider or a second overlap in the same step from
        // counting twice.
        if (_taken || !other.CompareTag(playerTag)) return;
        var q = PondQuest.Instance;
        // Without a quest the pickup is left untaken, so it can still be picked up later.
        if (q == null) { Debug.LogWarning("[PondPickup] No PondQuest in scene.", this); return; }

        // The flag is set before the quest is told, so a re-entry caused during that call is
        // ignored.
        _taken = true;
        if (kind == Kind.BoatKey) q.GiveBoatKey(); else q.GiveGem();

        if (takeFX)
        {
            var fx = Instantiate(takeFX, transform.position, Quaternion.identity);
            fx.transform.localScale = Vector3.one * takeFXScale;   // keep it in proportion to this pickup
            // The effect is destroyed after 5 seconds whether or not it has finished.
            Destroy(fx, 5f);
        }
        if (!string.IsNullOrEmpty(takeSfx))
        {
            var audio = AudioManager.Instance;
            if (audio != null) audio.PlaySfx(takeSfx);
        }
        // switch off colliders, so it can't be walked into again while it's riding along
        foreach (var c in GetComponents<Collider>()) c.enabled = false;

        if (takenHome)
        {
            // Parenting with false keeps local values, so the pose is reset to sit exactly at the
            // home's origin.
            transform.SetParent(takenHome, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
        else gameObject.SetActive(false);
    }
}
