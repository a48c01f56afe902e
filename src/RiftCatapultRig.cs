using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Procedural crane rig: a fixed mast, a level wooden jib with a diagonal brace, a sheave
/// wheel at the jib's nose, a hanging fitting below the jib, optional lashings and a rope
/// coiled round the mast head.  The pieces are batched per material into wood, iron, rope
/// and glow meshes.
/// </summary>
public class RiftCatapultRig {
    /// <summary>Base-size mast radius, for callers hanging things round it.</summary>
    public static float MastRadiusAt(float scale) => BaseMastRadius * scale;

    const float BaseMastRadius = 0.28f;
    const float MastBottom = -0.9f;
    const float JibHeight = 2.75f;
    const float JibHalfW = 0.15f;
    const float JibHalfH = 0.17f;
    const float JibBack = 0.55f;
    const float JibLength = 3.25f;
    const float BraceFrom = 0.95f;
    const float BraceTo = 1.9f;
    const float LanternAt = 2.15f;
    const float SheaveR = 0.45f;
    const float SheaveW = 0.26f;
    public const float BridleRopeRadius = 0.075f;

    public readonly Vector3 foot;
    public readonly Vector3 toward, side;
    public readonly float scale;
    public readonly float mastHeight;   // top of the iron mast, at this scale
    public readonly float mainRopeRadius;

    float D(float x) => x * scale;
    float MastRadius => D(BaseMastRadius);
    public float SheaveRadius => D(SheaveR);

    public struct Materials { public Material wood, iron, hemp, glow; }

    /// <summary>A closed lashing ring laid out round a centre: rope by default, or a flat
    /// iron band when <see cref="iron"/> is set.</summary>
    [System.Serializable]
    public class Lashing {
        /// <summary>Centre of the wrap, relative to the rope knot (world axes).</summary>
        [Tooltip("Centre of the wrap, relative to the rope knot (world axes).")]
        public Vector3 centre;
        /// <summary>The stalk's radius round the wrap, in equal sectors from +X toward +Z.</summary>
        [Tooltip("The stalk's radius round the wrap, in equal sectors from +X toward +Z.")]
        public float[] radii;
        public bool iron;
    }

    /// <param name="foot">The mast's foot; <paramref name="bowl"/> fixes the jib's heading.</param>
    /// <param name="mastHeight">Base-size mast top above the foot (scaled).</param>
    public RiftCatapultRig(Vector3 foot, Vector3 bowl, float mastHeight = 3f, float scale = 1f) {
        this.foot   = foot;
        var t       = bowl - foot; t.y = 0;
        // The heading is flattened to the ground plane. When the bowl is straight above or on the
        // foot, it falls back to world forward, so side is never zero length.
        toward      = t.sqrMagnitude > 1e-4f ? t.normalized : Vector3.forward;
        side        = Vector3.Cross(Vector3.up, toward).normalized;
        // The scale is floored at 0.2 so that thin pieces and rope radii never collapse.
        this.scale  = Mathf.Max(0.2f, scale);
        this.mastHeight = mastHeight * this.scale;
        // Rope thickness grows with the square root of scale: at scale 4 it is 0.13 × 2 = 0.26,
        // not 0.52.
        mainRopeRadius = 0.13f * Mathf.Sqrt(this.scale);
    }

    /// <summary>Point in this rig's frame: <paramref name="along"/> out from the foot, <paramref name="up"/> above it (world), <paramref name="across"/> out the side.</summary>
    Vector3 At(float along, float up, float across = 0f) =>
        foot + toward * along + Vector3.up * up + side * across;

    /// <summary>At-scale point given in base-size units.</summary>
    Vector3 U(float along, float up, float across = 0f) => At(D(along), D(up), D(across));

