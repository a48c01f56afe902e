using System.Collections.Generic;
using UnityEngine;

/// <summary>Drop on an empty object: lays coins out in a shape at edit time, snapped to whatever the ground under them is.</summary>
public class CoinRing : MonoBehaviour
{
	public enum Shape { Ring, VerticalRing, Arc, Filled, Line, CurveLeft, CurveRight, Path }
	public Shape shape;
	[Min(0.5f)] public float radius = 3f;
	[Tooltip("Work out the coin count from Spacing (recommended). Off: use Count.")] public bool autoCount = true;
	[Min(0.4f)] public float spacing = 1.1f;
	[Min(1)] public int count = 12;
	[Range(10, 360)] public float arcAngle = 180f;
	[Range(-180, 180)] public float startAngle;
	[Tooltip("Filled only: how many circles fill the disc."), Range(1, 6)] public int circles = 3;

	[Header("Line / Curve")]
	[Tooltip("Length along the trail, in metres."), Min(0.5f)] public float length = 8f;
	[Tooltip("Curves: how far the trail turns over its length, in degrees."), Range(0, 180)] public float bend = 45f;
	[Tooltip("0 keeps the prefab's own value.")][Min(0)] public int coinValue;

	[Header("Path")]
	[Tooltip("The points the path passes through, relative to this object (turned with it). The coins follow a smooth curve through them, evenly spaced; the ground snap puts each on the surface under it.")]
	public List<Vector3> points = new List<Vector3>();
	public GameObject coinPrefab;
	[Tooltip("Height of each coin's centre above the surface under it.")] public float heightAboveGround = 1f;
	public bool snapToGround = true;
	[Tooltip("Leave out coins that would hang over a gap or off an edge.")] public bool skipOverGaps = true;
	public float groundSearch = 4f;

	[Header("Lanes (Path, Line, Curve)")]
	[Tooltip("Up to this many lanes side by side (5, 3 or 1): each row gets as many as the ground there has room for (CoinLanes). 1 is the old single file."), Range(1, 5)] public int maxLanes = 5;
	[Tooltip("Metres between lanes."), Min(0.6f)] public float laneGap = 1.8f;
	[Tooltip("Metres between coins along each lane: keep it under Lane Gap, so the lanes read as lanes."), Min(0.5f)] public float laneRowStep = 1.5f;

	[Tooltip("How far the end sits above the start, so a trail up a slope or steps stays within reach of the ground snap. The painter sets it from the ground under each end.")]
	public float rise;

	[Tooltip("Leave out the first coin: this piece carries on from the end of another, which has a coin there already.")]
	public bool continuesTrail;

	[Tooltip("Coin strings: metres of coins, then metres without (0: one continuous line, the default, so lines stay unbroken and consistent).")]
	[Min(0)] public float stringOn;
	[Min(0)] public float stringOff;

	[HideInInspector] public int builtHash;

	/// <summary>Path, Line and Curve can all run as lanes (CoinLanes); the closed shapes stay a single ring.</summary>
	public bool HasLanes => (shape == Shape.Path || IsTrail(shape)) && maxLanes > 1;

	/// <summary>Line and the two curves: open trails laid along one direction.</summary>
	public static bool IsTrail(Shape shape) => shape == Shape.Line || shape == Shape.CurveLeft || shape == Shape.CurveRight;

	/// <summary>World-space points in path order (index 0 is where a pickup runs start).</summary>
	public Vector3 PointWorld(int i) => transform.position + Quaternion.Euler(0, transform.eulerAngles.y, 0) * points[i];

	/// <summary>World point to the object's local space (what points are stored in).</summary>
	public Vector3 PointLocal(Vector3 world) => Quaternion.Inverse(Quaternion.Euler(0, transform.eulerAngles.y, 0)) * (world - transform.position);

