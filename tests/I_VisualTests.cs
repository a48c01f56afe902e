// Area I tests: environment and effect visuals, checked on what they compute (draw lists, matrices, material
// values, particle counts), driven through the loop as their scene or host would join them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Xunit;
using static LevelRig;

/// <summary>
/// Each fact builds its scene from fresh objects, advances EngineLoop, and asserts on what the
/// component under test produced: recorded draw calls, property-block values, transforms or live
/// particle counts.
/// </summary>
public class I_VisualTests : EngineTest
{
    /// <summary>
    /// The MainCamera tag is what lets Camera.main find this camera; the pose is set before the
    /// Camera component is added, so the first frame already sees it.
    /// </summary>
    static Camera MainCamera(Vector3 pos, Quaternion rot)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.SetPositionAndRotation(pos, rot);
        return go.AddComponent<Camera>();
    }

    /// <summary>
    /// The name is set so that materials built from the same URP Lit shader can be told apart.
    /// </summary>
    static Material Lit(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

    /// <summary>
    /// The parent is attached with worldPositionStays false and the world position is set
    /// afterwards, so pos holds in world space whatever the parent is. localScale stays relative to
    /// the parent, which is unscaled in every caller here.
    /// </summary>
    static MeshRenderer Cube(string name, Vector3 pos, Vector3 size, Transform parent = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        if (parent) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        go.transform.localScale = size;
        return go.GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// Copies the renderer's current per-renderer overrides into a new block, because the
    /// components under test write their values there rather than into the shared material.
    /// </summary>
    static MaterialPropertyBlock Block(Renderer r) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b); return b; }


    // ---------------------------------------------------------------- I31

    [Fact]
    public void I31_CloudTextureScroller_DriftsOffsetsAlongTheWindKeepingTiling()
    {
        // Seeds Unity's global random sequence so that any randomised choice the scroller makes
        // repeats from run to run.
        Random.InitState(7);
        var root = new GameObject("Clouds");
        var urp = Cube("CloudA", Vector3.zero, Vector3.one, root.transform);
        urp.sharedMaterial = Lit("CloudsURP");
        // In _BaseMap_ST, xy is the tiling and zw the offset. Tiling (2,3) is checked later to be
        // unchanged, and offset (0.25,0.5) is the starting point of the drift.
        urp.sharedMaterial.SetVector("_BaseMap_ST", new Vector4(2f, 3f, 0.25f, 0.5f));
        var legacy = Cube("CloudB", Vector3.zero, Vector3.one, root.transform);
        legacy.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
        var plain = Cube("NoTexture", Vector3.zero, Vector3.one, root.transform);
        plain.sharedMaterial = new Material(new Shader());
        var wrap = Cube("CloudWrap", Vector3.zero, Vector3.one, root.transform);
        wrap.sharedMaterial = Lit("CloudsWrap");
        // The offset starts just under 1 on both axes, so a brief scroll must pass 1 and wrap.
        wrap.sharedMaterial.SetVector("_BaseMap_ST", new Vector4(1f, 1f, 0.9995f, 0.9995f));
        wrap.gameObject.SetActive(false);   // inactive children are collected too
        var scroller = root.AddComponent<CloudTextureScroller>();
        // With a random start offset turned off, the first-frame offset is deterministic and
        // serves as a clean baseline.
        scroller.randomizeStartOffset = false;

        // One step lets the scroller collect its renderers and write a first block; st0 is the
        // baseline that the 2 s run is measured against.
        EngineLoop.Step();
        var st0 = Block(urp).GetVector("_BaseMap_ST");
        EngineLoop.Run(2f);
        var st1 = Block(urp).GetVector("_BaseMap_ST");
        Assert.Equal(2f, st1.x); Assert.Equal(3f, st1.y);
        // The offset change over 2 s is halved to give drift per second. The test accepts speeds
        // of 0.006 to 0.018 per second, with 1e-4 slack, in a direction within 18.5° of (1, 0.12).
        var moved = new Vector2(st1.z - st0.z, st1.w - st0.w) / 2f;
        Assert.InRange(moved.magnitude, 0.006f - 1e-4f, 0.018f + 1e-4f);
        Assert.InRange(Vector2.Angle(moved, new Vector2(1f, 0.12f)), 0f, 18.5f);

        // The legacy material scrolls _MainTex_ST from its default (1,1,0,0); the one without a texture is left alone.
        var legacyST = Block(legacy).GetVector("_MainTex_ST");
        Assert.Equal(new Vector2(1f, 1f), new Vector2(legacyST.x, legacyST.y));
        Assert.True(legacyST.z > 0f);
        // No block at all means the scroller never wrote to this renderer, not just that it wrote
        // an unchanged value.
        Assert.False(plain.HasPropertyBlock());
        // Offsets wrap into 0..1.
        wrap.gameObject.SetActive(true);
        EngineLoop.Run(0.5f);
        var w = Block(wrap).GetVector("_BaseMap_ST");
        // Example: 0.9995 plus at most 0.018 × 0.5 = 0.009 gives 1.0085, which wraps to about
        // 0.0085, inside 0 to 0.05. An unwrapped offset would sit above 1.
        Assert.InRange(w.z, 0f, 0.05f);
    }

    // ---------------------------------------------------------------- I34

    static Matrix4x4 At(float x, float z) => Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.Euler(0f, x + z, 0f), Vector3.one * 4f);

    /// <summary>
    /// At() gives every placement its own yaw (x+z) and a scale of 4, so matrix equality checks can
    /// tell placements apart and confirm their order.
    /// </summary>
    [Fact]
    public void I34_DistantDistrictField_DrawsOnlyTheSectorsTheCameraSees()
    {
        // The camera sits at the origin looking along +z with no rotation, so the sector a
        // placement falls in depends only on its x and z.
        var cam = MainCamera(Vector3.zero, Quaternion.identity);
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
        var field = new GameObject("Skyline").AddComponent<DistantDistrictField>();
        field.mesh = mesh;
        field.materials = new[] { Lit("Skyline") };
        // Sectors are 45° bands from -180°: these two lie in the 90..135° band, the next in 45..90°.
        var band6 = new[] { At(-30f, 400f), At(-100f, 400f) };
        var band5 = new[] { At(100f, 400f) };
        // Both of these have negative z, behind the unrotated camera. They become the only visible
        // set after the 180° turn.
        var behind = new[] { At(-10f, -400f), At(-60f, -380f) };
        field.placements.AddRange(band6);
        field.placements.AddRange(behind);
        // Placements are added in the order band6, behind, band5, which is not band order. The
        // expected draw order therefore comes from the sector index, not from insertion.
        field.placements.AddRange(band5);
        field.placements.Add(At(400f, 0f));   // off to the side, outside the view
        EngineLoop.Step();
        // Only instanced mesh draws are kept, so any other recorded call does not upset the count.
        var draws = Graphics.LastFrameDraws.Where(d => d.method == "RenderMeshInstanced").ToList();
        // Two visible bands give two draws. The behind pair and the side placement produce none.
        Assert.Equal(2, draws.Count);
        // Draws come out in band order, so the lower band (band5) is first. Within a band,
        // matrices keep their insertion order.
        var band6Draw = draws[1];
        Assert.Equal(band5, draws[0].matrices);
        Assert.Equal(band6, band6Draw.matrices);
        // The draw is aimed at the scene camera only and has no shadows, which the next two
        // asserts confirm.
        Assert.Same(cam, band6Draw.camera);
        Assert.Equal(ShadowCastingMode.Off, band6Draw.castShadows);
        Assert.False(band6Draw.receiveShadows);

        cam.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        EngineLoop.Step();
        // Assert.Single also proves that the two forward bands dropped out once the camera faced
        // away.
        Assert.Equal(behind, Assert.Single(Graphics.LastFrameDraws).matrices);

        // Preview and reflection cameras draw nothing.
        cam.cameraType = CameraType.Preview;
        // Even with the behind set in view, no draw is recorded for a preview camera.
        EngineLoop.Step();
        Assert.Empty(Graphics.LastFrameDraws);
    }

    // ---------------------------------------------------------------- I36 / I37 / I38

    static GrassFieldData Tufts(params (Vector3 centre, int count)[] chunks)
    {
        // Builds grass data by hand. One Stride-sized record per tuft sits in a single byte
        // buffer, and each chunk covers the contiguous run from start to start + count.
        var data = ScriptableObject.CreateInstance<GrassFieldData>();
        int total = chunks.Sum(c => c.count);
        data.tufts = new byte[total * GrassFieldData.Stride];
        data.chunks = new GrassFieldData.Chunk[chunks.Length];
        int at = 0;
        for (int c = 0; c < chunks.Length; c++)
        {
            var (centre, count) = chunks[c];
            for (int i = 0; i < count; i++)
            {
                // Lays tufts on a 10-wide grid 0.4 m apart. For i from 0 to 99 the x and z offsets
                // run from -1.8 to +1.8, so 100 tufts fill a 3.6 m square inside the 4 m chunk
                // bounds.
                var p = centre + new Vector3(i % 10 * 0.4f - 1.8f, 0f, i / 10 * 0.4f - 1.8f);
                // The rank, i/count, rises with the index, so the lowest ranks are the first tufts
                // of each chunk. Yaw is i × 0.1 radians, scale 1, and sun 0.5 throughout.
                GrassFieldData.Write(data.tufts, at + i, p, i * 0.1f, 1f, new Color(0.2f, 0.6f, 0.1f), i / (float)count, 0.5f);
            }
            // Bounds are 4 × 1 × 4 about the centre, so the chunk spans centre.z ± 2. The start
            // index is the running offset into the shared buffer.
            data.chunks[c] = new GrassFieldData.Chunk { bounds = new Bounds(centre, new Vector3(4f, 1f, 4f)), start = at, count = count };
            at += count;
        }
        return data;
    }

    /// <summary>
    /// The meshes have 12 and 6 vertices so that vertex totals can identify which mesh each band
    /// used. Only their vertex counts matter here.
    /// </summary>
    static GrassField Grass(GrassFieldData data, out Mesh high, out Mesh low)
    {
        high = new Mesh { name = "Tuft", vertices = new Vector3[12] };
        low = new Mesh { name = "TuftLow", vertices = new Vector3[6] };
        var go = new GameObject("Grass");
        // The object stays inactive while the fields are assigned. Unity defers a component's
        // Awake and OnEnable until activation, so the field starts up with its data and meshes
        // already set.
        go.SetActive(false);
        var g = go.AddComponent<GrassField>();
        g.data = data; g.tuftMesh = high; g.tuftMeshLow = low; g.material = Lit("Grass");
        go.SetActive(true);
        return g;
    }

    [Fact]
    public void I36_GrassField_ThinsTuftsWithDistanceAndCullsChunks()
    {
        // The camera is 1 m up looking along +z. Chunks at z 5 and 30 are ahead, z -10 is behind,
        // and z 60 is far ahead.
        MainCamera(new Vector3(0f, 1f, 0f), Quaternion.identity);
        var data = Tufts((new Vector3(0f, 0f, 5f), 100), (new Vector3(0f, 0f, 30f), 100),
                         (new Vector3(0f, 0f, -10f), 100), (new Vector3(0f, 0f, 60f), 100));
        var grass = Grass(data, out var high, out var low);
        // DrawMeshInstanced needs instancing on the material, and the field turns it on.
        Assert.True(grass.material.enableInstancing);

        EngineLoop.Step();
        // Only two of the four chunks draw: the one behind the camera and the one 60 m away yield
        // no DrawMeshInstanced call.
        var draws = Graphics.LastFrameDraws.Where(d => d.method == "DrawMeshInstanced").ToList();
        Assert.Equal(2, draws.Count);
        // Near chunk (3 m away): every tuft, full mesh, placed as the data says.
        Assert.Same(high, draws[0].mesh);
        Assert.Equal(100, draws[0].instanceCount);
        data.Read(7, out var p7, out var yaw7, out var s7, out _, out _);
        // The expected matrix is rebuilt from the stored tuft: the yaw is stored in radians and
        // converted to degrees, and the scale is uniform.
        Assert.Equal(Matrix4x4.TRS(p7, Quaternion.Euler(0f, yaw7 * Mathf.Rad2Deg, 0f), Vector3.one * s7), draws[0].matrices[7]);
        Assert.True(draws[0].properties.HasProperty("_GrassColor") && draws[0].properties.HasProperty("_GrassSun"));
        // Far chunk (28 m): density 0.2 (+0.06 slack) keeps the 26 lowest ranks, with the low mesh.
        Assert.Same(low, draws[1].mesh);
        // The nearest point of chunk 1's box (z 28 to 32, y -0.5 to 0.5) to the camera at (0,1,0)
        // is about 28.004 m away. Density at that distance plus 0.06 slack must land between 0.25
        // and 0.27.
        float limit = grass.Density(Mathf.Sqrt(data.chunks[1].bounds.SqrDistance(new Vector3(0f, 1f, 0f)))) + 0.06f;
        Assert.InRange(limit, 0.25f, 0.27f);
        // Ranks in chunk 1 are 0, 0.01, … 0.99, so a limit just above 0.25 admits ranks 0 to 0.25,
        // which is 26 tufts.
        int far = Enumerable.Range(100, 100).Count(i => { data.Read(i, out _, out _, out _, out var c, out _); return c.a < limit; });
        Assert.Equal(far, draws[1].instanceCount);
        // The last tuft below the limit must be the last drawn instance. The far band draws a
        // prefix of the chunk's rank-ordered run, not a scattered subset.
        data.Read(100 + far - 1, out var pl, out _, out _, out _, out _);
        Assert.Equal(pl, (Vector3)draws[1].matrices[far - 1].GetColumn(3));   // the head of the rank-sorted tufts
        // Totals: 100 near tufts on the 12-vertex mesh plus `far` tufts on the 6-vertex mesh, over
        // two draw calls.
        Assert.Equal(100 + far, grass.LastDrawnTufts);
        Assert.Equal(100 * 12 + far * 6, grass.LastDrawnVertices);
        Assert.Equal(2, grass.LastDrawCalls);
        // The field publishes global shader vectors each frame. _GrassPlayerPos is zero in this
        // test's scene, which has no runner.
        Assert.Equal(new Vector4(10f, 22f, 0.3f, 40f), Shader.GetGlobalVector("_GrassLod"));
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_GrassPlayerPos"));

        // The density knob thins every band.
        grass.densityScale = 0.5f;
        EngineLoop.Step();
        var half = Graphics.LastFrameDraws.Select(d => d.instanceCount).ToArray();
        // The failure message lists both counts, and both must drop below their full-density
        // values.
        Assert.True(half[0] < 100 && half[1] < far, string.Join(",", half));
    }

    [Fact]
    public void I37_GrassField_CarriesIslandTuftsWithTheChallengePlatform()
    {
        // The camera is 3 m up and 8 m behind the origin, looking along +z, so both chunks are in
        // view.
        MainCamera(new Vector3(0f, 3f, -8f), Quaternion.identity);
        new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(200f, 0.2f, 200f);
        var platform = new GameObject("TimedChallenge");
        platform.transform.position = new Vector3(0f, 0f, 6f);
        var island = new GameObject("Island");
        island.transform.position = new Vector3(0f, 0f, 6f);
        // The deck's top face is at 0.2 + 0.1 = 0.3, and the ground's top is at 0.1.
        var deck = Cube("Deck", new Vector3(0f, 0.2f, 6f), new Vector3(4f, 0.2f, 4f), island.transform);
        // The second chunk reaches into the carried area but stands on the ground, not the island.
        var data = Tufts((new Vector3(0f, 0.31f, 6f), 100), (new Vector3(0f, 0.11f, 10.5f), 100));
        var grass = Grass(data, out _, out _);
        // All distances are pushed far out so that no thinning happens and every chunk draws all
        // 100 tufts.
        grass.fullDensityDistance = 100f; grass.midDistance = 150f; grass.maxDistance = 200f;
        var challenge = platform.AddComponent<TimedChallengePlatform>();
        challenge.islandRoot = island.transform;
        // islandRoot and boundaryRadius define what moves with the platform: objects under the
        // island within 3 m of it.
        challenge.boundaryRadius = 3f;

        EngineLoop.Step();
        // Two steps give the field time to hand the island tufts to a carried chunk before the
        // draws are read.
        EngineLoop.Step();
        var before = Graphics.LastFrameDraws.ToList();
        // The island chunk was handed to a new carried chunk: the home chunk now draws nothing of it.
        Assert.Equal(new[] { 100, 100 }, before.Select(d => d.instanceCount).OrderBy(n => n).ToArray());

        island.transform.position += new Vector3(0f, -2f, 0f);
        EngineLoop.Step();
        // The carried draw is the one whose first tuft has z < 8. Chunk 0's tufts span z 4.2 to
        // 7.8, and chunk 1's start at 8.7.
        var carried = Graphics.LastFrameDraws.Single(d => ((Vector3)d.matrices[0].GetColumn(3)).z < 8f);
        Assert.Equal(100, carried.instanceCount);
        data.Read(0, out var p0, out _, out _, out _, out _);
        // The carried tufts follow the island down by exactly 2 m.
        Assert.True(Near(p0 + new Vector3(0f, -2f, 0f), carried.matrices[0].GetColumn(3)));
        var home = Graphics.LastFrameDraws.Single(d => d != carried);
        data.Read(100, out var q0, out _, out _, out _, out _);
        // The ground chunk keeps its stored position and is not moved with the island.
        Assert.True(Near(q0, home.matrices[0].GetColumn(3)));
    }

    [Fact]
    public void I38_GrassFieldData_RoundTripsQuantisedTufts()
    {
        var data = ScriptableObject.CreateInstance<GrassFieldData>();
        // Three slots are allocated. Slot 0 is never written, and slots 1 and 2 carry in-range and
        // out-of-range values.
        data.tufts = new byte[3 * GrassFieldData.Stride];
        GrassFieldData.Write(data.tufts, 1, new Vector3(1.5f, -2f, 300.25f), Mathf.PI * 2.5f, 1f, new Color(1f, 0.5f, 0f, 0.1f), 0.75f, 0.2f);
        // Every field here is out of range: negative yaw, scale 9, rank 2 and sun -1. This
        // exercises wrapping and clamping on write or read.
        GrassFieldData.Write(data.tufts, 2, Vector3.zero, -0.01f, 9f, Color.black, 2f, -1f);
        // TuftCount matches the three Stride-sized slots the buffer was sized for.
        Assert.Equal(3, data.TuftCount);

        data.Read(1, out var p, out var yaw, out var scale, out var col, out var sun);
        // Position comes back exactly, unlike the other fields, which come back within
        // quantisation tolerances.
        Assert.Equal(new Vector3(1.5f, -2f, 300.25f), p);
        Assert.InRange(yaw, Mathf.PI * 0.5f - 0.02f, Mathf.PI * 0.5f + 0.02f);   // wrapped to 0..2π, 256 steps
        Assert.InRange(scale, 0.998f, 1.002f);
        // The colour alpha written was 0.1, but the rank 0.75 is read back in its place.
        Assert.Equal(1f, col.r); Assert.InRange(col.g, 0.49f, 0.51f); Assert.Equal(0f, col.b);
        Assert.InRange(col.a, 0.74f, 0.76f);                                      // alpha carries the rank
        Assert.InRange(sun, 0.19f, 0.21f);

        data.Read(2, out _, out yaw, out scale, out col, out sun);
        // -0.01 radians wraps to just under 2π rather than clamping to 0.
        Assert.InRange(yaw, Mathf.PI * 2f - 0.03f, Mathf.PI * 2f);              // just under a turn
        Assert.Equal(1.4f, scale, 4);                                            // clamped to 0.6..1.4
        // Rank 2 reads back as 1, and sun -1 reads back as 0.
        Assert.Equal(1f, col.a); Assert.Equal(0f, sun);
    }

    // ---------------------------------------------------------------- I39

    [Fact]
    public void I39_HorizonHazeSkirt_FollowsEachCameraInTheFogColour()
    {
        // The camera is deliberately offset and rotated, so the checks show the skirt takes the
        // camera's position but not its rotation.
        var cam = MainCamera(new Vector3(10f, 20f, 30f), Quaternion.Euler(10f, 40f, 0f));
        cam.farClipPlane = 5000f;
        // The fog alpha of 0.2 is set so the test can show the skirt colour forces alpha to 1.
        RenderSettings.fogColor = new Color(0.3f, 0.4f, 0.5f, 0.2f);
        var go = new GameObject("Haze");
        var skirt = go.AddComponent<HorizonHazeSkirt>();

        EngineLoop.Step();
        Assert.Equal(cam.transform.position, go.transform.position);
        Assert.Equal(Quaternion.identity, go.transform.rotation);
        // With a far plane of 5000, the skirt is scaled to 4600. The second camera's 20000 gives
        // 9000, not the same fraction of it.
        Assert.Equal(Vector3.one * 4600f, go.transform.localScale);
        Assert.Equal(new Color(0.3f, 0.4f, 0.5f, 1f), Block(go.GetComponent<MeshRenderer>()).GetColor("_BaseColor"));
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        // The skirt mesh is a 65 by 10 vertex grid whose colour alpha fades from the first vertex
        // to the last.
        Assert.Equal(65 * 10, mesh.vertexCount);
        var alpha = mesh.colors.Select(c => c.a).ToArray();
        Assert.Equal(1f, alpha[0]);                    // nadir: solid haze
        Assert.Equal(0f, alpha[alpha.Length - 1]);     // above clearAbove: clear
        Assert.Equal(ShadowCastingMode.Off, go.GetComponent<MeshRenderer>().shadowCastingMode);

        // A second, nearer-clipped camera renders after: the skirt follows it; a fixed colour replaces the fog.
        var second = new GameObject("Second").AddComponent<Camera>();
        // A depth of 1 renders after the main camera's default 0, so the skirt's last placement
        // before drawing is for this camera.
        second.depth = 1f; second.farClipPlane = 20000f;
        second.transform.position = new Vector3(-5f, 0f, 0f);
        skirt.useFogColour = false;
        EngineLoop.Step();
        Assert.Equal(second.transform.position, go.transform.position);
        Assert.Equal(Vector3.one * 9000f, go.transform.localScale);
        // With useFogColour off, the skirt uses its own fixed colour, again with alpha 1.
        Assert.Equal(new Color(0.73f, 0.83f, 0.93f, 1f), Block(go.GetComponent<MeshRenderer>()).GetColor("_BaseColor"));
    }

    // ---------------------------------------------------------------- I41

    [Fact]
    public void I41_OccluderProxy_HidesOnlyItsRenderer()
    {
        // Only the renderer is switched off. The object stays active and its primitive collider
        // stays enabled, so physics still sees the proxy.
        var r = Cube("OccluderProxy", Vector3.zero, Vector3.one);
        r.gameObject.AddComponent<OccluderProxy>();
        EngineLoop.Step();
        Assert.False(r.enabled);
        Assert.True(r.gameObject.activeSelf);
        Assert.True(r.GetComponent<Collider>().enabled);
    }

    // ---------------------------------------------------------------- with the runner

    static Camera FollowCam() => MainCamera(new Vector3(0f, 12f, -25f), Quaternion.Euler(20f, 0f, 0f));

    /// <summary>
    /// Drives the "Move" input action as if a stick were held at (x, z). Halt releases it so the
    /// runner stops.
    /// </summary>
    static void Walk(float x, float z) => UnityEngine.InputSystem.InputDriver.Set("Move", x, z);
    static void Halt() => UnityEngine.InputSystem.InputDriver.Release("Move");

    [Fact]
    public void I32_CollectibleSparkle_GlintsThenBurstsWhenTheRunnerTakesTheCoin()
    {
        FollowCam(); Ground();
        var coin = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        coin.name = "Coin";
        coin.transform.position = new Vector3(0f, 0.8f, 4f);
        coin.AddComponent<MapCoin>();
        coin.AddComponent<CollectibleSparkle>();
        // The sparkle child is found straight after AddComponent, so the component creates it as
        // soon as it is added.
        var glint = coin.transform.Find("~Sparkle").GetComponent<ParticleSystem>();
        EngineLoop.Run(1f);
        Assert.True(glint.isPlaying && glint.particleCount > 0);     // the idle wisp, 6 a second
        // After 1 s of idle emission, the live count must fall between 2 and 10.
        Assert.InRange(glint.particleCount, 2, 10);
        // The runner starts at the origin, 4 m short of the coin, and walks forward along +z.
        var pc = Runner(Vector3.zero);
        Walk(0f, 1f);
        // Collection is detected by the sparkle being unparented from the coin, which must happen
        // within 4 s.
        Assert.True(EngineLoop.RunUntil(() => glint.transform.parent == null, 4f));
        Halt();
        // Off the coin, a 6-glint burst, no more emission, gone 1.5 s later.
        Assert.False(glint.isEmitting);
        Assert.True(glint.particleCount >= 6);
        EngineLoop.Run(1.6f);
        // Unity's overloaded == reports destroyed objects as null, so this shows both the sparkle
        // and the coin were destroyed.
        Assert.True(glint == null);
        Assert.True(coin == null);
    }

    [Fact]
    public void I33_ContactShadows_PutsABlobUnderTheRunner()
    {
        FollowCam(); Ground();
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        var shadows = new GameObject("ContactShadows").AddComponent<ContactShadows>();
        // The material is assigned while the component is disabled and then re-enabled, so its
        // enable logic runs with the material present.
        shadows.enabled = false; shadows.material = Lit("ContactShadows"); shadows.enabled = true;
        var pc = Runner(new Vector3(2f, 0f, 3f));
        // 1.1 s lets the runner settle and the blob be created and placed.
        EngineLoop.Run(1.1f);
        var blob = shadows.transform.Find("ContactShadow_Player");
        Assert.NotNull(blob);
        var r = blob.GetComponent<MeshRenderer>();
        Assert.True(r.enabled);
        // The blob sits within 5 cm of the runner's feet, 0.02 m up.
        Assert.InRange((blob.position - new Vector3(2f, 0.02f, 3f)).magnitude, 0f, 0.05f);
        Assert.True(Near(new Vector3(1.1f, 1f, 1.1f), blob.localScale, 0.01f));
        var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b);
        Assert.Equal(0.35f, b.GetFloat("_Opacity"), 2);                // in sun: the faint blob

        // Under a roof the blob darkens to the shade opacity.
        var roof = new GameObject("Roof"); roof.transform.position = new Vector3(2f, 6f, 3f);
        roof.AddComponent<BoxCollider>().size = new Vector3(30f, 0.5f, 30f);
        EngineLoop.Run(0.5f);
        r.GetPropertyBlock(b);
        Assert.Equal(0.8f, b.GetFloat("_Opacity"), 2);
        // A cloaked runner casts none.
        foreach (var body in pc.GetComponentsInChildren<SkinnedMeshRenderer>()) body.enabled = false;
        EngineLoop.Step();
        Assert.False(r.enabled);
    }

    [Fact]
    public void I42_PlatformVFX_SporesFlyWhenTheRunnerBouncesOnAMushroom()
    {
        FollowCam(); Ground();
        var fx = Fx();
        var shroom = new GameObject("Mushroom");
        shroom.transform.position = new Vector3(0f, 0f, 4f);
        var cap = shroom.AddComponent<BoxCollider>();
        // The trigger box spans y 0 to 1, so the cap top is at 1 m, where the spores appear.
        cap.isTrigger = true; cap.size = new Vector3(2f, 1f, 2f); cap.center = new Vector3(0f, 0.5f, 0f);
        shroom.AddComponent<MushroomJumperBounce>();
        shroom.AddComponent<JumpPad>();   // the pad beside it throws the runner up
        var spores = Pool(fx, "~Pool_Spores");
        var ring = Pool(fx, "~Pool_Ring");
        var pc = Runner(Vector3.zero);
        Walk(0f, 1f);
        // The loop waits until the first spore is emitted, which is the moment of the bounce.
        Assert.True(EngineLoop.RunUntil(() => spores.particleCount > 0, 4f));
        Halt();
        // 7 spores and one ring at the cap top, sized by the 2 m cap.
        Assert.Equal(7, spores.particleCount);
        Assert.Equal(new Vector3(0f, 1f, 4f), spores.transform.position);
        Assert.Equal(1, ring.particleCount);
        Assert.Equal(new Vector3(0f, 1.05f, 4f), ring.transform.position);
        Assert.Equal(0.5f * 1.3f, spores.main.startSize.constantMax, 3);
        // The JumpPad beside the mushroom must still launch the runner above 2 m within a second.
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 2f, 1f));   // and the runner was thrown up
    }

    [Fact]
    public void I43_PlatformVFX_PulsesGoldWhenTheRunnerReachesABeacon()
    {
        FollowCam(); Ground();
        var fx = Fx();
        var root = new GameObject("Beacons");
        root.AddComponent<BeaconNavigator>();
        var beacon = new GameObject("Beacon (1)");
        beacon.transform.SetParent(root.transform, false);
        beacon.transform.position = new Vector3(0f, 0f, 6f);
        // The beacon at z 6 with a 2 m radius is reached when the runner is about 4 m along its
        // walk.
        beacon.AddComponent<NavBeacon>().triggerRadius = 2f;
        var ring = Pool(fx, "~Pool_Ring");
        var glitter = Pool(fx, "~Pool_Glitter");
        Runner(Vector3.zero);
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => ring.particleCount > 0, 4f));
        Halt();
        Assert.Equal(1, ring.particleCount);
        // The ring sits 0.15 m above the beacon base, and the glitter 1.2 m up, tinted gold.
        Assert.Equal(new Vector3(0f, 0.15f, 6f), ring.transform.position);
        Assert.Equal(10, glitter.particleCount);
        Assert.Equal(new Vector3(0f, 1.2f, 6f), glitter.transform.position);
        Assert.Equal(new Color(1f, 0.85f, 0.4f, 0.7f), glitter.main.startColor.color);
    }

    [Fact]
    public void I46_PlatformVFX_GlittersWhenTheRunnerLandsOnAGummy()
    {
        FollowCam(); Ground();
        var fx = Fx();
        // The block spans y 0 to 1, so the runner lands on its top face at 1 m.
        var gummy = Cube("GummyBlock", new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 3f));
        var glitter = Pool(fx, "~Pool_Glitter");
        var ring = Pool(fx, "~Pool_Ring");
        EngineLoop.Step();
        // Glitter already alive before the drop (from any looping emitter sharing the pool) is
        // recorded, so only the landing's motes are counted.
        int loops = glitter.particleCount;
        // The runner is dropped from 4 m onto the block, and the landing fires the ring.
        Runner(new Vector3(0f, 4f, 0f));
        Assert.True(EngineLoop.RunUntil(() => ring.particleCount > 0, 3f));
        // 3–7 pink motes and a pink ring where the feet came down.
        Assert.InRange(glitter.particleCount - loops, 3, 7);
        Assert.Equal(new Color(1f, 0.7f, 0.95f, 0.7f), glitter.main.startColor.color);
        Assert.InRange(ring.transform.position.y, 0.95f, 1.15f);
        Assert.NotNull(gummy.transform.Find("~GummyGlitter"));          // and the gummy got its own loop

        // Landing on a mushroom adds nothing here.
        var shroomCube = Cube("MushroomCap", new Vector3(10f, 0.5f, 0f), new Vector3(3f, 1f, 3f));
        // The test waits until both pools are empty, so anything counted afterwards comes from the
        // mushroom landing.
        Assert.True(EngineLoop.RunUntil(() => glitter.particleCount + ring.particleCount == 0, 3f));
        var pc = Runner(new Vector3(10f, 4f, 0f));
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y < 1.05f, 3f));
        EngineLoop.Run(0.2f);
        // 0.2 s after touching down at cap height, neither pool has emitted.
        Assert.Equal(0, glitter.particleCount + ring.particleCount);
    }

    [Fact]
    public void I47_PlatformVFX_GummyGlitterLoopsOnlyNearTheCamera()
    {
        var cam = MainCamera(new Vector3(0f, 2f, -10f), Quaternion.identity);
        var near = Cube("GummyBear", new Vector3(0f, 0.5f, 0f), Vector3.one);
        // Both names contain "gummy" in different letter cases, and both get a glitter loop.
        var far = Cube("gummy_worm", new Vector3(0f, 0.5f, 100f), Vector3.one);
        // A child called LOD1 under a gummy gets no loop of its own; only the named object does.
        Cube("LOD1", new Vector3(0f, 0.5f, 0f), Vector3.one, near.transform);
        Fx();
        EngineLoop.Run(1.2f);
        var nearLoop = near.transform.Find("~GummyGlitter").GetComponent<ParticleSystem>();
        var farLoop = far.transform.Find("~GummyGlitter").GetComponent<ParticleSystem>();
        Assert.Null(near.transform.Find("LOD1").Find("~GummyGlitter"));
        Assert.True(nearLoop.emission.enabled && nearLoop.isPlaying);
        Assert.False(farLoop.emission.enabled);
        Assert.Equal(0, farLoop.particleCount);
        Assert.True(nearLoop.particleCount > 0);
        // Moving the camera to z 90 puts the far gummy 10 m away and the near one about 90 m away,
        // so the loops swap state.
        cam.transform.position = new Vector3(0f, 2f, 90f);
        EngineLoop.Run(0.6f);
        Assert.False(nearLoop.emission.enabled);
        Assert.True(farLoop.emission.enabled);
    }

    [Fact]
    public void I50_WinPlatformVFX_CelebratesWhenTheRunnerReachesTheGoal()
    {
        FollowCam(); Ground();
        new GameObject("GameManager").AddComponent<GameManager>();
        var goal = new GameObject("Goal");
        goal.transform.position = new Vector3(0f, 0f, 6f);
        var trigger = goal.AddComponent<BoxCollider>();
        // The trigger spans y 0 to 2 around z 6. Its bounds bottom is the base that the spawn
        // heights are measured from.
        trigger.isTrigger = true; trigger.size = new Vector3(8f, 2f, 4f); trigger.center = new Vector3(0f, 1f, 0f);
        goal.AddComponent<VPlatformGoal>();
        GameObject firework;
        using (EngineLoop.BuildPrefab(out firework, "Firework")) firework.AddComponent<ParticleSystem>();
        var win = new GameObject("WinVFX").AddComponent<WinPlatformVFX>();
        // Assigns the non-public serialized field, because the component exposes no setter for it.
        Serialized.Set(win, "fireworkPrefab", firework);
        // -1 marks "not yet won". The handler is removed in finally, so this static event does not
        // keep the test's closure alive or fire into later tests.
        int won = -1;
        System.Action<int> onWon = t => won = t;
        GameManager.OnMatchWon += onWon;
        try
        {
            var pc = Runner(Vector3.zero);
            Walk(0f, 1f);
            Assert.True(EngineLoop.RunUntil(() => won >= 0, 4f));
            Halt();
            // One more step lets the win effects spawn after the event fires.
            EngineLoop.Step();
            Assert.Equal(MatchSession.LocalTeam, won);
            var stars = win.transform.Find("~Win_Stars").GetComponent<ParticleSystem>();
            var column = win.transform.Find("~Win_Column").GetComponent<ParticleSystem>();
            var confetti = win.transform.Find("~Win_Confetti").GetComponent<ParticleSystem>();
            var rings = win.transform.Find("~Win_Rings").GetComponent<ParticleSystem>();
            Assert.Equal(60, stars.particleCount);
            Assert.Equal(new Vector3(0f, 2.3f, 6f), stars.transform.position);   // 2 m over the deck (bounds bottom + 0.3)
            Assert.True(column.isEmitting && confetti.isEmitting);
            // The confetti starts 18.3 m up, from the same bounds-bottom-plus-0.3 base as the
            // stars.
            Assert.Equal(new Vector3(0f, 18.3f, 6f), confetti.transform.position);
            EngineLoop.Run(0.35f);
            Assert.Equal(3, rings.particleCount);                                // three rings 0.14 s apart
            EngineLoop.Run(3f);
            // Fireworks every 0.35–0.8 s, 14–26 m over the deck, at 2.5 scale, each gone after 4 s.
            var shells = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(p => p.name.StartsWith("Firework")).ToList();
            // Over 3 s with launches every 0.35 to 0.8 s, about 4 to 8 shells are expected, and
            // the range allows up to 10. None has reached its 4 s lifetime yet.
            Assert.InRange(shells.Count, 4, 10);
            Assert.All(shells, f => Assert.InRange(f.transform.position.y, 14f, 26.3f));
            Assert.All(shells, f => Assert.Equal(Vector3.one * 2.5f, f.transform.localScale));
            EngineLoop.Run(5f);
            // 5 s later, both the column and the confetti have stopped emitting.
            Assert.False(column.emission.enabled || confetti.emission.enabled);
        }
        finally { GameManager.OnMatchWon -= onWon; }
    }

    [Fact]
    public void I30_AmbientLifeVFX_ButterfliesFlyOverBananaPatchesNearTheCamera()
    {
        var cam = MainCamera(new Vector3(0f, 2f, -10f), Quaternion.identity);
        var patch = new GameObject("BananaPatch");
        // The leaves span x -3 to -1 and 3 to 5, and z -1 to 1 and 1 to 3, at heights 0 to 2.
        Cube("BananaLeaf_A", new Vector3(-2f, 1f, 0f), new Vector3(2f, 2f, 2f), patch.transform);
        Cube("BananaLeaf_B", new Vector3(4f, 1f, 2f), new Vector3(2f, 2f, 2f), patch.transform);
        var life = new GameObject("AmbientLife").AddComponent<AmbientLifeVFX>();
        Assert.Null(life.transform.Find("~Ambient_Motes"));        // motes are off by default
        EngineLoop.Step();
        var flock = patch.transform.Find("~Ambient_Butterflies").GetComponent<ParticleSystem>();
        // Over the patch's bounds centre, 1.2 m up, in a box 80 % of its footprint (at least 3 m).
        Assert.True(Near(new Vector3(1f, 2.2f, 1f), flock.transform.position));
        Assert.True(Near(new Vector3(6.4f, 2.5f, 3.2f), flock.shape.scale));
        Assert.Equal(9, flock.main.maxParticles);
        EngineLoop.Run(3f);
        Assert.True(flock.emission.enabled && flock.isPlaying);
        Assert.InRange(flock.particleCount, 1, 9);
        cam.transform.position = new Vector3(0f, 2f, -80f);
        // After the camera pulls back to 80 m behind, emission stops within 0.7 s, but live
        // butterflies are not cleared.
        EngineLoop.Run(0.7f);
        Assert.False(flock.emission.enabled);
        Assert.True(flock.particleCount > 0);                      // the ones in the air live on
    }

    [Fact]
    public void I48_SurfaceDust_ColoursDustByNameMaterialOrAlbedo()
    {
        // Builds a unit cube with the given material, which may be null, and returns its collider,
        // which is what ColorFor reads.
        Collider Box(string name, Material m = null, Transform parent = null)
        {
            var r = Cube(name, Vector3.zero, Vector3.one, parent);
            r.sharedMaterial = m;
            return r.GetComponent<Collider>();
        }
        // A null collider yields SurfaceDust.Default.
        Assert.Equal(SurfaceDust.Default, SurfaceDust.ColorFor(null, Vector3.zero));
        // Keywords in the collider, its parent, material or texture names, in priority order.
        var candy = SurfaceDust.ColorFor(Box("CandyRoad"), Vector3.zero);
        Assert.Equal(new Color(0.88f, 0.8f, 0.92f), candy);
        var street = new GameObject("Street").transform;
        // "Tile" has no keyword of its own, but its parent is named "Street", which selects the
        // street dust.
        Assert.Equal(new Color(0.72f, 0.7f, 0.67f), SurfaceDust.ColorFor(Box("Tile", null, street), Vector3.zero));
        var tex = new Texture2D(4, 4) { name = "T_Moss" };
        var mossMat = Lit("M_Floor"); mossMat.SetTexture("_BaseMap", tex);
        // The keyword here is only in the texture name, T_Moss. It maps to the same colour a green
        // albedo gives below.
        Assert.Equal(new Color(0.66f, 0.52f, 0.36f), SurfaceDust.ColorFor(Box("Floor", mossMat), Vector3.zero));
        // No keyword: the albedo, washed out to a dusty brightness (a green albedo reads as grass).
        var red = Lit("M_Plain"); red.SetColor("_BaseColor", new Color(0.8f, 0.1f, 0.1f));
        var dust = SurfaceDust.ColorFor(Box("Block", red), Vector3.zero);
        // The red (0.8,0.1,0.1) has hue 0, saturation (0.8 − 0.1)/0.8 = 0.875 and value 0.8. The
        // dust keeps hue and value and scales saturation to 0.875 × 0.45 ≈ 0.394.
        Color.RGBToHSV(dust, out float h, out float sat, out float v);
        Assert.InRange(h, 0f, 0.01f);
        Assert.Equal(0.875f * 0.45f, sat, 2);
        Assert.Equal(0.8f, v, 2);
        var green = Lit("M_Green"); green.SetColor("_BaseColor", new Color(0.2f, 0.7f, 0.2f));
        // A green albedo with no keyword falls into the same colour as the moss texture.
        Assert.Equal(new Color(0.66f, 0.52f, 0.36f), SurfaceDust.ColorFor(Box("Slab", green), Vector3.zero));
        // A textured material averages its pixels.
        var px = new Texture2D(8, 8) { name = "T_Plain" };
        // Every pixel is (0.1,0.1,0.6), whose hue is 4/6 = 2/3. Matching that hue shows the
        // texture, not the white default base colour, decided the dust.
        px.SetPixels(Enumerable.Repeat(new Color(0.1f, 0.1f, 0.6f), 64).ToArray()); px.Apply();
        var blue = Lit("M_Blue"); blue.SetTexture("_BaseMap", px);
        Color.RGBToHSV(SurfaceDust.ColorFor(Box("Panel", blue), Vector3.zero), out h, out _, out _);
        Assert.Equal(2f / 3f, h, 2);
    }
}
