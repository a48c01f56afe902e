/*
 * Assigns each listed tile a motion behaviour and random motion settings from one seeded random
 * sequence, at Awake and again from the context menu. Apply first picks spaced-out collapsing
 * tiles from a shuffled order. It then draws Stable, Mild or Strong by weight for the remaining
 * tiles. Finally it writes amplitudes, tilt, yaw, frequencies, phases, swell and warning time into
 * each tile's public fields. The same seed and the same tile list give the same field, and Report
 * logs how many tiles have each behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Mix wobble behaviours across floating tiles: rocking to swimming to proper waves
/// to collapsing, all in one field so some always bob out of step with you.
///
/// Put this on any root and list the FloatingTile components it should drive.
/// Use "Apply seed" any time in the editor to reshuffle.
/// </summary>
public class FloatingTileField : MonoBehaviour
{
    public int seed = 2026;
    [Tooltip("Where the player arrives from; the nearest tile to this is forced stable.")]
    public Transform entry;
    /// <summary>
    /// Random draws are taken tile by tile in list order, so reordering, adding or removing a tile
    /// changes the draws for every tile after it, even with the same seed.
    /// </summary>
    public List<FloatingTile> tiles = new List<FloatingTile>();

    [Header("Mix (weights)")]
    public float stableWeight = 0.28f;
    public float mildWeight = 0.32f;
    public float strongWeight = 0.25f;
    public float collapsingWeight = 0.15f;
    [Tooltip("Collapsing tiles must be at least this far apart (metres) so there is always a way round.")]
    public float collapseSpacing = 5.5f;

    [Header("Ranges: Mild")]
    public Vector2 mildAmpY = new Vector2(0.06f, 0.14f);
    public Vector2 mildAmpXZ = new Vector2(0.03f, 0.10f);
    public Vector2 mildTilt = new Vector2(0.8f, 2.0f);

    [Header("Ranges: Strong")]
    public Vector2 strongAmpY = new Vector2(0.18f, 0.35f);
    public Vector2 strongAmpXZ = new Vector2(0.12f, 0.30f);
    public Vector2 strongTilt = new Vector2(2.0f, 4.0f);

    [Header("Ranges: Stable (barely alive)")]
    public Vector2 stableAmpY = new Vector2(0.02f, 0.045f);
    public Vector2 stableTilt = new Vector2(0.3f, 0.7f);

    [Header("Collapsing tiles move like Mild so they don't stand out")]
    public GameObject debrisEffect;
    public float debrisScale = 1f;

    void Awake() => Apply();

    [ContextMenu("Apply seed")]
    public void Apply()
    {
        var list = tiles.Where(t => t != null).ToList();
        // Returning here also keeps First() below from throwing on an empty list.
        if (list.Count == 0) return;
        var rng = new System.Random(seed);
        float total = stableWeight + mildWeight + strongWeight + collapsingWeight;

        // decide collapsing tiles first with spacing, so they never cluster
        var shuffled = list.OrderBy(_ => rng.Next()).ToList();
        var behaviours = new Dictionary<FloatingTile, FloatingTile.Behaviour>();
        // Weights are relative and divided by their sum. For example, 20 tiles with the default
        // weights (sum 1.0) want round(20 × 0.15) = 3 collapsers; spacing can leave fewer.
        int wantCollapse = Mathf.RoundToInt(list.Count * collapsingWeight / total);
        var collapseSet = new List<FloatingTile>();
        // This is the tile closest to entry, or null when no entry is set; it is kept out of the
        // collapsing set and forced Stable below.
        var near = entry != null ? list.OrderBy(t => Vector3.Distance(t.transform.position, entry.position)).First() : null;

        foreach (var t in shuffled)
        {
            if (t == near) continue; // never strand the player at spawn
            if (collapseSet.Count >= wantCollapse) break;
            // Selection is greedy: a tile is skipped if any collapser already chosen lies within
            // collapseSpacing, so the shuffle order decides which tiles win.
            if (collapseSet.Any(c => Vector3.Distance(c.transform.position, t.transform.position) < collapseSpacing)) continue;
            collapseSet.Add(t);
        }

        foreach (var t in list)
        {
            if (t == near) { behaviours[t] = FloatingTile.Behaviour.Stable; continue; }

            if (collapseSet.Contains(t))
            {
                behaviours[t] = FloatingTile.Behaviour.Collapsing;
                continue;
            }
            // The draw covers only the three non-collapsing weights. With the defaults r falls in
            // [0, 0.85): below 0.28 is Stable, below 0.60 is Mild, otherwise Strong.
            float r = (float)rng.NextDouble() * (stableWeight + mildWeight + strongWeight);
            behaviours[t] =
                r < stableWeight ? FloatingTile.Behaviour.Stable :
                r < stableWeight + mildWeight ? FloatingTile.Behaviour.Mild :
                FloatingTile.Behaviour.Strong;
        }

        // now shape each tile to its behaviour
        foreach (var t in list)
        {
            var b = behaviours[t];
            t.behaviour = b;

            // All three values are drawn even for Stable, which uses two, so this loop takes the
            // same number of draws per tile whatever its behaviour.
            float r1 = (float)rng.NextDouble(), r2 = (float)rng.NextDouble(), r3 = (float)rng.NextDouble();

            switch (b)
            {
                case FloatingTile.Behaviour.Stable:
                    // barely alive: 2 to 4.5 centimetres, a whole field of these reads as calm
                    t.ampY = Mathf.Lerp(stableAmpY.x, stableAmpY.y, r1);
                    t.ampXZ = 0.01f;
                    t.tiltDeg = Mathf.Lerp(stableTilt.x, stableTilt.y, r2);
                    t.yawDeg = 0.3f;
                    break;
                case FloatingTile.Behaviour.Mild:
                // Collapsing shares Mild's ranges, so a collapser can't be picked out by how it
                // moves.
                case FloatingTile.Behaviour.Collapsing:
                    t.ampY = Mathf.Lerp(mildAmpY.x, mildAmpY.y, r1);
                    t.ampXZ = Mathf.Lerp(mildAmpXZ.x, mildAmpXZ.y, r2);
                    t.tiltDeg = Mathf.Lerp(mildTilt.x, mildTilt.y, r3);
                    t.yawDeg = 0.8f;
                    break;
                case FloatingTile.Behaviour.Strong:
                    t.ampY = Mathf.Lerp(strongAmpY.x, strongAmpY.y, r1);
                    t.ampXZ = Mathf.Lerp(strongAmpXZ.x, strongAmpXZ.y, r2);
                    t.tiltDeg = Mathf.Lerp(strongTilt.x, strongTilt.y, r3);
                    t.yawDeg = 1.6f;
                    break;
            }
            // independent drift direction so no two tiles move together
            float a = (float)rng.NextDouble() * Mathf.PI * 2f;
            t.driftDir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            t.freq = new Vector3(Mathf.Lerp(0.12f, 0.30f, (float)rng.NextDouble()),
                                 Mathf.Lerp(0.18f, 0.42f, (float)rng.NextDouble()),
                                 Mathf.Lerp(0.08f, 0.22f, (float)rng.NextDouble()));
            // Each phase is uniform over a full turn (6.2832 ≈ 2π radians), so tiles start at
            // unrelated points in their cycles.
            t.phase = new Vector3((float)rng.NextDouble() * 6.2832f, (float)rng.NextDouble() * 6.2832f, (float)rng.NextDouble() * 6.2832f);
            // a slow swell envelope per tile
            t.envelopeFreq = Mathf.Lerp(0.04f, 0.11f, (float)rng.NextDouble());
            t.envelopePhase = (float)rng.NextDouble() * 6.2832f;
            t.warningSeconds = Mathf.Lerp(1.2f, 1.7f, (float)rng.NextDouble());

            // The field overrides the tiles only when a field-wide effect is assigned; otherwise
            // each tile keeps its own debrisEffect and debrisScale.
            if (debrisEffect)
            {
                t.debrisEffect = debrisEffect;
                t.debrisScale = debrisScale;
            }
        }
    }

    [ContextMenu("Report mix")]
    public void Report()
    {
        // Groups tiles by their current behaviour field, so the log reflects the last Apply or any
        // manual edits. Destroyed or empty entries fail Unity's bool check and are skipped.
        var groups = tiles.Where(t => t).GroupBy(t => t.behaviour).Select(g => $"{g.Key} {g.Count()}");
        Debug.Log($"[FloatingTileField] seed {seed}: " + string.Join(", ", groups), this);
    }
}
