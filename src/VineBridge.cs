/*
 * Builds a walkable vine bridge from primitives parented under this object, all hidden at first.
 * PointAt gives the arched or sagging centre line that every piece and the gizmo share. Build lays
 * out two winding stem chains, one leaf per point and a chain of box colliders. Grow runs a
 * coroutine that reveals the leaves one by one with their stems, then enables the colliders. A
 * bridge already marked grown is shown whole at Start.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TELVOVIO.Audio;

/// <summary>
/// A vine bridge between two endpoint transforms, built in code from
/// primitives (no art needed). It stays hidden until Grow() reveals it step
/// by step.
/// </summary>
public class VineBridge : MonoBehaviour
{
    [Header("Shape")]
    public float width = 3.2f;
    public float stepLength = 2.2f;
    [Tooltip("How much the middle sags below the straight line, in metres. Negative arches upward.")]
    public float sag = -0.8f;
    public float stemRadius = 0.35f;

    [Header("Growth")]
    public float secondsPerStep = 0.18f;
    public float growFXScale = 1f;
    public string growSfx = "powerup";

    public Transform start;
    public Transform end;
    public Material stemMaterial;
    public Material leafMaterial;

    public GameObject growFX;

    public bool grown;

    private readonly List<Transform> _steps = new List<Transform>();
    private readonly List<Transform> _stems = new List<Transform>();
    private GameObject _walkway;
    private bool _built;

    private void Start()
    {
        if (!_built) Build();
        if (grown) ShowAll();
    }

    private Vector3 PointAt(float t)
    {
        var a = start.position;
        var b = end.position;
        // 4·t·(1−t) is 0 at both ends and 1 at t = 0.5, so the midpoint moves by −sag: the default
        // −0.8 lifts it 0.8 m, while sag = 1 drops it 1 m.
        var p = Vector3.Lerp(a, b, t);
        // Catenary-ish sag: zero at both ends, peak near the middle.
        p.y += sag * 4f * t * (1f - t) * -1f;
        return p;
    }

    /// <summary>
    /// Lays the bridge out, hidden. Grow() reveals it.
    /// </summary>
    public void Build()
    {
        // Missing endpoints leave _built false, which is what makes GrowRoutine call Build again.
        if (start == null || end == null) return;
        _built = true;

        // Deleting earlier Vine_ children first lets Build run again without piling up copies;
        // DestroyImmediate also works outside play mode.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var c = transform.GetChild(i);
            if (c.name.StartsWith("Vine_")) DestroyImmediate(c.gameObject);
        }
        _steps.Clear();
        _stems.Clear();

        var span = Vector3.Distance(start.position, end.position);
        // Example: a 10 m span with 2.2 m steps gives ceil(4.55) = 5 segments, hence 6 leaves, 10
        // stem pieces and 5 walk boxes; no bridge has fewer than 3 segments.
        int count = Mathf.Max(3, Mathf.CeilToInt(span / stepLength));

        // A horizontal vector across the path, used to swing the stems sideways; it is zero when
        // the endpoints are vertically aligned.
        var side = Vector3.Cross(Vector3.up, (end.position - start.position).normalized).normalized;

        // Two stems winding around the path in opposite phase.
        for (int k = 0; k < 2; k++)
        {
            for (int i = 0; i < count; i++)
            {
                float t0 = i / (float)count;
                float t1 = (i + 1) / (float)count;
                float spin = k == 0 ? 0f : Mathf.PI;
                // sin(t·6π) makes three full side-to-side waves over the span, the π offset
                // mirrors the second stem, and both hang 0.45 m below the walking line.
                var p0 = PointAt(t0) + side * Mathf.Sin(t0 * Mathf.PI * 6 + spin) * (width * 0.3f) + Vector3.down * 0.45f;
                var p1 = PointAt(t1) + side * Mathf.Sin(t1 * Mathf.PI * 6 + spin) * (width * 0.3f) + Vector3.down * 0.45f;

                var stem = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                DestroyImmediate(stem.GetComponent<Collider>());
                stem.name = "Vine_Stem_" + k + "_" + i;
                stem.transform.SetParent(transform, true);
                stem.transform.position = (p0 + p1) * 0.5f;
                stem.transform.up = (p1 - p0).normalized;
                // A unit cylinder is 2 m tall, so the Y scale is half the segment length; the
                // extra 0.1 adds 0.1 m past each end to hide gaps.
                stem.transform.localScale = new Vector3(stemRadius * 2f, Vector3.Distance(p0, p1) * 0.5f + 0.1f, stemRadius * 2f);
                if (stemMaterial) stem.GetComponent<Renderer>().sharedMaterial = stemMaterial;
                stem.SetActive(false);
                _stems.Add(stem.transform);
            }
        }

        for (int i = 0; i <= count; i++)
        {
            float t = i / (float)count;
            var p = PointAt(t);
            // A central difference over ±0.02 of t gives the path direction, becoming one-sided at
            // the clamped ends.
            var tan = (PointAt(Mathf.Min(1f, t + 0.02f)) - PointAt(Mathf.Max(0f, t - 0.02f))).normalized;

            var leaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
            DestroyImmediate(leaf.GetComponent<Collider>());
            leaf.name = "Vine_Leaf_" + i;
            leaf.transform.SetParent(transform, true);
            leaf.transform.position = p;
            leaf.transform.rotation = Quaternion.LookRotation(tan, Vector3.up) * Quaternion.Euler(0f, i % 2 == 0 ? 12f : -12f, 0f);
            leaf.transform.localScale = new Vector3(width, 0.22f, stepLength * 1.35f);
            if (leafMaterial) leaf.GetComponent<Renderer>().sharedMaterial = leafMaterial;
            leaf.SetActive(false);
            _steps.Add(leaf.transform);
        }

        // Collision: one box per segment along the sagging line, switched on
        // only once the bridge has grown.
        _walkway = new GameObject("Vine_Walkway");
        _walkway.transform.SetParent(transform, true);
        _walkway.transform.position = PointAt(0.5f);
        _walkway.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(end.position - start.position, Vector3.up).normalized, Vector3.up);

        for (int i = 0; i < count; i++)
        {
            float t0 = i / (float)count;
            float t1 = (i + 1) / (float)count;
            var a = PointAt(t0);
            var b = PointAt(t1);
            var piece = new GameObject("Vine_WalkPiece_" + i);
            piece.transform.SetParent(_walkway.transform, true);
            piece.transform.position = (a + b) * 0.5f;
            piece.transform.rotation = Quaternion.LookRotation((b - a).normalized, Vector3.up);
            var pb = piece.AddComponent<BoxCollider>();
            // Boxes are 90% of the width and 0.2 m longer than their chord, so consecutive pieces
            // overlap at the joints.
            pb.size = new Vector3(width * 0.9f, 0.25f, Vector3.Distance(a, b) + 0.2f);
            pb.center = new Vector3(0f, -0.05f, 0f);
        }
        _walkway.SetActive(false);
    }

    /// <summary>Plays the reveal: leaves marching along the bridge, stems following.</summary>
    public void Grow()
    {
        // grown is set before the coroutine starts, so further calls do nothing.
        if (grown) return;
        grown = true;
        StartCoroutine(GrowRoutine());
    }

    private IEnumerator GrowRoutine()
    {
        if (!_built) Build();

        if (!string.IsNullOrEmpty(growSfx))
        {
            var am = AudioManager.Instance;
            if (am != null) am.PlaySfx(growSfx);
        }

        // Leaf i reveals stems named with _(i−1), or _0 for the first leaf; with count+1 leaves
        // the last one reaches segment count−1.
        for (int i = 0; i < _steps.Count; i++)
        {
            // Stems of the previous segment appear alongside each leaf.
            foreach (var stem in _stems)
                if (stem.name.EndsWith("_" + Mathf.Max(0, i - 1)) && !stem.gameObject.activeSelf)
                    stem.gameObject.SetActive(true);

            var leaf = _steps[i];
            leaf.gameObject.SetActive(true);
            if (growFX)
            {
                var fx = Instantiate(growFX, leaf.position, Quaternion.identity);
                fx.transform.localScale = Vector3.one * growFXScale;
                Destroy(fx, 4f);
            }

            // Pop it in from a sliver, overshoot slightly, then settle.
            var full = leaf.localScale;
            leaf.localScale = new Vector3(full.x * 0.1f, full.y, full.z * 0.1f);
            float t = 0f;
            // Each step yields at least once, so the reveal takes about leaves × secondsPerStep,
            // e.g. 6 × 0.18 ≈ 1.1 s.
            while (t < secondsPerStep)
            {
                t += Time.deltaTime;
                // Ease-out cubic: at half the step k = 0.875, giving about 0.96 of full size; k =
                // 1 ends at 1.08, then the scale snaps back to full.
                float k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / secondsPerStep), 3f);
                leaf.localScale = new Vector3(full.x * Mathf.Lerp(0.1f, 1.08f, k), full.y, full.z * Mathf.Lerp(0.1f, 1.08f, k));
                yield return null;
            }
            leaf.localScale = full;
        }

        foreach (var stem in _stems) stem.gameObject.SetActive(true);
        _walkway.SetActive(true);

        var quest = PondQuest.Instance;
        if (quest != null) quest.Toast("A vine bridge. Go.");
    }

    /// <summary>
    /// Used at Start when grown is already true, skipping the animation; the walkway check covers a
    /// bridge that was never built.
    /// </summary>
    private void ShowAll()
    {
        foreach (var s in _stems) s.gameObject.SetActive(true);
        foreach (var s in _steps) s.gameObject.SetActive(true);
        if (_walkway) _walkway.SetActive(true);
    }

    private void OnDrawGizmosSelected()
    {
        if (start == null || end == null) return;
        Gizmos.color = Color.green;
        Vector3 prev = start.position;
        for (int i = 1; i <= 24; i++)
        {
            var p = PointAt(i / 24f);
            Gizmos.DrawLine(prev, p);
            prev = p;
        }
    }
}
