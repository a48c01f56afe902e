/*
 * Drives a floating platform through the kinematic mover, which asks UpdateMovement for a goal
 * pose each physics step. Each step first checks whether the local player stands stably on this
 * tile's collider. It then builds the pose from a layered-sine drift around home, plus
 * spring-damped dip and lean that react to the landing and to where the player stands. Collapsing
 * tiles count standing time, then rattle, sink, shake and tint toward grey. After that they fall
 * with gravity and spin, hide, and return home after respawnSeconds.
 */
using TELVOVIO.Audio;
using KinematicCharacterController;
using UnityEngine;

[RequireComponent(typeof(PhysicsMover))]
public class FloatingTile : MonoBehaviour, IMoverController
{
    /// <summary>
    /// Only Stable and Collapsing change what the code does: Stable halves the landing kick, and
    /// Collapsing turns on the stand, settle, warn and collapse sequence.
    /// </summary>
    public enum Behaviour { Stable, Mild, Strong, Collapsing }
    [Header("Assigned by the field (seeded)")]
    public Behaviour behaviour = Behaviour.Mild;
    public float ampY = 0.12f;
    public float ampXZ = 0.08f;
    public Vector2 driftDir = Vector2.right;
    public float tiltDeg = 1.5f;
    public float yawDeg = 1f;
    /// <summary>
    /// These are cycles per second for the main drift sines; most terms multiply them by 6.2832
    /// (about 2π), so 0.31 gives one swing about every 3.2 s.
    /// </summary>
    public Vector3 freq = new Vector3(0.31f, 0.47f, 0.19f);
    public float envelopeFreq = 0.07f;
    public Vector3 phase;
    public float envelopePhase;

    [Header("Landing reaction")]
    public float landingDip = 0.08f;        // metres
    public float landingWobble = 2.5f;      // tilt kick, degrees
    [Tooltip("Continuous tilt toward where the character stands, degrees at the tile's edge.")]
    public float weightTilt = 9f;
    public float weightDip = 0.05f;
    public float springStiffness = 22f;
    public float springDamping = 5f;

    [Header("Collapse (Collapsing only)")]
    public float settleSeconds = 0.35f;     // must stand this long before warning
    public float warningSeconds = 1.4f;     // then warns this long before collapsing
    public float dropSeconds = 2.8f;
    public float respawnSeconds = 8f;
    public GameObject debrisEffect;
    public float debrisScale = 1f;

    public bool PlayerOn { get; private set; }
    public bool Collapsed { get; private set; }

