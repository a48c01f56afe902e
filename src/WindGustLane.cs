/*
 * Runs a repeating calm, warn and gust cycle for one lane and turns it into streak particles, wind
 * volume and pitch, and a push on the local player. Update moves to the next phase once Time.time
 * passes _until, and it eases _level toward 1 only during the gust. FixedUpdate reads _level
 * rather than the phase, so the push ramps in and trails off after the gust ends. The push reaches
 * the player only inside the box set by size, in this object's local space, and is scaled down by
 * WindShelter.Cover.
 */
using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// A lane of wind over the sea that isn't always blowing.
///
/// Cycles CALM -> WARN -> GUST -> CALM. During the warn the streaks pick up and the
/// wind sound rises, so players have a moment to tuck in before it comes; during the
/// gust the streaks race and a leaf burst sells the force, and a horizontal push
/// shoves exposed players at up to gustSpeed. Colliders under a WindShelter block
/// the wind, so holding cover beats holding the lane.
/// </summary>
public class WindGustLane : MonoBehaviour
{
    public Vector3 size = new Vector3(30f, 8f, 26f);

    [Tooltip("Push speed at full gust (m/s).")]
    public float gustSpeed = 11f;
    public float airAcceleration = 60f;
    public float airMaxSpeed = 9f;

    public Vector2 calmTime = new Vector2(3.5f, 5.5f);
    public float warnTime = 1.3f;
    public float gustTime = 1.8f;

    [Tooltip("Random start offset so several lanes don't pulse together.")]
    public float phaseOffset = 0f;
    public float windVolume = 0.6f;

    public Material streakMaterial;
    public GameObject leavesTemplate;
    public AudioClip windClip;
    public bool hideStreaks;

    private enum GustPhase { Calm, Warn, Gust }
    private GustPhase _phase;
    private float _until;
    private float _level;          // 0..1 smoothed gust strength for audio/visual lerping
    private ParticleSystem _streaks;
    private GameObject _leavesRoot;
    private AudioSource _audio;
    private AudioChannelSource _audioTag;

    public bool IsGusting => _phase == GustPhase.Gust;
    public bool IsWarning => _phase == GustPhase.Warn;

