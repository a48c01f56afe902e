using UnityEngine;

// CoinTracker — collected-coin count.
public static class CoinTracker
{
    public static int Count { get; private set; }
    public static event System.Action<int> Changed;

    /// <summary>
    /// Count is not clamped; a negative n lowers it, and listeners get the new total.
    /// </summary>
    public static void Add(int n)
    {
        Count += n;
        Changed?.Invoke(Count);
    }

    public static void Reset()
    {
        Count = 0;
        Changed?.Invoke(Count);
    }
}

// MapCoin — collectible on maps: spins + bobs in place, pops with a Cartoon FX sparkle
// when the local player touches it.
[RequireComponent(typeof(Collider))]
public class MapCoin : MonoBehaviour
{
    [SerializeField] int value = 1;
    [Tooltip("One-shot effect spawned where the coin was collected (Cartoon FX prefab).")]
    [SerializeField] GameObject pickupVfx;
    [SerializeField] float pickupVfxScale = 0.7f;
    [SerializeField] float spinSpeed = 140f;       // degrees/sec
    [SerializeField] float bobAmplitude = 0.12f;   // metres
    [SerializeField] float bobFrequency = 2.2f;    // cycles/sec
    public int Value => value;

    Vector3 _basePos;
    float _phase;
    bool _taken;
    // When the material has its own spin property, the shader spins the coin and the
    // script stays disabled.
    static readonly int SpinSpeedId = Shader.PropertyToID("_SpinSpeed");

    // Combo multiplier: consecutive pickups within 1s of each other bump the pitch a
    // little.
    static float _lastPickupTime = -10f;
    static int _combo;

    void Awake()
    {
        _basePos = transform.localPosition;
        // Random start phase in roughly 0 to 2π radians.
        _phase = Random.value * 6.28f; // not all coins bob in sync
        GetComponent<Collider>().isTrigger = true;
        var renderer = GetComponentInChildren<Renderer>();
        // Disabling the component stops Update only; the trigger still works, since OnTriggerEnter
        // runs on disabled behaviours.
        if (renderer != null && renderer.sharedMaterial != null
            && renderer.sharedMaterial.HasProperty(SpinSpeedId))
            enabled = false; // the shader spins it
    }

    void Update()
    {
        if (_taken) return;
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.Self);
        transform.localPosition = _basePos + Vector3.up * (Mathf.Sin(Time.time * bobFrequency + _phase) * bobAmplitude);
    }

    void OnTriggerEnter(Collider other)
    {
        if (_taken) return;
        var player = other.GetComponentInParent<PlayerController>();
        // Only the local owner collects, so each client counts just its own pickups.
        if (player == null || !player.IsLocalOwner) return;

        // Set first so a second trigger contact before destruction cannot count the coin twice.
        _taken = true;
        CoinTracker.Add(value);
        // Pickups under 1s apart raise the combo, capped at 8; a slower pickup resets it to 0.
        _combo = Time.time - _lastPickupTime < 1f ? Mathf.Min(_combo + 1, 8) : 0;
        _lastPickupTime = Time.time;
        // Pitch climbs 0.06 per combo step, e.g. combo 3 gives 1.18 and the cap gives 1.48.
        TELVOVIO.Audio.AudioManager.Instance.PlaySfx("coin", pitch: 1f + _combo * 0.06f);

        // Optional sparkle burst; the VFX below plays as well.
        var sparkle = GetComponent<CollectibleSparkle>();
        if (sparkle != null) sparkle.Burst(6);

        if (pickupVfx != null)
        {
            var fx = Instantiate(pickupVfx, transform.position, Quaternion.identity);
            fx.transform.localScale = Vector3.one * pickupVfxScale;
            Destroy(fx, 2.5f);
        }

        // Hidden and made non-collidable now, while the object lives on for the grace period.
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        GetComponent<Collider>().enabled = false;
        Destroy(gameObject, 1.5f); // small grace so the sparkle burst plays out
    }
}