    private PhysicsMover _mover;
    private Collider _col;
    private Renderer _rend;
    private Vector3 _home;
    private Quaternion _homeRot;
    private float _t;
    /// <summary>
    /// A value of -1 means inactive: _collapseT counts up while the tile falls, and _respawnT
    /// counts up while it is hidden.
    /// </summary>
    private float _collapseT = -1f, _respawnT = -1f;
    private float _dip, _dipVel;
    private Vector2 _wob, _wobVel;            // tilt spring, degrees
    /// <summary>
    /// Seconds of standing, which rise while the player is on and drain 1.5 times as fast once they
    /// step off; this drives the collapse warning.
    /// </summary>
    private float _stand;
    private Color _baseTint = Color.white;
    private Vector3 _fallVel, _fallPos;
    private Quaternion _fallRot;
    private Vector3 _fallSpin;
    private MaterialPropertyBlock _mpb;
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private System.Random _rng;
    private bool _rattled;

    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
        _col = GetComponent<Collider>();
        _rend = GetComponent<Renderer>();
        _home = transform.position; _homeRot = transform.rotation;
        _mpb = new MaterialPropertyBlock();
        // The seed comes from the home position, so a tile at the same spot gets the same start
        // time and fall yaw.
        _rng = new System.Random(Mathf.RoundToInt(_home.x * 31.7f + _home.z * 17.3f));
        _t = (float)_rng.NextDouble() * 100f;    // decorrelate the tiles
    }

    public void ResetToHome()
    {
        Collapsed = false; _collapseT = _respawnT = -1f;
        _stand = 0f; _dip = _dipVel = 0f; _wob = _wobVel = Vector2.zero;
        if (_col) _col.enabled = true;
        if (_rend) { _rend.enabled = true; _rend.SetPropertyBlock(null); }
        transform.SetPositionAndRotation(_home, _homeRot);
        // The mover is moved along with the transform, so the next step starts from home and not
        // from the fall pose.
        _mover.SetPositionAndRotation(_home, _homeRot);
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        deltaTime = Mathf.Max(0.0001f, deltaTime);

        _t += deltaTime;

        // ---- grounded check ----
        bool wasOn = PlayerOn;
        PlayerOn = false;
        Vector3 localOffset = Vector3.zero;
        var p = PlayerController.Local;
        // Only the local player is tested, and only while stably grounded on this tile's own
        // collider; a collapsed tile never counts as occupied.
        if (p != null && !Collapsed && _col != null)
        {
            var m = p.GetComponent<KinematicCharacterMotor>();
            if (m != null && m.enabled && m.GroundingStatus.IsStableOnGround
                && m.GroundingStatus.GroundCollider == _col)
            {
                PlayerOn = true;
                var body = m.TransientPosition;
                localOffset = transform.InverseTransformPoint(body);
                // The offset is flattened to the tile's local horizontal plane, so height does not
                // feed into the lean or the landing kick.
                localOffset.y = 0f;
            }
        }
        if (PlayerOn && !wasOn)
            Land(localOffset);

        // ---- collapse path ----
        if (Collapsed)
        {
            // In the falling phase, gravity of 9.81 m/s² adds to the 0.8 m/s start speed set by
            // Collapse, and the spin is applied as a per-second Euler-angle rate.
            if (_collapseT >= 0f)
            {
                _collapseT += deltaTime;
                _fallVel += Vector3.down * 9.81f * deltaTime;
                _fallPos += _fallVel * deltaTime;
                _fallRot = Quaternion.Euler(_fallSpin * deltaTime) * _fallRot;
                // Once dropSeconds have passed, the tile is hidden and the respawn wait begins,
                // parked 40 m below home.
                if (_collapseT > dropSeconds) { _collapseT = -1f; _respawnT = 0f; if (_rend) _rend.enabled = false; }
                goalPosition = _fallPos; goalRotation = _fallRot;
                return;
            }
            _respawnT += deltaTime;
            if (_respawnT >= respawnSeconds) { ResetToHome(); GameplayAudio.PlayAt("platform_appear", _home); goalPosition = _home; goalRotation = _homeRot; return; }
            goalPosition = _home + Vector3.down * 40f; goalRotation = _homeRot;
            return;
        }

        // ---- Lissajous drift ----
        float env = 0.8f + 0.2f * Mathf.Sin(_t * envelopeFreq * 6.2832f + envelopePhase);
        // The weights 0.6, 0.3 and 0.1 sum to 1, so the bob stays within ±ampY·env, which is at
        // most 0.12 m with the defaults.
        float ny = Mathf.Sin(_t * freq.x * 6.2832f + phase.x) * 0.6f
                 + Mathf.Sin(_t * freq.y * 6.2832f + phase.y) * 0.3f
                 + Mathf.Sin(_t * freq.z * 6.2832f + phase.z) * 0.1f;
        float nx = Mathf.Sin(_t * freq.y * 5.1f + phase.z) * 0.7f + Mathf.Sin(_t * freq.z * 8.3f + phase.x) * 0.3f;
        float nz = Mathf.Sin(_t * freq.z * 6.2832f + phase.y) * 0.65f + Mathf.Sin(_t * freq.x * 3.7f + phase.z) * 0.35f;
        float tx = Mathf.Sin(_t * freq.y * 4.4f + phase.x) * 0.7f + Mathf.Sin(_t * freq.x * 7.9f + phase.y) * 0.3f;
        float tz = Mathf.Sin(_t * freq.x * 2.9f + phase.y);

        Vector3 pos = _home + Vector3.up * (ny * ampY * env) + new Vector3(driftDir.x, 0, driftDir.y) * (nx * ampXZ * env);
        Vector3 rot = new Vector3(nz * tiltDeg * env, tz * yawDeg * env, tx * tiltDeg * env);

        // ---- landing reaction: spring-damped dip + lean, weight tilt while standing ----
        Vector2 weight = Vector2.zero; float weightY = 0f;
        if (PlayerOn)
        {
            // The lean target grows with the player's distance from the centre and is full at 1.8
            // m: standing 0.9 m out gives 0.5 × 9 = 4.5°.
            weight = Vector2.ClampMagnitude(new Vector2(localOffset.x, localOffset.z) / 1.8f, 1f) * weightTilt;
            weightY = -weightDip;
        }
        // Off the tile the targets are zero, so the three springs ease the dip and both lean axes
        // back to rest.
        Spring(ref _dip, ref _dipVel, weightY, deltaTime);
        Spring(ref _wob.x, ref _wobVel.x, weight.x, deltaTime);
        Spring(ref _wob.y, ref _wobVel.y, weight.y, deltaTime);
        pos += Vector3.up * _dip;
        // The local x offset drives rotation about z (negated), and the local z offset drives
        // rotation about x.
        rot += new Vector3(_wob.y, 0, -_wob.x);     // pitch ↔ x, roll ↔ z

        // ---- collapsing tiles: stand → settle → warn → collapse ----
        if (behaviour == Behaviour.Collapsing)
        {
            // Stepping off does not reset progress at once: after 1.0 s of standing, the stand
            // time takes about 0.67 s to drain.
            if (PlayerOn) _stand += deltaTime; else _stand = Mathf.Max(0f, _stand - deltaTime * 1.5f);
            if (_stand > settleSeconds)
            {
                if (!_rattled) { _rattled = true; GameplayAudio.PlayAt("platform_rattle", transform.position); }
                // With the defaults, the warning runs from 0.35 s to 1.75 s of standing; at 1.05 s
                // w is 0.5, the tile has sunk 0.11 m and the shake is at 0.25 strength.
                float w = Mathf.Clamp01((_stand - settleSeconds) / warningSeconds);
                float wShake = w * w;
                pos += Vector3.down * (0.06f + 0.1f * w);
                pos += new Vector3(Noise(13.1f) * 0.02f, Noise(7.7f) * 0.015f, Noise(9.3f) * 0.02f) * (wShake);
                rot += new Vector3(Noise(5.3f), 0, Noise(6.1f)) * 3.5f * (wShake);
                if (_rend != null) { _mpb.SetColor(BaseColorId, Color.Lerp(_baseTint, new Color(0.78f, 0.74f, 0.7f, 1f), w * 0.8f)); _rend.SetPropertyBlock(_mpb); }
                if (w >= 1f) { Collapse(localOffset, pos, rot); goalPosition = _fallPos; goalRotation = _fallRot; return; }
            }
            else
            {
                // The rattle flag and the tint clear only once the stand time has fully drained,
                // so hopping straight back on does not replay the rattle.
                if (_stand <= 0f) _rattled = false;
                if (_rend != null && _stand <= 0f) _rend.SetPropertyBlock(null);
            }
        }

        goalPosition = pos;
        goalRotation = _homeRot * Quaternion.Euler(rot);
    }

    void Land(Vector3 localOffset)
    {
        // Stable tiles take half the kick; with the defaults, the dip starts at 0.08 × 9 = 0.72
        // m/s downward.
        float k = behaviour == Behaviour.Stable ? 0.5f : 1f;
        _dipVel -= landingDip * 9f * k;
        var horiz = new Vector2(localOffset.x, localOffset.z);
        // The lean kick grows with how far off centre the player lands and is full at 1.6 m; a
        // dead-centre landing normalizes to zero and gives no lean.
        float offCentre = Mathf.Clamp01(horiz.magnitude / 1.6f);
        _wobVel += horiz.normalized * landingWobble * 8f * offCentre * k;
    }


    void Collapse(Vector3 playerOffset, Vector3 pos, Vector3 tilt)
    {
        Collapsed = true;
        _collapseT = 0f;
        _fallPos = pos; _fallRot = _homeRot * Quaternion.Euler(tilt);
        _fallVel = Vector3.down * 0.8f;
        // The spin axis is horizontal and perpendicular to the player's direction from the centre,
        // or to forward when they stood at the centre. The tile turns 70°/s about it plus a random
        // yaw of up to ±20°/s.
        Vector3 away = Vector3.Cross(Vector3.up, transform.TransformDirection(playerOffset.sqrMagnitude > 0.01f ? playerOffset.normalized : Vector3.forward));
        _fallSpin = away * -70f + Vector3.up * ((float)_rng.NextDouble() * 40f - 20f);
        if (_col) _col.enabled = false;   // we move it kinematically; don't depenetrate the player
        _rattled = false;
        GameplayAudio.PlayAt("platform_crumble", transform.position);
        if (debrisEffect)
        {
            var d = Object.Instantiate(debrisEffect, transform.position, Quaternion.identity);
            d.transform.localScale = Vector3.one * debrisScale;
            Object.Destroy(d, 6f);
        }
    }

    /// <summary>
    /// This is a damped spring stepped with semi-implicit Euler: velocity is updated first, and the
    /// new velocity then moves x.
    /// </summary>
    void Spring(ref float x, ref float v, float target, float dt)
    {
        float acc = (target - x) * springStiffness - v * springDamping;
        v += acc * dt; x += v * dt;
    }

    /// <summary>
    /// Two sines weighted 0.6 and 0.4 keep the value within ±1, and each f gives a separate shake
    /// axis.
    /// </summary>
    float Noise(float f) => Mathf.Sin(_t * f + phase.x * f) * 0.6f + Mathf.Sin(_t * f * 1.73f + phase.y) * 0.4f;
}