    public GameObject BuildCrown(Transform parent, Materials m, Lashing[] lashing) {
        var wood    = new Batch();
        var iron    = new Batch();
        var rope    = new Batch();
        var glow    = new Batch();
        var rigid   = Quaternion.LookRotation(toward, Vector3.up);
        float S     = scale;
        Vector3 Size(float a, float b, float c) => new Vector3(a, b, c) * S;

        // --- the mast: a wooden upright with an iron cap, a pin and a knob at its head ---
        var mastFoot  = foot + Vector3.up * D(MastBottom);
        var mastTop   = foot + Vector3.up * mastHeight;
        wood.Cylinder(mastFoot, mastTop, MastRadius, 10, 1.2f, true, true);
        iron.Cylinder(mastTop - Vector3.up * D(0.02f), mastTop + Vector3.up * D(0.1f),
                      MastRadius + D(0.06f), 10, 0.8f, false, true);
        iron.Cylinder(mastTop + Vector3.up * D(0.1f), mastTop + Vector3.up * D(0.32f),
                      D(0.07f), 8, 0.8f, false, true);
        iron.Sphere(mastTop + Vector3.up * D(0.38f), D(0.11f), 10, 7);
        foreach (var h in new[] { 0.35f, 2.33f }) {
            iron.Torus(foot + Vector3.up * D(h), Vector3.up, MastRadius + D(0.02f), D(0.04f), 20, 6, 0.6f);
        }

        // --- the jib: a level box beam, and a diagonal brace rising to meet it ---
        var back   = U(-JibBack, JibHeight);
        var nose   = U(JibLength, JibHeight);
        wood.Box((back + nose) * 0.5f, rigid,
            new Vector3(D(2f * JibHalfW), D(2f * JibHalfH), Vector3.Distance(back, nose)), 1.6f);
        var braceLo = U(0.168f, BraceFrom);
        var braceHi = U(BraceTo, 2.58f);
        var bd = (braceHi - braceLo).normalized;
        wood.Box((braceLo + braceHi) * 0.5f, Quaternion.LookRotation(bd, Vector3.Cross(bd, side)),
            new Vector3(D(0.2f), D(0.22f),
                        Vector3.Distance(braceLo, braceHi) + D(0.2f)), 1.6f);
        // iron plates on each side: at the jib's back and at its nose
        foreach (var z in new[] { -1f, 1f }) {
            iron.Box(U(0.05f, 2.67f, z * 0.175f), rigid, Size(0.03f, 0.5f, JibBack), 0.8f);
            iron.Box(U(3.13f, JibHeight, z * JibHalfH), rigid, Size(0.025f, 0.39f, 0.2f), 0.8f);
        }
        // --- the nose: iron straps over and under the beam ---
        iron.Box(U(3.13f, 2.9320002f, 0f), rigid, Size(0.37f, 0.025f, 0.2f), 0.8f);
        iron.Box(U(3.13f, 2.568f, 0f), rigid, Size(0.37f, 0.025f, 0.2f), 0.8f);
        // --- the sheave: a wooden wheel with iron rims, axle caps, brackets to the jib and an axle ---
        var sheaveC = SheaveCentre;
        float sw = D(SheaveW * 0.5f);
        // The wheel's half-width here uses the SheaveW value directly. The rims, axle caps and
        // brackets below are all placed from sw.
        wood.Cylinder(sheaveC - side * sw, sheaveC + side * sw, SheaveRadius, 22, 1.2f, false, true);
        foreach (var sgn in new[] { -1f, 1f }) {
            var o = sheaveC + side * (sgn * sw);
            iron.Torus(o, side, SheaveRadius + D(0.04f), D(0.04f), 28, 6, 0.6f);
            // The axle caps stand 0.07 out from each face of the wheel, and the brackets run from
            // the jib's side plates to these caps.
            var axleCap = sheaveC + side * (sgn * (sw + D(0.07f)));   // capped into the bracket, clear of the wheel
            iron.Cylinder(axleCap - side * (sgn * D(0.03f)), axleCap + side * (sgn * D(0.03f)),
                          D(0.14f), 10, 0.6f, false, true);
            var yA = U(2.85f, JibHeight, sgn * JibHalfH);
            var yB = axleCap;
            var yd = (yB - yA).normalized;
            iron.Box((yA + yB) * 0.5f, Quaternion.LookRotation(yd, Vector3.up),
                     new Vector3(D(0.04f), D(0.2f), Vector3.Distance(yA, yB) + D(0.12f)), 0.8f);
        }
        iron.Cylinder(sheaveC - side * (sw + D(0.16f)), sheaveC + side * (sw + D(0.16f)),
                      D(0.07f), 8, 0.6f, false, true);

        // --- the hanger: a small ring under the jib and a thin rod down from it ---
        var hub     = U(LanternAt, 2.58f);
        iron.Torus(hub - Vector3.up * D(0.05f), side, D(0.06f), D(0.018f), 10, 4, 0.5f);
        iron.Cylinder(hub - Vector3.up * D(0.1f), hub - Vector3.up * D(JibBack), D(0.022f), 5, 0.5f, false, false);
        // --- the fitting hung below it: a collar, a stem, a plate, four posts and a glowing core ---
        var mouse = hub - Vector3.up * D(BraceFrom);
        iron.Cylinder(mouse + Vector3.up * D(0.3f), mouse + Vector3.up * D(0.42f), D(0.2f), 8, 0.6f, false, true);
        iron.Cylinder(mouse + Vector3.up * D(0.42f), mouse + Vector3.up * D(JibBack), D(0.09f), 8, 0.6f, false, true);
        iron.Box(mouse - Vector3.up * D(0.3f), rigid, Size(0.34f, 0.05f, 0.34f), 0.8f);
        for (int k = 0; k < 4; k++) {
            // The four posts stand on the diagonals, at 45 degrees to the jib, 0.2 out from the
            // fitting's centre.
            var dir = Quaternion.AngleAxis(45f + 90f * k, Vector3.up) * toward;
            iron.Box(mouse + dir * D(0.2f), rigid, Size(0.045f, 0.62f, 0.045f), 0.8f);
        }
        // The glow core is drawn as a box centred in the fitting, inside the four posts.
        glow.Box(mouse, rigid, Size(SheaveW, 0.5f, SheaveW), 1f);
        var bridleR = BridleRopeRadius * Mathf.Sqrt(S);

        // --- lashings: closed rings round their authored centres ---
        if (lashing != null) foreach (var l in lashing)
            if (l.radii != null && l.radii.Length >= 6) {
                var ring = new List<Vector3>();
                for (int k = 0; k < l.radii.Length; k++) {
                    // The samples sit mid-sector (k + 0.5). With 6 radii, the first sample is at
                    // 30 degrees from +X.
                    float a = (k + 0.5f) / l.radii.Length * Mathf.PI * 2f;
                    // The ring's path is pushed out by the rope radius, or by the band's
                    // half-thickness for iron, so the wrap rests on the stalk instead of sinking
                    // into it.
                    float rr = l.radii[k] + (l.iron ? 0.02f : bridleR);
                    ring.Add(foot + l.centre +
                        new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
                }
                if (l.iron) {
                    iron.Sweep(Chaikin(ring, true), true, RectSection(0.04f, D(0.13f)),
                               RectNormals(), 1f, 1.25f);
                } else {
                    rope.Sweep(Chaikin(ring, true), true, Circle(bridleR, 7), null, 1f,
                               1f / (Mathf.PI * 2f * bridleR));
                }
            }

        // --- the main rope coiled round the mast head ---
        rope.Sweep(MastCoil(), false, Circle(mainRopeRadius, 8), null, 1f, 1f / (Mathf.PI * 2f * mainRopeRadius));

        return AssembleObject(parent, "RigCrown", wood, iron, rope, glow, m);
    }

    static void Add(Transform parent, string name, Batch b, Material mat, bool shadows) {
        // Empty batches make no object, so a rig with no lashings and no rope still gets no empty
        // Hemp child.
        if (b.Empty) return;
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("RiftRig" + name);
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        // The glow mesh is passed with shadows off, so the light core casts no shadow.
        mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
    }

    static GameObject AssembleObject(Transform parent, string name, Batch wood, Batch iron, Batch rope, Batch glow, Materials m) {
        var root = new GameObject(name);
        // The world position is kept while parenting and then reset to the origin, because the
        // vertices are already in world space. This holds only while the parent itself is not
        // moved, rotated or scaled later.
        root.transform.SetParent(parent, true);
        // the meshes are built in world space, so the root sits at the world origin
        root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        root.transform.localScale = Vector3.one;
        Add(root.transform, "Wood", wood, m.wood, true);
        Add(root.transform, "Iron", iron, m.iron, true);
        Add(root.transform, "Hemp", rope, m.hemp, true);
        Add(root.transform, "Glow", glow, m.glow, false);
        return root;
    }

    /// <summary>Three turns of rope round the mast, winding down from the top of the coil.</summary>
    List<Vector3> MastCoil() {
        var pts  = new List<Vector3>();
        // At 0.9 of a rope radius from the mast's surface, the coil presses slightly into the
        // wood, so no gap shows.
        float rMast = MastRadius + mainRopeRadius * 0.9f;
        float top = D(2f);
        // The coil spans 3.2 rope diameters, enough for three turns to sit just apart. At scale 1
        // the rope is 0.26 thick, so it drops 0.832, from 2 down to about 1.168.
        float seatBottom = top - mainRopeRadius * 2 * 3.2f;
        const int steps  = 60;
        for (int i = 0; i <= steps; i++) {
            float a = i / (float)steps;
            // The angle is negated so the coil winds the same way as the turns drawn round the
            // mast. Three full turns are spread over 60 steps.
            var dir = Quaternion.AngleAxis(-a * Mathf.PI * 2f * 3f * Mathf.Rad2Deg, Vector3.up) * toward;
            pts.Add(foot + dir * rMast + Vector3.up * Mathf.Lerp(top, seatBottom, a));
        }
        return pts;
    }

    /// <summary>The main rope's path: a sagging span from <paramref name="ring"/> to its tangent
    /// point on the sheave, round the wheel to its top, then back along the jib and down to the
    /// mast coil.</summary>
    public List<Vector3> MainRope(Vector3 ring, float sag) {
        var c   = SheaveCentre;
        float R = SheaveRadius + mainRopeRadius;   // the centreline of a rope riding that wheel
        Vector3 Wheel(float a) => c + (toward * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * R;
        var rel = ring - c;
        float o = Vector3.Dot(rel, toward);
        float up = rel.y;
        // The clamp keeps the ring at least a hair outside the rope's circle round the wheel, so R
        // / d stays at most 1 and Acos below is defined even when the ring sits on or inside the
        // wheel.
        float d = Mathf.Max(R + .01f, Mathf.Sqrt(o * o + up * up));
        float psi = Mathf.Atan2(up, o);
        // The angle at the wheel's centre between the line to the ring and the radius to the
        // tangent point: at d = 2R it is 60 degrees, and it falls toward 0 as the ring moves
        // close.
        float al = Mathf.Acos(Mathf.Clamp(R / d, -1f, 1f));
        // The entry angle in the wheel's (toward, up) plane, with 0 pointing out along the jib and
        // PI/2 at the top. Adding the angle picks the tangent point on the upper side of the
        // ring's line, which is where a rope laid over the top would touch.
        float incE = psi + al;
        var entry = Wheel(incE);
        var pts = new List<Vector3>();
        const int bridle = 18;
        for (int i = 0; i <= bridle; i++) {
            float f = i / (float)bridle;
            // The parabola 4f(1-f) is 0 at both ends and 1 at f = 0.5, so the span drops by
            // exactly sag at its middle and meets the ring and the wheel with no offset.
            pts.Add(Vector3.Lerp(ring, entry, f) + Vector3.down * (sag * 4f * f * (1 - f)));
        }
        // round the wheel up to its top
        float from = incE; if (from > Mathf.PI / 2f) from -= Mathf.PI * 2f;
        const int arc = 8;
        // The loop starts at i = 1 because the entry point was already added as the span's last
        // point.
        for (int i = 1; i <= arc; i++) pts.Add(Wheel(Mathf.Lerp(from, Mathf.PI / 2f, i / (float)arc)));
        float ropeTop = D(2.92f) + mainRopeRadius;
        float mastSide = MastRadius + mainRopeRadius;
        // From the wheel's top the rope runs back along the jib at ropeTop, bends down near the
        // mast, and ends at the coil's radius and height so it joins MastCoil's first point.
        pts.Add(At(D(2.95f), ropeTop, 0f));
        pts.Add(At(mastSide + D(0.25f), ropeTop, 0f));
        pts.Add(At(mastSide, ropeTop - D(0.25f), 0f));
        pts.Add(At(MastRadius + mainRopeRadius * 0.9f, D(2f), 0f));
        return pts;
    }

    /// <summary>The sheave's centre, set so the rope over its top runs at the jib's upper face.</summary>
    public Vector3 SheaveCentre => At(D(3.67f), D(2.92f) - SheaveRadius, 0f);

    // ------------------------------------------------------------------ //
    // Mesh craft -- boxes, cylinders, tori, spheres and swept profiles,
    // and the batcher that holds them
    // ------------------------------------------------------------------ //

    /// <summary>Accumulates vertices, normals, UVs and triangles for one mesh.</summary>
    public class Batch {
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Vector3> n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> t = new List<int>();

        public bool Empty => t.Count == 0;

        public void Clear() { v.Clear(); n.Clear(); uv.Clear(); t.Clear(); }

        public Mesh ToMesh(string name, Mesh into = null) {
            var mesh = into != null ? into : new Mesh { name = name };
            // Meshes above 65000 vertices switch to 32-bit indices, since 16-bit indices cannot
            // address them. The margin below 65535 is kept.
            mesh.Clear(); mesh.indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            return mesh;
        }

        public void Box(Vector3 centre, Quaternion rot, Vector3 size, float tile) {
            var h = size * .5f;
            void Face(Vector3 normal, Vector3 uAxis, Vector3 vAxis, float uLen, float vLen) {
                int b = v.Count;
                var c = centre + rot * Vector3.Scale(normal, h);
                var a = rot * uAxis * (uLen * .5f); var q = rot * vAxis * (vLen * .5f);
                v.Add(c - a - q); v.Add(c + a - q); v.Add(c + a + q); v.Add(c - a + q);
                var wn = rot * normal;
                for (int i = 0; i < 4; i++) n.Add(wn);
                float us = uLen / tile, vs = vLen / tile;
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(us, 0)); uv.Add(new Vector2(us, vs)); uv.Add(new Vector2(0, vs));
                // winding to match the outward normal
                if (Vector3.Dot(Vector3.Cross(a, q), wn) > 0) { t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3); }
                else { t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b + 2); }
            }
            Face(Vector3.up, Vector3.forward, Vector3.right, size.z, size.x);
            Face(Vector3.down, Vector3.forward, Vector3.right, size.z, size.x);
            Face(Vector3.right, Vector3.forward, Vector3.up, size.z, size.y);
            Face(Vector3.left, Vector3.forward, Vector3.up, size.z, size.y);
            Face(Vector3.forward, Vector3.right, Vector3.up, size.x, size.y);
            Face(Vector3.back, Vector3.right, Vector3.up, size.x, size.y);
        }

