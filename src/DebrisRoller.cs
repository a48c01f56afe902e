using UnityEngine;
using System.Collections.Generic;

// Mid-boss rumble. Debris pieces tumble down lanes across a stretch of road, from TOP to BOTTOM.
// Every so often, and only while the player is on the strip, a piece is launched on a lane near the
// player. The player must get off that lane or jump. A piece that hits WindShelter cover or reaches
// the player shatters with an impact burst, and the player is thrown clear.
//
// Debris prefabs and VFX are assigned on the component in the editor. This script builds no geometry.
public class DebrisRoller : MonoBehaviour
{
    public Transform top, bottom;                 // strip from TOP (far) to BOTTOM (near the player's side)
    [Tooltip("Lateral lane offsets (m) across the strip.")]
    public float[] lanes = { -9f, -3f, 3f, 9f };
    public GameObject[] debrisPrefabs;
    [Tooltip("Player must be within this box (around the strip line) for the barrage to run.")]
    public float activeHalfWidth = 18f;
    public Vector2 interval = new Vector2(3.2f, 5f);
    [Tooltip("Interval multiplier per boss phase (0,1,2).")]
    public float[] intervalByPhase = { 1f, 0.8f, 0.65f };
    public float rollSpeed = 12f;
    public float warnTime = 0.9f;
    public float knockBack = 12f;
    public float knockUp = 7f;
    public Vector2 debrisSize = new Vector2(1.6f, 2.6f);
    public GameObject launchVFX;                  // pops at the top end of a lane when debris releases
    public GameObject shatterVFX;                 // on impact with the player or wall cover
    public GameObject dustTrailVFX;               // smoke/sparks run along with each tumbling piece
    [Tooltip("Library SFX for a piece smashing into cover or into the player.")]
    public string impactSfx = "debris_impact";

    readonly List<Piece> _pieces = new List<Piece>();
    float _next;

    void Start() { _next = Time.time + 2f; }

    void Update()
    {
        float now = Time.time;
        var pc = PlayerController.Local;
        // Launch only while the player is on the strip. `_next` is left alone otherwise, so if the
        // timer ran out while the player was away, a piece launches as soon as they step back on.
        if (pc != null && top != null && bottom != null && now >= _next && PlayerOnStrip(pc))
        {
            float p = intervalByPhase != null && intervalByPhase.Length > 0 ? intervalByPhase[0] : 1f;
            // The next gap is drawn from `interval` and scaled by the phase multiplier. For
            // example, 3.2–5 s at 0.8 gives 2.56–4 s.
            _next = now + Random.Range(interval.x, interval.y) * p;
            Launch(pc);
        }

        // Iterate backwards so that RemoveAt does not skip the element after a removed piece.
        for (int i = _pieces.Count - 1; i >= 0; i--)
        {
            if (!Tick(_pieces[i], pc, Time.deltaTime))
            {
                // Tick returning false means the piece is done (shattered, timed out or externally
                // destroyed), so its object is removed here.
                if (_pieces[i].t) Destroy(_pieces[i].t.gameObject);
                _pieces.RemoveAt(i);
            }
        }
    }

    bool PlayerOnStrip(PlayerController pc)
    {
        Vector3 a = top.position, b = pc.transform.position, bb = bottom.position;
        Vector3 seg = bb - a; seg.y = 0f;
        Vector3 rel = b - a; rel.y = 0f;
        // t is the player's position projected onto the strip on the XZ plane: 0 at `top`, 1 at
        // `bottom`. Height is ignored, so players above or below the strip still count.
        float t = Vector3.Dot(rel, seg) / seg.sqrMagnitude;
        // There is a small allowance before the top end and 10% past the bottom end.
        if (t < -0.05f || t > 1.1f) return false;
        Vector3 lateral = rel - seg * t;
        return lateral.magnitude < activeHalfWidth;
    }

    void Launch(PlayerController pc)
    {
        if (debrisPrefabs == null || debrisPrefabs.Length == 0) return;
        Vector3 a = top.position, b = bottom.position;
        // `len` is the horizontal strip length, and `fwd` becomes a unit vector.
        Vector3 fwd = b - a; fwd.y = 0f; float len = fwd.magnitude; fwd /= len;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);