    private void Start()
    {
        _phase = GustPhase.Calm;
        // phaseOffset only delays the first calm; later calms use calmTime alone. With calmTime
        // (3.5, 5.5) and an offset of 2, the first warn starts 5.5 to 7.5 s after Start.
        _until = Time.time + Random.Range(calmTime.x, calmTime.y) + phaseOffset;

        _streaks = MakeStreaks();

        if (leavesTemplate != null)
        {
            GameObject leaves = Instantiate(leavesTemplate, transform);
            // Puts the leaves 1.2 m up and 45% of the depth toward the upwind (-z) end, the same
            // end the streaks come from.
            leaves.transform.localPosition = new Vector3(0f, 1.2f, -size.z * 0.45f);
            leaves.transform.localRotation = Quaternion.identity;
            _leavesRoot = leaves;
            // Stop any ambient leaf emitter the template carried so only gust puffs fire.
            foreach (ParticleSystem ps in leaves.GetComponentsInChildren<ParticleSystem>())
            {
                var m = ps.main; m.loop = false; m.playOnAwake = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        // In batch mode _audio stays null, so Update skips the volume block and never touches
        // _audioTag.
        if (windClip != null && !Application.isBatchMode)
        {
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.clip = windClip;
            _audio.loop = true;
            _audio.spatialBlend = 1f;
            _audio.minDistance = 10f;
            _audio.maxDistance = 60f;
            // Starts silent; Update sets the real level every frame from the phase and _level.
            _audio.volume = 0f;
            _audio.Play();

            _audioTag = gameObject.AddComponent<AudioChannelSource>();
            _audioTag.channel = AudioChannel.Ambience;
            _audioTag.baseVolume = 0f;
            _audioTag.Apply();
        }
    }

    // ------------------------------------------------------------------
    // State machine + audio/VFX
    // ------------------------------------------------------------------

    private void Update()
    {
        float now = Time.time;
        // Only one transition happens per frame, and each deadline counts from now, so a late
        // frame shifts the schedule instead of catching up.
        if (now >= _until)
        {
            switch (_phase)
            {
                case GustPhase.Calm: _phase = GustPhase.Warn; _until = now + warnTime; break;
                case GustPhase.Warn:
                    _phase = GustPhase.Gust; _until = now + gustTime;
                    // Leaves burst on every gust.
                    if (_leavesRoot != null)
                        foreach (ParticleSystem ps in _leavesRoot.GetComponentsInChildren<ParticleSystem>())
                            ps.Play();
                    GameplayAudio.PlayAt("wind_gust", transform.position);
                    break;
                // The default case is the end of a gust; each return to calm draws a new random
                // calm length.
                default: _phase = GustPhase.Calm; _until = now + Random.Range(calmTime.x, calmTime.y); break;
            }
        }

        float target = _phase == GustPhase.Gust ? 1f : 0f;
        // Rises at 3 per second and falls at 1.5, so it takes about 0.33 s to reach full and about
        // 0.67 s to fade. With gustTime 1.8, _level holds at 1 for about 1.5 s and is still
        // falling after the calm begins.
        _level = Mathf.MoveTowards(_level, target, Time.deltaTime * (target > _level ? 3f : 1.5f));

        // Hidden gales keep their physics and sound - they just don't show the streaks.
        if (_streaks != null && hideStreaks)
        {
            ParticleSystemRenderer sr = _streaks.GetComponent<ParticleSystemRenderer>();
            // Only the renderer is turned off; the system keeps simulating and its rates below
            // still change.
            if (sr.enabled) sr.enabled = false;
        }
        if (_streaks != null)
        {
            var em = _streaks.emission;
            // Emits 3 streaks per second in calm, 22 in warn and 130 in gust.
            em.rateOverTime = _phase == GustPhase.Warn ? 22f : (_phase == GustPhase.Gust ? 130f : 3f);
            var m = _streaks.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(
                _phase == GustPhase.Gust ? 22f : 9f, _phase == GustPhase.Gust ? 30f : 13f);
        }

        if (_audio != null)
        {
            // At windVolume 0.6, calm plays at 0.09. Warn raises the factor to at least 0.35,
            // which gives 0.4475 × 0.6 ≈ 0.27. A full gust plays at 0.6.
            _audioTag.baseVolume = windVolume * (0.15f + 0.85f * Mathf.Max(_level, _phase == GustPhase.Warn ? 0.35f : 0f));
            _audioTag.Apply();
            // Pitch follows _level from 0.85 up to 1.15.
            _audio.pitch = 0.85f + 0.3f * _level;
        }
    }

    // ------------------------------------------------------------------
    // Push
    // ------------------------------------------------------------------

    private void FixedUpdate()
    {
        // Below 0.05 there is no push at all, which also cuts off the last part of the fade.
        if (_level < 0.05f) return;
        PlayerController local = PlayerController.Local;
        if (local == null || local.CurrentState != PlayerController.CharacterState.Default) return;

        Vector3 lp = transform.InverseTransformPoint(local.transform.position);
        // Bounds are checked in local space: half-width on x, half-depth on z, and from 1 m below
        // the base up to size.y. This matches the gizmo box, which sits on the base.
        if (Mathf.Abs(lp.x) > size.x * 0.5f || Mathf.Abs(lp.z) > size.z * 0.5f ||
            lp.y < -1f || lp.y > size.y) return;

        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        fwd.Normalize();

        // Sample cover from the upwind edge of the volume, level with the player.
        Vector3 source = local.transform.position - fwd * (size.z * 0.5f + lp.z) + Vector3.up * 1.5f;
        float cover = WindShelter.Cover(source, local.transform.position);
        // With gustSpeed 11 at full level, both rays blocked by a 0.9-strength shelter give cover
        // 0.1 and a push of 1.1. If only the low ray is blocked, cover is 0.235 and the push is
        // about 2.6.
        float target = gustSpeed * _level * cover;
        if (target < 0.1f) return;

        if (local.IsGrounded)
        {
            // A grounded player gets the full target along fwd on every physics step.
            local.AddImpulse(fwd * target, false);
        }
        else
        {
            float along = Vector3.Dot(local.CurrentVelocity, fwd);
            float cap = Mathf.Min(airMaxSpeed, target);
            // An airborne player gains at most airAcceleration × step per step, which is 1.2 at a
            // 0.02 s step. The push stops once the speed along the wind reaches min(airMaxSpeed,
            // target), and a player already moving faster gets nothing.
            if (along < cap)
                local.AddImpulse(fwd * Mathf.Min(airAcceleration * Time.fixedDeltaTime, cap - along), false);
        }
    }

    // ------------------------------------------------------------------
    // Construction
    // ------------------------------------------------------------------

    private ParticleSystem MakeStreaks()
    {
        GameObject go = new GameObject("Gust_Streaks");
        go.transform.SetParent(transform, false);
        // At the upwind end of the box, emitting downwind.
        go.transform.localPosition = new Vector3(0f, size.y * 0.3f, -size.z * 0.5f);

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Stops and clears the new system before it is configured; Play at the end starts it with
        // these settings.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.loop = true;
        m.playOnAwake = true;
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.scalingMode = ParticleSystemScalingMode.Local;
        // Lifetime scales with the lane's depth; for size.z 26 it runs from 1 to about 1.44 s.
        m.startLifetime = new ParticleSystem.MinMaxCurve(size.z / 26f, size.z / 18f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
        m.startColor = new Color(1f, 1f, 1f, 0.35f);
        m.maxParticles = 600;

        var em = ps.emission;
        em.rateOverTime = 3f;

        // A thin slab spanning the lane's width and the lower part of its height.
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Box;
        // Only 0.5 m thick along z, so every streak starts at the upwind face.
        sh.scale = new Vector3(size.x, size.y * 0.6f, 0.5f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0.8f, 0.75f), new GradientAlphaKey(0f, 1f)
            });
        col.color = grad;

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        r.velocityScale = 0.05f;
        r.lengthScale = 3f;
        r.sharedMaterial = streakMaterial;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        ps.Play();
        return ps;
    }

    private void OnDrawGizmos()
    {
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.color = new Color(0.6f, 0.85f, 1f, 0.25f);
        Gizmos.DrawWireCube(new Vector3(0f, size.y * 0.5f, 0f), size);
        // The line from 1 m up toward +z marks the downwind direction.
        Gizmos.DrawLine(Vector3.up, Vector3.up + Vector3.forward * size.z * 0.5f);
    }
}
