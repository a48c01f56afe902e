using System.Collections;
using UnityEngine;

/// <summary>
/// One-off celebration played when a match ends, rigged entirely in code:
///   * A beam of light rising out of the scoring platform, in the winners' colour.
///   * Light rings blooming off the deck.
///   * Confetti over the platform.
///   * Spark bursts that rocket up and arc back down.
///   * Repeated firework volleys over the platform for the length of the celebration.
///   * An opening flash and star burst.
/// </summary>
public class WinPlatformVFX : MonoBehaviour
{
    [Header("Tuning")]
    [SerializeField] private float celebrationSeconds = 8f;
    [SerializeField] private Color teamAColour = new Color(1f, 0.35f, 0.3f);
    [SerializeField] private Color teamBColour = new Color(0.35f, 0.6f, 1f);
    [SerializeField] private float columnHeight = 60f;

    [Header("Pack prefabs")]
    [SerializeField] private GameObject fireworkPrefab;
    [SerializeField] private GameObject fireworkBigPrefab;

    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material glowMat;
    [SerializeField] private Material ringMat;
    [SerializeField] private Material streakMat;
    [SerializeField] private Material starMat;
    [SerializeField] private Material confettiMat;

    private ParticleSystem _column, _rings, _confetti, _sparks, _flash, _stars;
    private Transform _goal;
    private Bounds _goalBounds;
    private bool _played;

    private void Awake()
    {
    }

    private void OnEnable()
    {
        GameManager.OnMatchWon += OnMatchWon;
    }

    private void OnDisable()
    {
        GameManager.OnMatchWon -= OnMatchWon;
    }

    private void Start()
    {
        VPlatformGoal goal = FindAnyObjectByType<VPlatformGoal>();
        if (goal != null)
        {
            _goal = goal.transform;
            Collider c = goal.GetComponent<Collider>();
            // Without a collider the platform is treated as a 10 m cube centred on the goal's
            // position.
            _goalBounds = c != null ? c.bounds : new Bounds(_goal.position, Vector3.one * 10f);
        }
    }

    private void OnMatchWon(int team)
    {
        // A second win event is ignored, so the celebration plays once per lifetime of this
        // component; with no goal found in Start nothing plays.
        if (_played || _goal == null) return;
        _played = true;

        // Team 1 gets the B colour and every other value, including 0 or an unexpected number,
        // falls back to the A colour.
        Color tint = team == 1 ? teamBColour : teamAColour;
        // Build must run before Celebrate, which uses the emitters it creates on its first frame.
        Build(tint);
        StartCoroutine(Celebrate(tint));
    }

    private IEnumerator Celebrate(Color tint)
    {
        // Emitters sit 0.3 m above the bounds' lowest point, centred horizontally; for a 20 m wide
        // platform half is 10.
        Vector3 top = new Vector3(_goalBounds.center.x, _goalBounds.min.y + 0.3f, _goalBounds.center.z);
        // Half the platform's larger horizontal extent; sizes the rings and the firework spread.
        float half = Mathf.Max(_goalBounds.extents.x, _goalBounds.extents.z);

        // The flash and the star burst happen first, instantly.
        _flash.transform.position = top + Vector3.up * 3f;
        _flash.Emit(1);
        _stars.transform.position = top + Vector3.up * 2f;
        _stars.Emit(60);
        StartCoroutine(Rings(top, half));

        // Light shaft up out of the top of the platform.
        _column.transform.position = top;
        ParticleSystem.EmissionModule ce = _column.emission;
        ce.enabled = true;
        _column.Play();

        // Spark bursts - they rocket up and arc back down under gravity.
        _sparks.transform.position = top + Vector3.up * 1f;
        ParticleSystem.EmissionModule se = _sparks.emission;
        se.enabled = true;
        _sparks.Play();

        // One big hit to open with, then the fireworks carry the rest.
        GameFeel.WinThump();

        // Confetti released high over the platform.
        _confetti.transform.position = top + Vector3.up * 18f;
        ParticleSystem.EmissionModule cf = _confetti.emission;
        cf.enabled = true;
        _confetti.Play();

        // Fireworks over the platform for the rest of it, like Roman
        // candles going off, rather than one volley.
        float t = 0f;
        float nextFire = 0f;
        // Counts scaled frame time, so a paused or slowed game stretches the celebration with it.
        while (t < celebrationSeconds)
        {
            // Because nextFire is reset from t, at most one firework launches per frame; gaps of
            // 0.35 to 0.8 s give roughly 10 to 23 volleys over 8 s.
            if (t >= nextFire)
            {
                // Spread is 60 percent of the half extent each side, so half = 10 gives x and z in
                // -6..6 and height 14 to 26 m above the deck.
                Vector3 where = top + new Vector3(
                    Random.Range(-half, half) * 0.6f,
                    Random.Range(14f, 26f),
                    Random.Range(-half, half) * 0.6f);
                // About 30 percent of volleys use the big prefab when it is set; otherwise the
                // regular one, and nothing spawns if both are empty.
                GameObject fw = Random.value < 0.3f && fireworkBigPrefab != null ? fireworkBigPrefab : fireworkPrefab;
                if (fw != null)
                {
                    GameObject o = Instantiate(fw, where, Quaternion.identity);
                    o.transform.localScale = Vector3.one * 2.5f;
                    Destroy(o, 4f);
                }
                nextFire = t + Random.Range(0.35f, 0.8f);
            }
            t += Time.deltaTime;
            yield return null;
        }

        // Only emission stops; the systems keep playing so particles still alive finish their
        // lifetime.
        cf.enabled = false;
        se.enabled = false;
        ce.enabled = false;
        // The particles already alive fade and vanish on their own; we leave them
        // be rather than yanking their last frame out from under them.
    }

