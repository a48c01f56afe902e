/*
 * Holds a fixed table of challenge areas, each with start and finish boxes built from min and max
 * corners, and tests whether a world point lies inside any of an area's boxes. Find scans that
 * table in order and returns the first area whose key matches, or null after a warning. All wraps
 * the same array in a read-only view, so callers see every area but cannot replace or reorder
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

// The monthly challenges' world areas - a start box and a finish box per
// challenge, plus the marker inside each box. Areas are looked up by the
// challenge's key, never by a zone name.
//
// The _unknownLogged guard makes an uncataloged key log its warning only once.
public sealed class ChallengeArea
{
    public string Key;
    public string Zone;
    public string Scene;           // scene the zone belongs to
    /// <summary>
    /// Several boxes let one area cover a shape a single box cannot, as gummy_tower's two finish
    /// boxes do; a point inside either one counts.
    /// </summary>
    public Bounds[] Start;         // may be several boxes
    public Bounds[] Finish;
    public Vector3 StartMarker;    // marker inside the start area
    public Vector3 FinishMarker;   // marker inside the finish area

    public bool InStart(Vector3 p)  { return AnyContains(Start,  p); }
    public bool InFinish(Vector3 p) { return AnyContains(Finish, p); }

    private static bool AnyContains(Bounds[] boxes, Vector3 p)
    {
        // A null array counts as no area at all, so the point is never inside; an empty array
        // reaches the same false through the loop.
        if (boxes == null)
        {
            return false;
        }
        for (int i = 0; i < boxes.Length; i++)
        {
            if (boxes[i].Contains(p))
            {
                return true;
            }
        }
        return false;
    }
}

public static class ChallengeAreas
{
    private const string Map2 = "Map_2"; // every current area lives there; kept as a per-area field

    /// <summary>
    /// SetMinMax turns the corners into a centre and half-sizes; for example, Box(98, 307, 23, 138,
    /// 324, 78) gives centre (118, 315.5, 50.5) and extents (20, 8.5, 27.5).
    /// </summary>
    private static Bounds Box(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        Bounds b = new Bounds();
        b.SetMinMax(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        return b;
    }

    /// <summary>
    /// Find compares keys with exact ordinal matching, so each key here must match the caller's
    /// string exactly, including case. If two entries shared a key, the earlier one would always be
    /// returned.
    /// </summary>
    private static readonly ChallengeArea[] _areas = {
        new ChallengeArea {
            Key = "drifting_rocks", Zone = "sky_garden", Scene = Map2,
            Start   = new[] { Box(98f, 307f, 23f, 138f, 324f, 78f) },
            Finish  = new[] { Box(56f, 309.5f, 74f, 90f, 324f, 114f) },
            StartMarker  = new Vector3(133.6f, 316.3f, 24.5f),
            FinishMarker = new Vector3(76.3f, 314.7f, 98.5f),
        },
        new ChallengeArea {
            Key = "gummy_tower", Zone = "giants_room", Scene = Map2,
            Start   = new[] { Box(150f, 1505f, -600f, 164f, 1524f, -574f) },
            Finish  = new[] { Box(147f, 1557f, -551f, 167f, 1576f, -532f), Box(167f, 1557f, -551f, 176f, 1576f, -541.5f) },
            StartMarker  = new Vector3(156.9f, 1508.5f, -594.9f),
            FinishMarker = new Vector3(161.3f, 1560.6f, -543f),
        },
        new ChallengeArea {
            Key = "southern_isles", Zone = "sky_garden", Scene = Map2,
            Start   = new[] { Box(18f, 309f, -50f, 72f, 325f, -17f) },
            Finish  = new[] { Box(-10f, 310.5f, -22f, 16f, 323f, 2f) },
            StartMarker  = new Vector3(68f, 317.2f, -20.8f),
            FinishMarker = new Vector3(6.7f, 315.6f, -8.5f),
        },
        new ChallengeArea {
            Key = "beanstalk", Zone = "beanstalk", Scene = Map2,
            Start   = new[] { Box(-90f, 318f, 138f, -66f, 334f, 160f) },
            Finish  = new[] { Box(-97f, 399.5f, 150f, -54f, 420f, 197f) },
            StartMarker  = new Vector3(-79.4f, 325.6f, 147.3f),
            FinishMarker = new Vector3(-78.4f, 402.4f, 170.3f),
        },
        new ChallengeArea {
            Key = "letter_blocks", Zone = "giants_room", Scene = Map2,
            Start   = new[] { Box(-244f, 1172f, -232f, -212f, 1194f, -194f) },
            Finish  = new[] { Box(-163f, 1235f, -230f, -148f, 1252f, -197f) },
            StartMarker  = new Vector3(-226f, 1182f, -210f),
            FinishMarker = new Vector3(-152.5f, 1247f, -214f),
        },
        new ChallengeArea {
            Key = "northern_arc", Zone = "sky_garden", Scene = Map2,
            Start   = new[] { Box(38f, 309.5f, 110f, 70f, 324f, 152f) },
            Finish  = new[] { Box(-24f, 309.5f, 124f, 8f, 326f, 150f) },
            StartMarker  = new Vector3(64.9f, 314.7f, 117.2f),
            FinishMarker = new Vector3(4.3f, 314.6f, 147.8f),
        },
    };

    private static readonly HashSet<string> _unknownLogged = new HashSet<string>();

    /// <summary>
    /// The read-only wrapper is built once over _areas, so it lists the same ChallengeArea objects
    /// that Find returns.
    /// </summary>
    public static IReadOnlyList<ChallengeArea> All { get; } = System.Array.AsReadOnly(_areas);

    // Exact (ordinal) key match.
    public static ChallengeArea Find(string key)
    {
        // A null or empty key returns early, so it is neither scanned nor added to the warned-set.
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        for (int i = 0; i < _areas.Length; i++)
        {
            if (string.Equals(_areas[i].Key, key, System.StringComparison.Ordinal))
            {
                return _areas[i];
            }
        }
        // HashSet.Add returns false for a key already warned about, which keeps repeated lookups
        // of the same missing key quiet.
        if (_unknownLogged.Add(key))
        {
            Debug.LogWarning($"[ChallengeAreas] no area '{key}' in this build - the monthly challenge is not tracked in matches.");
        }
        return null;
    }

    // SubsystemRegistration: each play session starts with a clean warned-set.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearOnPlay()
    {
        _unknownLogged.Clear();
    }
}