        // Aim at whichever lane is closest to the player (with a little scatter), so it has to move.
        float lane = lanes[0], best = 1e9f;
        // The player's signed lateral offset from the top end, in the same units as `lanes`.
        float pLane = Vector3.Dot(pc.transform.position - a, right);
        foreach (var l in lanes)
        {
            // Random scatter of up to 5 m lets a neighbouring lane sometimes win. For example,
            // with the player at 2, lane 3 scores 1–6 and lane -3 scores 5–10.
            float d = Mathf.Abs(l - pLane) + Random.Range(0f, 5f);
            if (d < best) { best = d; lane = l; }
        }

        var go = Instantiate(debrisPrefabs[Random.Range(0, debrisPrefabs.Length)], transform);
        // Stripping colliders also keeps the floor raycast and the cover sphere cast in Tick from
        // hitting the piece itself.
        foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);   // we drive it by hand
        foreach (var r in go.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        float size = Random.Range(debrisSize.x, debrisSize.y);       // random size within debrisSize
        var rend = go.GetComponentInChildren<Renderer>();
        // Scale so the largest world extent equals `size`. For example, an extent of 2 m with size
        // 1.6 gives ×0.8.
        float ext = rend != null ? Mathf.Max(rend.bounds.size.x, rend.bounds.size.y, rend.bounds.size.z) : 1f;
        go.transform.localScale *= size / Mathf.Max(0.01f, ext);

        // `s` is distance travelled along the lane. Starting at -warnTime*rollSpeed (-0.9*12 =
        // -10.8 m) makes it count up to 0 over exactly warnTime seconds.
        var p = new Piece
        {
            t = go.transform, start = a + right * lane, end = b + right * lane, len = len,
            radius = size * 0.45f, axis = right,
            s = -warnTime * rollSpeed,                // negative start = still "warning" before it moves
            life = 0f
        };
        go.transform.position = p.start + Vector3.up * p.radius;
        _pieces.Add(p);

        // Each tumbling piece gets its own rolling rumble loop. Pitch a touch up for the small pieces,
        // down for the big ones.
        var roll = TELVOVIO.Audio.GameplayAudio.AttachLoop(go, "roll_rumble");
        if (roll != null)
        {
            roll.fullSpeed = rollSpeed * 0.8f;
            roll.idleLevel = 0.25f;
            roll.speedPitch = 0.2f;
            // The smallest size gives pitch ×1.15 and the largest gives ×0.85, linearly between.
            roll.pitch *= Mathf.Lerp(1.15f, 0.85f, Mathf.InverseLerp(debrisSize.x, debrisSize.y, size));
            roll.Apply();
        }

        if (launchVFX != null)
        {
            var fx = Instantiate(launchVFX, p.start + Vector3.up, Quaternion.LookRotation(fwd));
            fx.transform.localScale *= 2f;
            Destroy(fx, 3f);
        }

        // Dust/sparks in the tumbling piece's own local space, so the trail rides with it.
        if (dustTrailVFX != null)
        {
            var dust = Instantiate(dustTrailVFX, go.transform);
            dust.transform.localPosition = Vector3.zero;
            foreach (var ps in dust.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                ps.Play();
            }
        }
    }

    bool Tick(Piece p, PlayerController pc, float dt)
    {
        // The object was destroyed elsewhere, so drop the piece.
        if (p.t == null) return false;
        p.life += dt;

        if (p.falling)
        {
            p.vel += Physics.gravity * dt;
            p.t.position += p.vel * dt;
            p.t.Rotate(p.axis, 360f * dt, Space.World);
            // A falling piece is removed 4 s after it starts falling, because `life` is reset when
            // the fall begins.
            return p.life < 4f;
        }

        Vector3 fwd = p.end - p.start; fwd.y = 0f; fwd.Normalize();
        if (p.s < 0f)                       // warning phase: a quick shake at the release point
        {
            p.s += rollSpeed * dt;
            p.t.Rotate(Vector3.up, Mathf.Sin(p.life * 40f) * 30f * dt, Space.World);
            return true;
        }

        float step = rollSpeed * dt;
        p.s += step;
        // s/len runs from 0 to 1 along the lane. Values past 1 are caught by the fall check below.
        Vector3 c = Vector3.Lerp(p.start, p.end, p.s / p.len);

        // Keep sitting on the lane floor and follow its slope; hop now and then at random.
        bool wasHop = p.hop > 0f;
        // Hop gravity is 25 m/s². Hops start at 3–6 m/s upward, at a chance of about 0.8 per
        // second while grounded.
        p.hopV -= 25f * dt;
        p.hop = Mathf.Max(0f, p.hop + p.hopV * dt);
        if (p.hop <= 0f && Random.value < dt * 0.8f) p.hopV = Random.Range(3f, 6f);
        // Plays only on the frame the hop height returns to 0.
        if (wasHop && p.hop <= 0f) TELVOVIO.Audio.GameplayAudio.PlayAt(impactSfx, p.t.position, 0.35f, 1.2f);   // landed someplace

        // The ray starts 5 m above the lane point and reaches 12 m down, so floor up to 7 m below
        // the lane line is found.
        if (!Physics.Raycast(c + Vector3.up * 5f, Vector3.down, out var hit, 12f,
                             ~0, QueryTriggerInteraction.Ignore) || p.s > p.len)
        {
            p.falling = true;                          // ran off the lane's end / unsupported
            p.vel = fwd * rollSpeed + Vector3.up * 2f;
            p.life = 0f;
            return true;
        }
        // Height is set only after the fall check, so `hit` is valid here.
        c.y = hit.point.y + p.radius + p.hop;

        // Shatter when about to run into wind-shelter cover.
        if (Physics.SphereCast(p.t.position, p.radius * 0.6f, fwd, out var cover, step + p.radius,
                               ~0, QueryTriggerInteraction.Ignore) &&
            cover.collider.GetComponentInParent<WindShelter>() != null)
        {
            Shatter(p.t.position);
            return false;
        }

        p.t.position = c;
        // Roll angle is distance/radius in radians. The 0.2 floor caps spin for tiny pieces. For
        // example, 12 m/s at radius 1 gives about 688°/s.
        p.t.Rotate(p.axis, step / Mathf.Max(0.2f, p.radius) * Mathf.Rad2Deg, Space.World);

        if (!p.hit && pc != null)
        {
            // Measured to a point 1 m above the player's origin. A hit needs distance under radius
            // + 0.7 m.
            Vector3 d = (pc.transform.position + Vector3.up) - p.t.position;
            if (d.magnitude < p.radius + 0.7f)
            {
                p.hit = true;
                // Throw the player to whichever side of the lane line they stand on. The +0.001
                // sends a dead-centre hit to the right instead of making the sign 0.
                Vector3 sn = Vector3.Cross(Vector3.up, fwd) * Mathf.Sign(Vector3.Dot(d, Vector3.Cross(Vector3.up, fwd)) + 0.001f);
                // Mostly along the roll direction, partly sideways, then scaled to knockBack, with
                // knockUp added vertically.
                pc.LaunchWithVelocity((fwd * 0.75f + sn * 0.6f).normalized * knockBack + Vector3.up * knockUp);
                TELVOVIO.Audio.GameplayAudio.PlayFor(pc, impactSfx, pc.transform.position, 1f, 1f);
                Shatter(p.t.position);
                return false;
            }
        }
        return true;
    }

    void Shatter(Vector3 at)
    {
        TELVOVIO.Audio.GameplayAudio.PlayAt("platform_crumble", at, 0.8f, 1.1f);
        if (shatterVFX != null)
        {
            var fx = Instantiate(shatterVFX, at, Quaternion.identity);
            fx.transform.localScale *= 2.2f;
            Destroy(fx, 3f);
        }
    }

    /// <summary>
    /// A class, not a struct, so Tick's changes to a Piece stay on the list entry.
    /// </summary>
    class Piece
    {
        public Transform t;
        public Vector3 start, end, axis;
        public float s, len, radius, hop, hopV, life;
        public bool falling, hit;
        public Vector3 vel;
    }

    void OnDrawGizmos()
    {
        if (top == null || bottom == null) return;
        Vector3 fwd = (bottom.position - top.position); fwd.y = 0f; fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Gizmos.color = new Color(1f, 0.5f, 0.2f, 0.7f);
        foreach (var l in lanes)
            Gizmos.DrawLine(top.position + right * l, bottom.position + right * l);
    }
}