    private IEnumerator Rings(Vector3 at, float half)
    {
        // With half = 10 the three rings start at sizes 2.1, 4.55 and 7.7, emitted 0.14 s apart.
        float[] radii = { half * 0.6f, half * 1.3f, half * 2.2f };
        foreach (float r in radii)
        {
            _rings.transform.position = at + Vector3.up * 0.2f;
            ParticleSystem.MainModule m = _rings.main;
            // Changing startSize on the shared emitter affects only particles emitted after it, so
            // earlier rings keep their size.
            m.startSize = r * 0.35f;
            _rings.Emit(1);
            yield return new WaitForSeconds(0.14f);
        }
    }

    // ------------------------------------------------------------------
    // Construction - six emitters, one role each.
    // ------------------------------------------------------------------

    private void Build(Color tint)
    {
        // Alpha is forced to 0.9 whatever the tint's own alpha.
        Color soft = new Color(tint.r, tint.g, tint.b, 0.9f);

        // Light shaft. Rises fast from a disc at the base, drawn as long streaks
        // along its own flight so it reads as a beam of light.
        _column = Sys("~Win_Column", streakMat, 400, 2.2f, 3.2f,
            Color.Lerp(soft, Color.white, 0.4f), 18f, 26f);
        var col = _column.shape;
        col.shapeType = ParticleSystemShapeType.Circle;
        // A quarter-width platform footprint gives the beam radius, never below 2 m; a 20 by 12
        // platform gives 6 * 0.35 = 2.1.
        col.radius = Mathf.Max(2f, Mathf.Min(_goalBounds.extents.x, _goalBounds.extents.z) * 0.35f);
        col.radiusThickness = 1f;
        // Rotating -90 about X points the emitter's local forward up, which is the direction
        // Circle and Cone shapes emit along.
        _column.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // emit straight up
        var colE = _column.emission;
        colE.rateOverTime = 120f;
        // Emission stays off until Celebrate enables it, so building does not start the beam.
        colE.enabled = false;
        var colM = _column.main;
        colM.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        var colR = _column.GetComponent<ParticleSystemRenderer>();
        colR.renderMode = ParticleSystemRenderMode.Stretch;
        colR.velocityScale = 0.05f;
        colR.lengthScale = 6f;
        var colS = _column.sizeOverLifetime;
        // Column thins out as it reaches the sky.
        colS.enabled = true;
        colS.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

        // Rings. A flat circle lying on the deck that blooms outward as it fades.
        _rings = Sys("~Win_Rings", ringMat, 8, 0.6f, 0.6f, soft, 0f, 0f);
        _rings.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var ringS = _rings.sizeOverLifetime;
        ringS.enabled = true;
        ringS.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.3f, 1f, 3.4f));

        // Confetti from a box spanning most of the platform's footprint.
        _confetti = Sys("~Win_Confetti", confettiMat, 900, 5f, 8f, Color.white, 0.5f, 2f);
        var cfs = _confetti.shape;
        cfs.shapeType = ParticleSystemShapeType.Box;
        cfs.scale = new Vector3(_goalBounds.size.x * 0.9f, 2f, _goalBounds.size.z * 0.9f);
        var cfE = _confetti.emission;
        cfE.rateOverTime = 110f;
        cfE.enabled = false;
        var cfM = _confetti.main;
        cfM.startSize = new ParticleSystem.MinMaxCurve(0.28f, 0.5f);
        cfM.gravityModifier = 0.12f;
        cfM.startRotation3D = true;
        cfM.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        cfM.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        cfM.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        var cfCol = new Gradient();
        cfCol.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(tint, 0f),
                new GradientColorKey(new Color(1f, 0.9f, 0.3f), 0.25f),
                new GradientColorKey(new Color(0.4f, 1f, 0.5f), 0.5f),
                new GradientColorKey(Color.white, 0.75f),
                new GradientColorKey(tint, 1f),
            },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        cfM.startColor = new ParticleSystem.MinMaxGradient(cfCol);
        // Overwrites the line above; RandomColor mode picks one colour per piece from the gradient
        // instead of sweeping it.
        cfM.startColor = new ParticleSystem.MinMaxGradient(cfCol) { mode = ParticleSystemGradientMode.RandomColor };
        // Flat paper tumbling over and cutting through the air.
        var cfRot = _confetti.rotationOverLifetime;
        cfRot.enabled = true;
        cfRot.separateAxes = true;
        cfRot.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
        cfRot.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
        cfRot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
        // Drift and twist so the pieces don't all fall in step.
        var cfNoise = _confetti.noise;
        cfNoise.enabled = true;
        cfNoise.strength = 1.2f;
        cfNoise.frequency = 0.4f;
        cfNoise.damping = true;
        // Paper is light - it settles into a terminal fall instead of accelerating
        // the way a spark does, which is what makes it hang in the air.
        var cfDrag = _confetti.limitVelocityOverLifetime;
        cfDrag.enabled = true;
        cfDrag.limit = 3.5f;
        // Dampen removes a share of the speed above the 3.5 m/s limit each frame rather than
        // clamping it outright.
        cfDrag.dampen = 0.2f;
        _confetti.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;

        // Spark bursts. Short, fast arcs thrown up in a cone that lose their
        // speed and crash back down.
        _sparks = Sys("~Win_Sparks", starMat, 300, 1.2f, 2.2f, new Color(1f, 0.9f, 0.5f, 1f), 8f, 14f);
        var spk = _sparks.shape;
        spk.shapeType = ParticleSystemShapeType.Cone;
        spk.angle = 35f;
        spk.radius = 1.5f;
        _sparks.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // cone round the up axis
        var spkE = _sparks.emission;
        spkE.rateOverTime = 70f;
        spkE.enabled = false;
        var spkM = _sparks.main;
        spkM.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
        spkM.gravityModifier = 0.9f;
        var spkR = _sparks.rotationOverLifetime;
        spkR.enabled = true;
        spkR.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
        var spkS = _sparks.sizeOverLifetime;
        spkS.enabled = true;
        spkS.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));

        // Initial flash - one bright pop that blooms and fades.
        _flash = Sys("~Win_Flash", glowMat, 4, 0.7f, 0.7f, Color.Lerp(soft, Color.white, 0.5f), 0f, 0f);
        var flaM = _flash.main;
        // Flash grows from 0.4x to 1.6x of 26, so roughly 10 to 42 units across.
        flaM.startSize = 26f;
        var flaS = _flash.sizeOverLifetime;
        flaS.enabled = true;
        flaS.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1.6f));

        // Star burst - a one-shot spray of bright sparks at the moment of the win.
        _stars = Sys("~Win_Stars", starMat, 80, 0.8f, 1.4f,
            Color.Lerp(soft, Color.white, 0.3f), 8f, 16f);
        var str = _stars.shape;
        str.shapeType = ParticleSystemShapeType.Sphere;
        str.radius = 1f;
        var strM = _stars.main;
        strM.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        strM.gravityModifier = 0.5f;
        var strS = _stars.sizeOverLifetime;
        strS.enabled = true;
        strS.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));

        // Start the burst-only emitters so the particles they emit get simulated.
        foreach (ParticleSystem ps in new[] { _rings, _flash, _stars })
            ps.Play();
    }

    /// <summary>Builds one looping, non-playing ParticleSystem with a shared set of defaults.</summary>
    private ParticleSystem Sys(string name, Material mat, int max, float lifeMin, float lifeMax,
        Color c, float spdMin, float spdMax)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        var m = ps.main;
        // Looping keeps the continuous emitters running until Celebrate disables their emission.
        m.loop = true;
        m.playOnAwake = false;
        m.maxParticles = max;
        m.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        m.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        m.startColor = c;
        // World space leaves emitted particles in place when an emitter is moved for the next
        // burst.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

        var e = ps.emission;
        // Rate starts at 0 so only emitters that set their own rate emit over time.
        e.rateOverTime = 0f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });
        col.color = grad;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return ps;
    }
}