	/// <summary>Catmull-Rom through the control points (flat start/end tangents), sampled finely; ends kept exactly.</summary>
	public static List<Vector3> SmoothPath(IList<Vector3> p, int perSegment = 12)
	{
		var dense = new List<Vector3>();
		if (p.Count == 0) return dense;
		if (p.Count == 1) { dense.Add(p[0]); return dense; }
		for (int s = 0; s < p.Count - 1; s++)
		{
			// Mirrored phantom ends (2*p0 - p1) give the first and last segments a tangent along
			// their own chord, so the curve leaves and arrives without overshoot.
			var p0 = s > 0 ? p[s - 1] : 2 * p[0] - p[1];
			var p3 = s + 2 < p.Count ? p[s + 2] : 2 * p[p.Count - 1] - p[p.Count - 2];
			// Each segment adds only u in [0, 1), so shared control points are not duplicated; the
			// final point is appended after the loop.
			for (int k = 0; k < perSegment; k++) dense.Add(CatmullRom(p0, p[s], p[s + 1], p3, k / (float)perSegment));
		}
		dense.Add(p[p.Count - 1]);
		return dense;
	}

	/// <summary>Barry-Goldman centripetal interpolation, between p1 and p2.</summary>
	static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
	{
		// Knots step by the square root of each chord (centripetal); the 1e-4 floor keeps
		// coincident points from giving zero-width knot intervals and dividing by zero below.
		float t0 = 0f, t1 = t0 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p0, p1), 1e-4f)), t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p1, p2), 1e-4f)), t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p2, p3), 1e-4f));
		float t = Mathf.Lerp(t1, t2, u);
		var a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
		var a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
		var a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
		var b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
		var b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
		return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
	}

	/// <summary>Coins every ~step metres along the polyline (both ends kept); autoCount makes round(length/step), else count.</summary>
	public static void Resample(List<Vector3> line, float step, bool autoCount, int count, List<Vector3> into)
	{
		if (line.Count < 2) { into.AddRange(line); return; }
		float total = 0f;
		for (int i = 1; i < line.Count; i++) total += Vector3.Distance(line[i - 1], line[i]);
		// n is the number of gaps, so n + 1 coins come out: autoCount on a 10 m line at step 1.1
		// gives round(9.09) = 9 gaps, 10 coins; manual mode uses count - 1 gaps so exactly count
		// coins land.
		int n = autoCount ? Mathf.Max(1, Mathf.RoundToInt(total / step)) : Mathf.Max(1, count - 1);
		float walked = 0f; int seg = 1;
		for (int k = 0; k <= n; k++)
		{
			float target = total * k / n;
			// seg only moves forward, so the whole walk is linear in the polyline length; it stops
			// at the last segment so target == total clamps onto the end point.
			while (seg < line.Count - 1 && walked + Vector3.Distance(line[seg - 1], line[seg]) < target) { walked += Vector3.Distance(line[seg - 1], line[seg]); seg++; }
			float len = Vector3.Distance(line[seg - 1], line[seg]);
			// A zero-length segment would divide by zero; it takes its start point instead.
			into.Add(Vector3.Lerp(line[seg - 1], line[seg], len > 1e-5f ? Mathf.Clamp01((target - walked) / len) : 0f));
		}
	}

	/// <summary>World points: lane rows over the placed path when the shape is lanable, else the placed polyline (designer + runtime).</summary>
	public List<Vector3> ComputePositions() => Compute(transform.position, transform.rotation, this);

	/// <summary>Turn across the whole trail: 0 straight, +bend right, -bend left.</summary>
	public static float Turn(CoinRing s) => s.shape == Shape.CurveRight ? s.bend : s.shape == Shape.CurveLeft ? -s.bend : 0f;

	/// <summary>Point <paramref name="d"/> metres along a trail, in local space (circular arc: a 30 m trail at a bend of 45 sweeps 45 degrees over a 38 m radius, not a straight line with a sideways kink).</summary>
	public static Vector3 TrailPoint(Vector3 start, Quaternion yaw, CoinRing s, float d)
	{
		// theta is the turn rate in radians per metre; the 0.01 floor on length keeps it finite.
		float length = Mathf.Max(0.01f, s.length), theta = Turn(s) * Mathf.Deg2Rad / length;
		// Below 1e-5 rad/m the arc formula divides by nearly zero, so a straight line along +z is
		// used; otherwise x = (1 - cos)/theta, z = sin/theta traces a circle of radius 1/theta.
		var p = Mathf.Abs(theta) < 1e-5f ? new Vector3(0, 0, d) : new Vector3((1 - Mathf.Cos(theta * d)) / theta, 0, Mathf.Sin(theta * d) / theta);
		// Rise is spread linearly over the distance, independent of the turn.
		p.y = s.rise * d / length;
		return start + yaw * p;
	}

	/// <summary>Where the trail ends, and which way the next piece should face: lay the next trail there and the coins join up.</summary>
	public static void TrailEnd(Vector3 start, Quaternion yaw, CoinRing s, out Vector3 end, out Quaternion endYaw)
	{
		end = TrailPoint(start, yaw, s, s.length);
		// The end heading turns by the full bend, matching the arc's tangent at d = length so
		// chained pieces meet smoothly.
		endYaw = yaw * Quaternion.Euler(0, Turn(s), 0);
	}

	public void TrailEnd(out Vector3 end, out Quaternion endYaw) => TrailEnd(transform.position, Quaternion.Euler(0, transform.eulerAngles.y, 0), this, out end, out endYaw);

	/// <summary>Same as ComputePositions for any null-parented transform (runtime spawning / tests).</summary>
	public static List<Vector3> Compute(Vector3 centre, Quaternion rot, CoinRing s)
	{
		var positions = new List<Vector3>();
		// Only the yaw of the rotation is kept, so a tilted object still lays its coins level.
		var yaw = Quaternion.Euler(0, rot.eulerAngles.y, 0);
		if (s.shape == Shape.VerticalRing)
		{
			// Standing loop: `radius` across horizontally, centred `radius` up, so its base rests on the ground.
			int n = s.autoCount ? Mathf.Max(6, Mathf.RoundToInt(2 * Mathf.PI * s.radius / s.spacing)) : s.count;
			// Lifted by the radius as well so the lowest coin sits heightAboveGround up rather
			// than below the ground.
			var loopCentre = centre + Vector3.up * (s.heightAboveGround + s.radius);
			for (int i = 0; i < n; i++)
			{
				float a = s.startAngle * Mathf.Deg2Rad + i * 2f * Mathf.PI / n;
				positions.Add(loopCentre + yaw * new Vector3(Mathf.Cos(a) * s.radius, Mathf.Sin(a) * s.radius, 0f));
			}
			return positions;
		}
		var flat = new List<Vector3>();
		if (s.shape == Shape.Filled)
		{
			// Centre coin, then concentric rings: the same spacing along each ring, offset per ring so the spokes don't line up.
			flat.Add(centre);
			for (int c = 1; c <= s.circles; c++)
			{
				float r = s.radius * c / s.circles;
				int n = Mathf.Max(5, Mathf.RoundToInt(2 * Mathf.PI * r / s.spacing));
				// A different angular offset per ring (0.37 rad times the ring index) keeps coins
				// on neighbouring rings from lining up radially.
				float offset = c * 0.37f;
				for (int i = 0; i < n; i++)
				{
					float a = offset + i * 2f * Mathf.PI / n;
					flat.Add(centre + yaw * new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
				}
			}
		}
		else if (s.shape == Shape.Path)
		{
			var world = new List<Vector3>(s.points.Count);
			foreach (var pt in s.points) world.Add(centre + yaw * pt);
			Resample(SmoothPath(world), s.spacing, s.autoCount, s.count, flat);
		}
		else if (IsTrail(s.shape))
		{
			// Flat coins in a row along one direction: a path between two points (turn 0) or an arc (the trail curves left/right by `bend` degrees over its length).
			int n = s.autoCount ? Mathf.Max(1, Mathf.RoundToInt(s.length / s.spacing)) : Mathf.Max(1, s.count - 1);
			// Skipping index 0 drops the start coin, which the preceding piece already placed at
			// its own end.
			int first = s.continuesTrail ? 1 : 0;
			for (int i = first; i <= n; i++) flat.Add(TrailPoint(centre, yaw, s, s.length * i / n));
		}
		else
		{
			bool arc = s.shape == Shape.Arc;
			float sweep = (arc ? s.arcAngle : 360f) * Mathf.Deg2Rad;
			// An arc places coins on both ends, hence the +1 and the spacing of (n - 1) gaps
			// below; a full ring wraps, so n gaps and no duplicate at 360 degrees.
			int n = s.autoCount ? Mathf.Max(arc ? 2 : 4, Mathf.RoundToInt(sweep * s.radius / s.spacing) + (arc ? 1 : 0)) : s.count;
			for (int i = 0; i < n; i++)
			{
				// A one-coin arc sits at its middle instead of dividing by n - 1 = 0.
				float k = arc ? (n == 1 ? 0.5f : i / (float)(n - 1)) : i / (float)n;
				// The arc is centred on startAngle; the extra quarter turn puts angle 0 on local
				// +z.
				float a = s.startAngle * Mathf.Deg2Rad + (arc ? (k - 0.5f) * sweep : k * sweep) + Mathf.PI / 2f;
				flat.Add(centre + yaw * new Vector3(Mathf.Cos(a) * s.radius, 0, Mathf.Sin(a) * s.radius));
			}
		}
		foreach (var f in flat)
		{
			if (!s.snapToGround) { positions.Add(f + Vector3.up * s.heightAboveGround); continue; }
			// The ray starts groundSearch above and runs twice that, so it finds ground within
			// groundSearch above or below; normals with y at 0.3 or under count as walls and are
			// treated as no ground.
			if (Physics.Raycast(f + Vector3.up * s.groundSearch, Vector3.down, out var hit, s.groundSearch * 2f, ~0, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.3f)
				positions.Add(hit.point + Vector3.up * s.heightAboveGround);
			else if (!s.skipOverGaps) positions.Add(f + Vector3.up * s.heightAboveGround); // suspended, eg a bridge between two piers
		}
		if (s.HasLanes)
		{
			var lanes = CoinLanes.Settings.Default;
			lanes.maxLanes = s.maxLanes;
			lanes.laneGap = s.laneGap;
			lanes.rowStep = s.laneRowStep;
			// Both on and off lengths must be set for strings; with either at zero the default
			// settings stay, giving an unbroken line.
			if (s.stringOn > 0 && s.stringOff > 0) { lanes.burstOn = s.stringOn; lanes.burstOff = s.stringOff; }
			return CoinLanes.Expand(positions, lanes);
		}
		return positions;
	}

	/// <summary>Stable key of everything that shapes the layout (shape + the transform), so a save can tell whether the placed coins are stale.</summary>
	public int SettingsHash()
	{
		// Fields are mixed in only for the shapes that read them, so editing an unused field does
		// not mark the layout stale.
		int h = (int)shape;
		h = h * 31 + radius.GetHashCode(); h = h * 31 + autoCount.GetHashCode(); h = h * 31 + spacing.GetHashCode();
		h = h * 31 + count; h = h * 31 + arcAngle.GetHashCode(); h = h * 31 + startAngle.GetHashCode(); h = h * 31 + circles;
		h = h * 31 + heightAboveGround.GetHashCode(); h = h * 31 + snapToGround.GetHashCode(); h = h * 31 + skipOverGaps.GetHashCode();
		// The prefab contributes by name only, so swapping to a differently built prefab with the
		// same name leaves the hash unchanged.
		h = h * 31 + coinValue; h = h * 31 + (coinPrefab ? coinPrefab.name.GetHashCode() : 0);
		if (IsTrail(shape)) { h = h * 31 + length.GetHashCode(); h = h * 31 + bend.GetHashCode(); h = h * 31 + rise.GetHashCode(); h = h * 31 + continuesTrail.GetHashCode(); }
		if (shape == Shape.Path) { h = h * 31 + points.Count; foreach (var p in points) h = h * 31 + p.GetHashCode(); }
		if (shape == Shape.Path || IsTrail(shape)) { h = h * 31 + maxLanes; h = h * 31 + laneGap.GetHashCode(); h = h * 31 + laneRowStep.GetHashCode(); h = h * 31 + stringOn.GetHashCode(); h = h * 31 + stringOff.GetHashCode(); }
		h = h * 31 + transform.position.GetHashCode(); h = h * 31 + transform.rotation.eulerAngles.y.GetHashCode();
		return h;
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.color = new Color(1, 0.85f, 0.2f, 0.9f);
		// With lanes, the children already placed are drawn instead of recomputing the layout.
		if (HasLanes) { foreach (Transform c in transform) Gizmos.DrawWireSphere(c.position, 0.3f); return; } // lanes: what is baked is on screen
		foreach (var p in ComputePositions()) Gizmos.DrawWireSphere(p, 0.3f);
	}
}