        /// <summary>A cylinder from <paramref name="a"/> to <paramref name="b"/>, optionally capped; <paramref name="grainAlong"/> swaps the UV axes.</summary>
        public void Cylinder(Vector3 a, Vector3 b, float r, int sides, float tile, bool grainAlong, bool caps) {
            var axis = (b - a).normalized;
            var px = Vector3.Cross(axis, Mathf.Abs(axis.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var py = Vector3.Cross(axis, px);
            float len = Vector3.Distance(a, b), circ = 2 * Mathf.PI * r;
            int ring = v.Count;
            // The loop runs to i = sides so the seam vertex is duplicated with u at the full
            // circumference, and the texture does not smear back to 0.
            for (int i = 0; i <= sides; i++) {
                float ang = i / (float)sides * Mathf.PI * 2;
                var out_ = px * Mathf.Cos(ang) + py * Mathf.Sin(ang);
                float us = i / (float)sides * circ / tile;
                for (int k = 0; k < 2; k++) {
                    v.Add((k == 0 ? a : b) + out_ * r); n.Add(out_);
                    float vs = k * len / tile;
                    uv.Add(grainAlong ? new Vector2(vs, us) : new Vector2(us, vs));
                }
            }
            for (int i = 0; i < sides; i++) {
                int p = ring + i * 2; int q = p + 2;
                t.Add(p); t.Add(q); t.Add(p + 1); t.Add(q); t.Add(q + 1); t.Add(p + 1);
            }
            if (!caps) return;
            foreach (int end in new[] { 0, 1 }) {
                var o = end == 0 ? a : b;
                var nrm = end == 0 ? -axis : axis;
                int c = v.Count;
                v.Add(o); n.Add(nrm); uv.Add(new Vector2(.5f, .5f));
                for (int i = 0; i <= sides; i++) {
                    float ang = i / (float)sides * Mathf.PI * 2;
                    var out_ = px * Mathf.Cos(ang) + py * Mathf.Sin(ang);
                    v.Add(o + out_ * r); n.Add(nrm);
                    uv.Add(new Vector2(.5f + Mathf.Cos(ang) * r / tile, .5f + Mathf.Sin(ang) * r / tile));
                }
                for (int i = 0; i < sides; i++) {
                    // The start cap faces along -axis, so its fan is wound the other way to keep
                    // the front face outward.
                    if (end == 0) { t.Add(c); t.Add(c + 2 + i); t.Add(c + 1 + i); }
                    else          { t.Add(c); t.Add(c + 1 + i); t.Add(c + 2 + i); }
                }
            }
        }

        /// <summary>A ring: a tube of radius <paramref name="r"/> about a circle of radius <paramref name="R"/>
        /// in the plane perpendicular to <paramref name="normal"/>.</summary>
        public void Torus(Vector3 centre, Vector3 normal, float R, float r, int seg, int sides, float tile) {
            var b1 = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var b2 = Vector3.Cross(normal, b1);
            var ring = new List<Vector3>();
            for (int i = 0; i < seg; i++) {
                float a = i / (float)seg * Mathf.PI * 2;
                ring.Add(centre + (b1 * Mathf.Cos(a) + b2 * Mathf.Sin(a)) * R);
            }
            // The tube's u repeats are rounded to a whole number, at least 1, so the texture meets
            // itself across the profile's seam.
            Sweep(ring, true, Circle(r, sides), null,
                  Mathf.Max(1f, Mathf.Round(2 * Mathf.PI * r / tile)), 1f / tile, true);
        }

        public void Sphere(Vector3 c, float r, int seg, int rings) {
            int start = v.Count;
            for (int j = 0; j <= rings; j++) {
                float phi = j / (float)rings * Mathf.PI;
                for (int i = 0; i <= seg; i++) {
                    float th = i / (float)seg * Mathf.PI * 2;
                    var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                    v.Add(c + dir * r); n.Add(dir);
                    uv.Add(new Vector2(i / (float)seg, j / (float)rings));
                }
            }
            for (int j = 0; j < rings; j++) for (int i = 0; i < seg; i++) {
                int a = start + j * (seg + 1) + i; int b2 = a + 1; int c2 = a + seg + 1; int d2 = c2 + 1;
                t.Add(a); t.Add(b2); t.Add(c2); t.Add(b2); t.Add(d2); t.Add(c2);
            }
        }

        /// <summary>A profile (closed 2D outline) swept along a 3D path;
        /// optional <paramref name="normals"/> override the profile's own directions.</summary>
        public void Sweep(IList<Vector3> path, bool closed, Vector2[] section, Vector2[] normals,
                          float uRepeats, float vPerMetre, bool grainAlong = false) {
            int count = path.Count;
            Vector3 Tan(int c) {
                var prev = closed ? path[(c - 1 + count) % count] : path[Mathf.Max(0, c - 1)];
                var next = closed ? path[(c + 1) % count] : path[Mathf.Min(count - 1, c + 1)];
                var tg = (next - prev);
                return tg.sqrMagnitude > 1e-10f ? tg.normalized : Vector3.forward;
            }
            // The path needs at least two points before a tangent and a strip mean anything.
            // Shorter paths add nothing to the batch.
            if (count < 2) return;
            // A closed path gets one extra ring that repeats point 0 with the texture distance
            // carried on, so the seam has its own UVs and the triangle loop needs no wrap.
            int rings = closed ? count + 1 : count;
            int sectN = section.Length;
            // parallel-transported frame along the path, so nothing twists or flips
            var tan0 = Tan(0);
            var bin = Vector3.Cross(tan0, Vector3.up);
            if (bin.sqrMagnitude < 1e-4f) bin = Vector3.Cross(tan0, Vector3.right);
            bin.Normalize();
            var fromT = tan0;
            float dist = 0;
            int baseVert = v.Count;
            for (int k = 0; k < rings; k++) {
                int i = k % count;
                var p = path[i]; var tg = Tan(i);
                if (k > 0) {
                    // Each ring turns the previous binormal by the same rotation that turns the
                    // previous tangent into this one, then reprojects it to take out drift. The
                    // profile therefore keeps its roll along the path.
                    bin = Quaternion.FromToRotation(fromT, tg) * bin;
                    bin = Vector3.ProjectOnPlane(bin, tg).normalized;
                    dist += Vector3.Distance(path[(k - 1) % count], p);
                }
                fromT = tg;
                var norm = Vector3.Cross(tg, bin);
                // Each ring holds sectN + 1 vertices, with the first profile point repeated at the
                // end, so u can run cleanly from 0 to uRepeats.
                for (int s = 0; s <= sectN; s++) {
                    var pt = section[s % sectN];
                    v.Add(p + bin * pt.x + norm * pt.y);
                    var nm = normals != null ? normals[s % sectN] : pt.normalized;
                    n.Add((bin * nm.x + norm * nm.y).normalized);
                    float us = s / (float)sectN * uRepeats;
                    float vs = dist * vPerMetre;
                    uv.Add(grainAlong ? new Vector2(vs, us) : new Vector2(us, vs));
                }
            }
            for (int k = 0; k < rings - 1; k++) for (int s = 0; s < sectN; s++) {
                int a = baseVert + k * (sectN + 1) + s;
                int aa = a + 1;
                int b = a + sectN + 1;
                int bb = b + 1;
                t.Add(a); t.Add(aa); t.Add(b); t.Add(aa); t.Add(bb); t.Add(b);
            }
        }
    }

    public static Vector2[] Circle(float r, int sides) {
        var a = new Vector2[sides];
        for (int i = 0; i < sides; i++) { float ang = i / (float)sides * Mathf.PI * 2; a[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r; }
        return a;
    }

    public static Vector2[] RectSection(float t, float h) {
        var a = new Vector2(-t * .5f, -h * .5f); var b = new Vector2(t * .5f, -h * .5f);
        var c = new Vector2(t * .5f, h * .5f); var d = new Vector2(-t * .5f, h * .5f);
        // Each corner appears twice, once per adjoining edge, so that with RectNormals every flat
        // side gets its own normal and the band shades with hard edges.
        return new[] { a, b, b, c, c, d, d, a };
    }

    /// <summary>
    /// The order is pairwise in step with RectSection: bottom, right, top, left.
    /// </summary>
    public static Vector2[] RectNormals() =>
        new[] { Vector2.down, Vector2.down, Vector2.right, Vector2.right, Vector2.up, Vector2.up, Vector2.left, Vector2.left };

    /// <summary>
    /// One corner-cutting pass. Each segment is replaced by its 1/4 and 3/4 points, so a closed
    /// ring of n points becomes 2n points. An open path has n - 1 segments and keeps its two end
    /// points.
    /// </summary>
    public static List<Vector3> Chaikin(List<Vector3> pts, bool closed) {
        var outp = new List<Vector3>();
        int n = pts.Count;
        for (int i = 0; i < (closed ? n : n - 1); i++) {
            var a = pts[i]; var b = pts[(i + 1) % n];
            outp.Add(Vector3.Lerp(a, b, .25f));
            outp.Add(Vector3.Lerp(a, b, .75f));
        }
        if (!closed) { outp.Insert(0, pts[0]); outp.Add(pts[n - 1]); }
        return outp;
    }
}
