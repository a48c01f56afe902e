/*
 * Moves a dust-devil hazard around a closed loop of world-space waypoints, weaving sideways and
 * following the ground by raycast, while spinning its own transform so its locally simulated
 * particle children swirl with it. Start builds the column, core and base dust through Make, plus
 * optional leaves and a looping sound. Update then handles the motion and an upright-cylinder
 * contact test against the local player. A contact launches the player with a velocity built from
 * a world toss direction, a sideways spin term and an upward kick, then blocks further tosses for
 * cooldown seconds.
 */
using UnityEngine;

/// <summary>
/// A roaming whirling dust devil. Wanders along a small waypoint loop; its vortex swirls outward near the
/// ground and tosses the player when they blunder in. Comedic, not deadly.
/// </summary>
public class DustDevil : MonoBehaviour
{
    /// <summary>
    /// World-space points visited in order and looped; Start adds the devil's own position when the
    /// list is empty, so the modulo in Update always has a nonzero count.
    /// </summary>
    public System.Collections.Generic.List<Vector3> waypoints = new System.Collections.Generic.List<Vector3>();
    public float speed = 3.2f;
    /// <summary>
    /// Peak sideways speed of the weave, added along the cross of up and the heading.
    /// </summary>
    public float wander = 1.2f;
    /// <summary>
    /// Sets the horizontal reach of the toss test (plus 0.5 m), the base dust ring (0.9 of it) and
    /// the gizmo sphere.
    /// </summary>
    public float radius = 1.8f;
    /// <summary>
    /// Top of the toss test's vertical band, and divided by 6 and 4.5 the swirl particles' lifetime
    /// range: 7 gives about 1.17 to 1.56 s.
    /// </summary>
    public float height = 7f;

    [Tooltip("Toss speed (m/s) - mostly back the way the player came, plus some spin.")]
    public float tossSpeed = 11f;
    public float tossUp = 8f;
    [Tooltip("World direction the player is thrown toward (back down the path).")]
    public Vector3 tossToward = Vector3.back;
    public float cooldown = 2f;

    public Material streakMaterial;
    public Material dustMaterial;
    public GameObject leavesTemplate;
    public GameObject hitVFX;
    public AudioClip loopClip;

    int _wp;
    /// <summary>
    /// Time.time before which no new toss may happen.
    /// </summary>
    float _nextHit;
    /// <summary>
    /// Random phase for the weave so several devils don't sway in step.
    /// </summary>
    float _seed;
    ParticleSystem _column, _core, _base;
    TELVOVIO.Audio.LoopEmitter _audio;
    bool _dying;

    void Start()
    {
        _seed = Random.value * 100f;
        if (waypoints.Count == 0) waypoints.Add(transform.position);
        // swirling column and smoky core, plus a ring of dust at the base
        _column = Make("Devil_Column", ParticleSystemShapeType.Cone, 0.7f, 30f, 230f, new Vector2(0.22f, 0.6f), 0.6f, true);
        _core = Make("Devil_Core", ParticleSystemShapeType.Cone, 0.4f, 36f, 70f, new Vector2(0.9f, 1.8f), 0.32f, true, smoky: true);
        _base = Make("Devil_Dust", ParticleSystemShapeType.Circle, radius * 0.9f, 2f, 70f, new Vector2(1f, 2.2f), 0.4f, false);
        // tumbling leaves rising in the gusts
        if (leavesTemplate != null)
        {
            var leaves = Instantiate(leavesTemplate, transform);
            leaves.transform.localPosition = Vector3.up * 1.5f;
            foreach (var ps in leaves.GetComponentsInChildren<ParticleSystem>())
            {
                // Looping and local simulation keep the leaves circling with the spinning parent
                // instead of trailing in world space.
                var mm = ps.main; mm.loop = true; mm.simulationSpace = ParticleSystemSimulationSpace.Local;
                ps.Play();
            }
        }
        // hum + hiss: a catalog loop if one exists, else the assigned clip
        _audio = TELVOVIO.Audio.GameplayAudio.AttachLoop(gameObject, "dustdevil_loop");
        // The assigned clip is used only when the catalog lookup gives nothing, and not in batch
        // mode.
        if (_audio == null && loopClip != null && !Application.isBatchMode)
            _audio = TELVOVIO.Audio.LoopEmitter.Attach(gameObject, loopClip, 0.5f, 30f, 1.3f);
    }

    // Quench the vortex, wind it down, remove it.
    void Die()
    {
        _dying = true;
        foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);   // let the tail of the vortex die off
        if (_audio != null) _audio.enabled = false;
        Destroy(gameObject, 3f);                                       // past the longest particle life
    }

    void Update()
    {
        if (_dying) return;
        float t = Time.time;
        // wander toward current waypoint
        Vector3 to = waypoints[_wp] - transform.position;
        to.y = 0f;
        // Within 1 m horizontally the target advances, wrapping to 0 after the last, and the devil
        // holds its position for this frame.
        if (to.magnitude < 1f) _wp = (_wp + 1) % waypoints.Count;
        else
        {
            Vector3 d = to.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, d) * Mathf.Sin(t * 0.9f + _seed) * wander;
            Vector3 p = transform.position + (d * speed + side) * Time.deltaTime;
            RaycastHit hit;
            // Casting down 10 m from 4 m above snaps the base onto the non-trigger surface below;
            // with no hit the height stays as it was.
            if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out hit, 10f, ~0, QueryTriggerInteraction.Ignore)) p.y = hit.point.y;
            transform.position = p;
        }
        // Spinning 400 degrees per second carries the locally simulated particles around with it.
        transform.Rotate(0f, 400f * Time.deltaTime, 0f);

        var player = PlayerController.Local;
        if (player == null || t < _nextHit) return;
        Vector3 v = player.transform.position - transform.position;
        float vy = v.y;
        v.y = 0f;
        // The hit volume is an upright cylinder: horizontal reach radius + 0.5, and the player's
        // offset above the base between -1 and height.
        if (v.magnitude < radius + 0.5f && vy > -1f && vy < height)
        {
            _nextHit = t + cooldown;
            Vector3 toss = tossToward; toss.y = 0f;
            // When tossToward has under 0.1 of horizontal length, the toss instead points from the
            // player toward the centre; if that offset is also zero the launch is straight up.
            toss = toss.sqrMagnitude > 0.01f ? toss.normalized : -v.normalized;
            Vector3 spin = Vector3.Cross(Vector3.up, v.sqrMagnitude > 0.01f ? v.normalized : toss);
            // Example: tossToward (0,0,-1) with the player due +Z of the centre gives spin
            // (1,0,0); 0.8 toss plus 0.45 spin normalised is about (0.49,0,-0.87), so the defaults
            // launch at roughly (5.4, 8, -9.6).
            player.LaunchWithVelocity((toss * 0.8f + spin * 0.45f).normalized * tossSpeed + Vector3.up * tossUp);
            TELVOVIO.Audio.GameplayAudio.PlayFor(player, "hazard_toss", player.transform.position, 1f, 1f);
            if (hitVFX != null) Destroy(Instantiate(hitVFX, player.transform.position + Vector3.up, Quaternion.identity), 3f);
        }
    }

    // Swirl module; `rate` = emission, `size` = per-particle size range.
    ParticleSystem Make(string name, ParticleSystemShapeType shape, float r, float speed, float rate, Vector2 size, float alpha, bool orbit, bool smoky = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        // Turning -90 degrees about X points the shape's local Z, both the emission axis and the
        // orbital Z axis, straight up.
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        // fully reset before configuring
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(orbit ? height / 6f : 0.8f, orbit ? height / 4.5f : 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(orbit ? 4.5f : 0.5f, orbit ? 6.5f : 1.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        // This alpha is the peak opacity; the gradient below scales it from 0 to full at 20% of
        // life, 0.6 at 70%, and 0 at death.
        main.startColor = new Color(0.82f, 0.72f, 0.55f, alpha);
        main.maxParticles = 400;
        var em = ps.emission;
        em.rateOverTime = rate;
        var sh = ps.shape;
        sh.shapeType = shape;
        sh.radius = r;
        sh.angle = orbit ? 14f : 0f;
        if (orbit)
        {
            // spin around the column axis and drift outward
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            // The speed argument sets the spin rate around the upright axis: 30 gives 7.5 to 9.
            // Radial then pushes particles outward from that axis.
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(speed * 0.25f, speed * 0.3f);
            vel.radial = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
        }
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.6f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var psRenderer = go.GetComponent<ParticleSystemRenderer>();
        // stretched streaks for the column, billboards for the core and base dust
        psRenderer.renderMode = orbit && !smoky ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
        // These two settings only take effect in Stretch mode, which only the column uses.
        psRenderer.velocityScale = 0.08f;
        psRenderer.lengthScale = 2f;
        // Core and base use dustMaterial when it is assigned; otherwise every module falls back to
        // streakMaterial.
        psRenderer.sharedMaterial = ((!orbit || smoky) && dustMaterial != null) ? dustMaterial : streakMaterial;
        psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        psRenderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.9f, 0.8f, 0.5f, 0.6f);
        Gizmos.DrawWireSphere(transform.position + Vector3.up, radius);
        // The wrapped index draws the closing segment from the last waypoint back to the first.
        for (int i = 0; i < waypoints.Count; i++) Gizmos.DrawLine(waypoints[i], waypoints[(i + 1) % waypoints.Count]);
    }
}
