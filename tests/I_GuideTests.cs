// Area I tests: the buddy guide and its routes, beacons and checkpoints, the speech bubble and the edge walls,
// driven through the loop with the real runner (PlayerPrefab) moved by its own input.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LevelRig;

public class I_GuideTests : EngineTest
{
    // ---------------------------------------------------------------- the scene pieces

    static Camera Cam()
    {
        // Tagging the object MainCamera lets Camera.main find it, which the speech-bubble
        // billboard check in I25 reads. It sits 12 m up and 25 m back, pitched 20° down.
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.SetPositionAndRotation(new Vector3(0f, 12f, -25f), Quaternion.Euler(20f, 0f, 0f));
        return go.AddComponent<Camera>();
    }

    /// <summary>
    /// The tests read the second value as movement along world +z: Walk(0f, 1f) carries the runner
    /// up the routes and beacon lines, which all run toward +z. The drive stays set across frames
    /// until Halt releases it, so each test halts before its next checks.
    /// </summary>
    static void Walk(float x, float z) => InputDriver.Set("Move", x, z);
    static void Halt() => InputDriver.Release("Move");

    /// <summary>A BuddyPath with its waypoints as children, hovering `hover` m above the given ground points.</summary>
    static BuddyPath Route(string name, params Vector3[] points)
    {
        // The waypoints are created in order as children, so child index i is waypoint i.
        // BuddyPath and Stop both rely on that ordering.
        var go = new GameObject(name);
        var path = go.AddComponent<BuddyPath>();
        for (int i = 0; i < points.Length; i++)
        {
            var p = new GameObject("P" + i);
            // Parenting with worldPositionStays false and then setting the world position puts
            // each waypoint exactly 1.8 m above its ground point, whatever the route's own
            // transform.
            p.transform.SetParent(go.transform, false);
            p.transform.position = points[i] + Vector3.up * 1.8f;
        }
        return path;
    }

    /// <summary>
    /// The BuddyPoint goes on the waypoint child at `index`, and waitForPlayer is always set. Only
    /// points made here are stops; a BuddyPoint added directly keeps its own default, as I10 and
    /// I11 do.
    /// </summary>
    static BuddyPoint Stop(BuddyPath path, int index, float radius = 3f, BuddyPoint.Mood mood = BuddyPoint.Mood.Calm, bool celebrate = true)
    {
        var bp = path.transform.GetChild(index).gameObject.AddComponent<BuddyPoint>();
        bp.waitForPlayer = true; bp.waitRadius = radius; bp.mood = mood; bp.celebrate = celebrate;
        return bp;
    }

    /// <summary>Which pictogram the emote quad shows: "!" "?" "heart" "X", or null when hidden.</summary>
    static string Emote(BuddyGuide b)
    {
        // An inactive emote quad counts as hidden, whatever texture its property block still
        // holds.
        if (!b.emote.gameObject.activeSelf) return null;
        var block = new MaterialPropertyBlock();
        b.emote.GetPropertyBlock(block);
        var tex = (Texture2D)block.GetTexture("_BaseMap");
        // Two texels are read from the texture set as _BaseMap: one at (48, 48) and one 14 rows
        // higher at (48, 62).
        Color c = tex.GetPixel(48, 48), up = tex.GetPixel(48, 62);
        // The order of checks matters. Both the heart and the X have a strongly red centre texel,
        // so the heart, which also carries blue above 0.35, is tested first. Anything not
        // red-centred is told apart by the upper texel: a dark one means "!", otherwise "?".
        if (c.r > 0.8f && c.b > 0.35f) return "heart";
        if (c.r > 0.8f) return "X";
        return up.r < 0.4f ? "!" : "?";
    }

    /// <summary>
    /// Counts the one-shot plays recorded on every AudioSource on the guide, so the tests can
    /// compare the count before and after a step.
    /// </summary>
    static int Chirps(BuddyGuide b) => b.GetComponents<AudioSource>().Sum(a => a.OneShots.Count);

    /// <summary>
    /// Gives the guide's distance along its active route. A null ActivePath throws a
    /// NullReferenceException.
    /// </summary>
    static float Along(BuddyGuide b) => b.ActivePath.Project(b.transform.position, out _);

    // ---------------------------------------------------------------- I1

    [Fact]
    public void I1_BuddyGuide_AnnouncesItselfWhenTheLocalRunnerAppears()
    {
        Cam(); Ground();
        var pip = Buddy();
        EngineLoop.Step();
        Assert.Equal(BuddyGuide.State.Hidden, pip.CurrentState);
        // includeInactive is true, so renderers on inactive children are checked as well. The
        // emote quad is left out because its visibility is tracked through activeSelf.
        Assert.All(pip.GetComponentsInChildren<Renderer>(true).Where(r => r != pip.emote), r => Assert.False(r.enabled));
        Assert.False(pip.glow.enabled);

        // A yaw of 90° makes the runner face +x. The expected intro spot is therefore (3 + 1.6, 2,
        // 4), with 0.5 m allowed either way.
        var pc = Runner(new Vector3(3f, 0f, 4f), 90f);
        EngineLoop.Step();
        Assert.Equal(BuddyGuide.State.Intro, pip.CurrentState);
        // 1.6 m in front of the head (the runner faces +x), with a burst, a heart and a happy chirp.
        var front = pc.transform.position + Vector3.up * 2f + Vector3.right * 1.6f;
        Assert.InRange((pip.transform.position - front).magnitude, 0f, 0.5f);
        Assert.True(pip.burst.particleCount >= 40);
        Assert.Equal("heart", Emote(pip));
        Assert.Equal(1, Chirps(pip));
        Assert.True(pip.core.enabled && pip.glow.enabled);

        // No route anywhere: after the 1.2 s intro Pip keeps the runner company.
        EngineLoop.Run(1.3f);
        Assert.Equal(BuddyGuide.State.Companion, pip.CurrentState);
    }

    // ---------------------------------------------------------------- I2

    [Fact]
    public void I2_BuddyGuide_LeadsTheRunnerAlongTheBestFittingRoute()
    {
        Cam(); Ground();
        // Main passes through the runner's spawn point, while Side runs parallel 12 m off.
        // Run(1.4f) outlasts the intro, and the test expects Main to be picked and led.
        var main = Route("Main", new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 30f), new Vector3(0f, 0f, 80f));
        var side = Route("Side", new Vector3(12f, 0f, -5f), new Vector3(12f, 0f, 80f));
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Assert.Same(main, pip.ActivePath);
        Assert.Equal(BuddyGuide.State.Lead, pip.CurrentState);

        Walk(0f, 1f);
        EngineLoop.Run(3f);
        // Flying 5–7 m ahead along the route, never more than 7.5 m away in a straight line.
        float lead = pip.LeadAlongPath;
        Assert.InRange(lead, 4f, 8f);
        // The distance is measured from a point 1.2 m above the runner's feet. The 8.2 m ceiling
        // leaves slack over the 7.5 m straight-line limit, and the 3 m floor keeps the guide from
        // sitting on the runner.
        Assert.InRange((pip.transform.position - (pc.transform.position + Vector3.up * 1.2f)).magnitude, 3f, 8.2f);
        Assert.InRange(Mathf.Abs(pip.transform.position.x), 0f, 0.6f);
        // Walking +z follows the waypoint order, so the expected direction along the route is +1.
        Assert.Equal(1, pip.Direction);
        Halt();
        Assert.Same(main, pip.ActivePath);
        Assert.NotSame(side, pip.ActivePath);
    }

    // ---------------------------------------------------------------- I3

    [Fact]
    public void I3_BuddyGuide_WaitsAtAStopAndPingsUntilTheRunnerComes()
    {
        Cam(); Ground();
        var path = Route("Route", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 20f), new Vector3(0f, 0f, 50f));
        // Waypoint 1 stands at z 20, raised 1.8 m, with a 3 m wait radius and the Jump mood that
        // the colour check below relies on.
        var stop = Stop(path, 1, radius: 3f, mood: BuddyPoint.Mood.Jump);
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Walk(0f, 1f);
        // The runner stops at z 15.2, outside the 3 m radius around z 20, so the guide must wait
        // rather than move on.
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.z > 15.2f, 6f));
        Halt();
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Wait, 3f));
        EngineLoop.Run(0.5f);
        Assert.InRange((pip.transform.position - stop.transform.position).magnitude, 0f, 1.8f);
        int rings = pip.ring.particleCount;
        // Over 3.3 s, pings at 1.6 s and 3.2 s add exactly two ring particles. A shorter run would
        // catch only one ping, and a run past 4.8 s would catch three.
        EngineLoop.Run(3.3f);
        Assert.Equal(BuddyGuide.State.Wait, pip.CurrentState);
        Assert.Equal(rings + 2, pip.ring.particleCount);          // a ping every 1.6 s with the runner near
        // Waiting at a Jump stop, the core glows in the jump colour.
        var block = new MaterialPropertyBlock();
        pip.core.GetPropertyBlock(block);
        // The expected emission is the base cyan blended 60 % toward jumpColor and brightened by
        // 1.1, the same formula I10 uses for Danger.
        var expected = Color.Lerp(new Color(0.45f, 0.85f, 0.95f), pip.jumpColor, 0.6f) * 1.1f;
        Assert.InRange((block.GetColor("_EmissionColor") - expected).maxColorComponent, -0.03f, 0.03f);

        // Walking into the stop's radius sends Pip on.
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState != BuddyGuide.State.Wait, 3f));
        Halt();
        // The state must leave Wait before the runner has gone past z 21, so the 3 m radius around
        // z 20 is what triggers it, not some later point.
        Assert.InRange(pc.transform.position.z, 15f, 21f);
    }

    [Fact]
    public void I3_BuddyGuide_CallsARunnerStandingFarFromTheStop()
    {
        Cam(); Ground();
        var path = Route("Route", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 20f), new Vector3(0f, 0f, 50f));
        Stop(path, 1, radius: 3f);
        var pip = Buddy();
        // Abreast of the Stop but 10 m off the route: Pip waits on the Stop and calls out "!" with a chirp.
        Runner(new Vector3(10f, 0f, 19.45f), -90f);
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Wait, 4f));
        int rings = pip.ring.particleCount, chirps = Chirps(pip);
        // 2.1 s of once-a-second pings yields two ring particles. Compare the 1.6 s interval for a
        // nearby runner in the test above.
        EngineLoop.Run(2.1f);
        Assert.Equal(rings + 2, pip.ring.particleCount);          // a ping a second while the runner is > 10 m away
        Assert.True(EngineLoop.RunUntil(() => Emote(pip) == "!", 1f));
        Assert.True(Chirps(pip) > chirps);
    }

    // ---------------------------------------------------------------- I4

    [Fact]
    public void I4_BuddyGuide_CelebratesAReachedStop()
    {
        Cam(); Ground();
        var path = Route("Route", new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, 60f));
        // The stop sits at z 12 with a tighter 2 m radius, so the runner reaches it soon after the
        // intro.
        Stop(path, 1, radius: 2f);
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Celebrate, 6f));
        Halt();
        Assert.Equal(1, pip.Celebrations);
        // Reaching the stop fires 16 confetti particles and one floor ring together with the heart
        // emote.
        Assert.Equal(16, pip.confetti.particleCount);
        Assert.Equal(1, pip.floorRing.particleCount);
        Assert.Equal("heart", Emote(pip));
        int chirps = Chirps(pip);
        EngineLoop.Run(0.5f);
        // 0.5 s is long enough for the ta-da, which plays 0.45 s after the first chirp, to add
        // exactly one more play.
        Assert.Equal(chirps + 1, Chirps(pip));                    // the ta-da 0.45 s after the happy chirp
        Assert.InRange((pip.transform.position - pc.transform.position).magnitude, 0.8f, 3.2f);   // lapping the runner
        // After celebrating, the guide goes back to leading. The count stays at 1, so the same
        // stop is not celebrated twice.
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Lead, 2f));
        Assert.Equal(1, pip.Celebrations);
    }

    // ---------------------------------------------------------------- I5

    [Fact]
    public void I5_BuddyGuide_HoldsAtAForkUntilTheRunnerPicksABranch()
    {
        Cam(); Ground();
        var trunk = Route("Trunk", new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 14f), new Vector3(0f, 0f, 40f));
        // Both branches start at Vector3.zero, but setting forkFrom below snaps their first point
        // onto trunk waypoint 1 (z 14), as I12 shows. They then split toward x −14 and x +14.
        var left = Route("Left", Vector3.zero, new Vector3(-14f, 0f, 26f));
        var right = Route("Right", Vector3.zero, new Vector3(14f, 0f, 26f));
        left.forkFrom = right.forkFrom = trunk.transform.GetChild(1);
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Walk(0f, 1f);
        // The runner halts short of the z 14 split without heading toward either branch, which
        // leaves the guide undecided.
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.z > 9.5f, 5f));
        Halt();
        EngineLoop.Run(1f);
        // Undecided: Pip holds at the split (z 14) and asks "which way?".
        Assert.Same(trunk, pip.ActivePath);
        var junction = trunk.transform.GetChild(1).position;
        Assert.InRange((pip.transform.position - junction).magnitude, 0f, 1.6f);
        Assert.True(EngineLoop.RunUntil(() => Emote(pip) == "?", 5f));

        // Heading firmly toward the right branch commits to it.
        Walk(0.8f, 0.6f);
        Assert.True(EngineLoop.RunUntil(() => pip.ActivePath == right, 4f));
        Halt();
        Assert.Equal(BuddyGuide.State.Lead, pip.CurrentState);
    }

    // ---------------------------------------------------------------- I6

    [Fact]
    public void I6_BuddyGuide_FetchesARunnerWhoStraysFromTheRoute()
    {
        Cam(); Ground();
        var path = Route("Route", new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 60f));
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Walk(1f, 0f);
        // The route runs along x = 0. Walking +x, the guide switches to Return once the runner is
        // 14–16 m off the route.
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Return, 6f));
        Assert.InRange(pc.transform.position.x, 14f, 16f);
        Halt();
        EngineLoop.Run(1f);
        // Circling the runner's head.
        var head = pc.transform.position + Vector3.up * 1.6f;
        Assert.InRange((pip.transform.position - head).magnitude, 0.5f, 2.5f);

        int chirps = Chirps(pip);
        Walk(-1f, 0f);
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Lead, 4f));
        // Walking back, leading resumes by x 7.2, well before the runner is back on the route, and
        // a chirp marks the change.
        Assert.InRange(pc.transform.position.x, 0f, 7.2f);
        Assert.True(Chirps(pip) > chirps);
        Halt();
    }

    // ---------------------------------------------------------------- I7

    [Fact]
    public void I7_BuddyGuide_KeepsTheRunnerCompanyAwayFromRoutes()
    {
        Cam(); Ground();
        // The only route lies 60 m away in x, too far for the guide to take it up.
        Route("FarRoute", new Vector3(60f, 0f, 0f), new Vector3(60f, 0f, 50f));
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(2f);
        Assert.Equal(BuddyGuide.State.Companion, pip.CurrentState);
        Assert.Null(pip.ActivePath);
        // Beside the runner at shoulder height, a little ahead of where they face.
        var rel = pip.transform.position - pc.transform.position;
        Assert.InRange(rel.y, 1.4f, 2.5f);
        // The z range assumes the runner faces +z at spawn, so the guide hovers 0.4–2 m ahead, off
        // to one side by 0.2–1.4 m.
        Assert.InRange(rel.z, 0.4f, 2f);
        Assert.InRange(Mathf.Abs(rel.x), 0.2f, 1.4f);

        // Walking within reach of a route, Pip starts leading it.
        Walk(1f, 0f);
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Lead, 15f));
        Halt();
        // Leading starts somewhere between x 30 and x 60, so a route within 30 m is close enough
        // to be taken up.
        Assert.InRange(pc.transform.position.x, 60f - 30f, 60f);
    }

    // ---------------------------------------------------------------- I8

    [Fact]
    public void I8_BuddyGuide_WarnsThatTheRunnerIsGoingTheWrongWay()
    {
        Cam(); Ground();
        // A route running 160 m along z with the runner in the middle. Walking −z goes against the
        // waypoint order.
        Route("Route", new Vector3(0f, 0f, -80f), new Vector3(0f, 0f, 80f));
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.4f);
        Walk(0f, -1f);
        Assert.True(EngineLoop.RunUntil(() => Emote(pip) == "X", 5f));
        var caption = pip.GetComponentInChildren<TMPro.TextMeshPro>();
        Assert.True(caption.gameObject.activeSelf);
        Assert.Equal("You're moving the wrong way!", caption.text);
        Halt();
    }

    // ---------------------------------------------------------------- I9

    [Fact]
    public void I9_BuddyGuide_PoofsOverAfterTheRunnerIsTeleported()
    {
        Cam(); Ground();
        var pip = Buddy();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(2f);
        int burst = pip.burst.particleCount;
        // The final true argument is passed along with the 80 m jump. Two Steps are then allowed
        // before the check.
        pc.Motor.SetPositionAndRotation(new Vector3(80f, 0f, 0f), Quaternion.identity, true);
        EngineLoop.Step();
        EngineLoop.Step();
        // Bursts at both ends (20 + 35) and Pip is beside the runner at once.
        Assert.True(pip.burst.particleCount >= burst + 55);
        Assert.InRange((pip.transform.position - pc.transform.position).magnitude, 0f, 4f);
    }

    // ---------------------------------------------------------------- I10 / I14

    [Fact]
    public void I10_BuddyGuide_AnimatesColoursItsMoodAndChirps()
    {
        Cam(); Ground();
        var path = Route("Route", new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, 60f));
        // The Danger BuddyPoint is added without Stop, so waitForPlayer keeps its default. Point 1
        // at z 8 only colours the approach and does not halt the guide.
        path.transform.GetChild(1).gameObject.AddComponent<BuddyPoint>().mood = BuddyPoint.Mood.Danger;
        var pip = Buddy();
        var wingRest = pip.wings[0].localRotation;
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(1.5f);
        Assert.Equal(BuddyGuide.State.Lead, pip.CurrentState);
        EngineLoop.Run(0.5f);
        var block = new MaterialPropertyBlock();
        pip.core.GetPropertyBlock(block);
        var e = block.GetColor("_EmissionColor");
        // Heading into a Danger point: the danger red, flashing between 125 % and 80 %.
        var danger = Color.Lerp(new Color(0.45f, 0.85f, 0.95f), pip.dangerColor, 0.6f) * 1.1f;
        // The pulse factor is read from the red channel alone. The next check then requires the
        // whole colour to match danger × pulse, so the factor must be 1.25 or 0.8 in every
        // channel.
        float pulse = e.r / danger.r;
        Assert.True(Mathf.Abs(pulse - 1.25f) < 0.03f || Mathf.Abs(pulse - 0.8f) < 0.03f, e.ToString());
        Assert.InRange((e - danger * pulse).maxColorComponent, -0.03f, 0.03f);
        Assert.True(pip.glow.color.r > pip.glow.color.b);
        Assert.NotEqual(wingRest, pip.wings[0].localRotation);
        // Chirps are synthesised at 22 050 Hz on its own Sfx-tagged source.
        var src = pip.GetComponents<AudioSource>().First(a => a.OneShots.Count > 0);
        Assert.Equal(22050, src.OneShots[0].clip.frequency);
        Assert.Equal(1, src.OneShots[0].clip.channels);
        Assert.Equal(TELVOVIO.Audio.AudioChannel.Sfx, pip.GetComponent<TELVOVIO.Audio.AudioChannelSource>().channel);
    }

    [Fact]
    public void I14_BuddyRobotRig_FansTheGuidesMoodOutToLampsAndThruster()
    {
        Cam(); Ground();
        var pip = Buddy(robotRig: true);
        var rig = pip.GetComponent<BuddyRobotRig>();
        var pc = Runner(Vector3.zero);
        EngineLoop.Run(2f);
        var core = new MaterialPropertyBlock(); pip.core.GetPropertyBlock(core);
        var lamp = new MaterialPropertyBlock(); rig.moodLights[0].GetPropertyBlock(lamp);
        var mood = core.GetColor("_EmissionColor");
        Assert.True(mood.maxColorComponent > 0.1f);
        var lit = lamp.GetColor("_EmissionColor");
        // The lamp's emission must be the core's mood colour × 1.3, with its largest channel
        // difference between 0 and 0.25. The lamp's base colour is capped at half the mood's
        // brightest channel plus 0.1.
        Assert.InRange((lit - mood * 1.3f).maxColorComponent, 0f, 0.25f);
        Assert.InRange(lamp.GetColor("_BaseColor").maxColorComponent, 0f, mood.maxColorComponent * 0.5f + 0.1f);
        float idleRate = rig.thruster.emission.rateOverTime.constant;

        // Pip flies after a running runner: the thruster surges.
        Walk(0f, 1f);
        EngineLoop.Run(1.5f);
        Halt();
        // Chasing a running runner must raise the thruster's constant emission rate by more than 5
        // over idle and keep it between 18 and 60.
        Assert.True(rig.thruster.emission.rateOverTime.constant > idleRate + 5f);
        Assert.InRange(rig.thruster.emission.rateOverTime.constant, 18f, 60f);
        Assert.NotEqual(Quaternion.identity, rig.antenna.localRotation);
    }

    // ---------------------------------------------------------------- beacons

    /// <summary>A beacon chain as the map holds it: the navigator and its checkpoints on one object, the beacons
    /// under it named with their order numbers (highest first), each with a still base and a spinning crown.</summary>
    static BeaconNavigator Beacons(float radius, params (string name, Vector3 at)[] beacons)
    {
        var root = new GameObject("Beacons");
        // Building under an inactive root defers the components' Awake and OnEnable until
        // SetActive(true). By then every beacon child exists and each triggerRadius is set, so the
        // navigator sees the whole chain at once.
        root.SetActive(false);
        var nav = root.AddComponent<BeaconNavigator>();
        root.AddComponent<BeaconCheckpoints>();
        foreach (var (name, at) in beacons)
        {
            var b = new GameObject(name);
            b.transform.SetParent(root.transform, false);
            b.transform.position = at;
            var baseStone = new GameObject("Base"); baseStone.transform.SetParent(b.transform, false);
            baseStone.AddComponent<MeshRenderer>();
            var crown = new GameObject("Crown"); crown.transform.SetParent(b.transform, false);
            crown.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            crown.AddComponent<MeshRenderer>();
            // The beacon's name carries its order number, which the navigator sorts on; it is not
            // derived from its position.
            b.AddComponent<NavBeacon>().triggerRadius = radius;
        }
        root.SetActive(true);
        return nav;
    }

    /// <summary>
    /// The numbers 30, 20 and 10 sort highest first, so the chain runs z 8, 20, 32 in the direction
    /// the runner walks.
    /// </summary>
    static BeaconNavigator Line(float radius = 3f) =>
        Beacons(radius, ("Beacon (30)", new Vector3(0f, 0f, 8f)), ("Beacon (20)", new Vector3(0f, 0f, 20f)), ("Beacon (10)", new Vector3(0f, 0f, 32f)));

    [Fact]
    public void I18_BeaconNavigator_SortsTheChainByNumberHighestFirst()
    {
        var nav = Beacons(3f, ("Beacon (10)", Vector3.zero), ("Beacon (40)", Vector3.zero), ("Beacon", Vector3.zero), ("Beacon (20)", Vector3.zero));
        EngineLoop.Step();
        // The unnumbered "Beacon" sorts after every numbered one.
        Assert.Equal(new[] { "Beacon (40)", "Beacon (20)", "Beacon (10)", "Beacon" }, nav.chain.Select(b => b.name).ToArray());
        Assert.Equal(0, nav.ActiveIndex);
        // Only the beacon at ActiveIndex 0 starts active.
        Assert.Equal(new[] { true, false, false, false }, nav.chain.Select(b => b.IsActive).ToArray());

        // Without beacons the navigator warns and switches itself off.
        var empty = new GameObject("Empty").AddComponent<BeaconNavigator>();
        EngineLoop.Step();
        Assert.False(empty.enabled);
        Assert.Equal(-1, empty.ActiveIndex);
    }

    [Fact]
    public void I19_BeaconNavigator_RunnerReachesEachBeaconInTurnToCompletion()
    {
        Cam(); Ground();
        var nav = Line();
        int completed = 0;
        // A fresh UnityEvent is assigned first, so AddListener has an event instance to attach to.
        nav.onChainCompleted = new UnityEngine.Events.UnityEvent();
        nav.onChainCompleted.AddListener(() => completed++);
        var reached = new System.Collections.Generic.List<int>();
        nav.BeaconReached += reached.Add;
        var pc = Runner(Vector3.zero);
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => reached.Count == 1, 4f));
        // With the first beacon at z 8 and a 3 m trigger radius, the claim lands at z 4.5–6.
        Assert.InRange(pc.transform.position.z, 4.5f, 6f);            // 3 m short of the first beacon
        Assert.Equal(1, nav.ActiveIndex);
        Assert.False(nav.chain[0].IsActive);
        // The next beacon lights 0.35 s after the claim. It is still dark right after it, and lit
        // after Run(0.4f).
        Assert.False(nav.chain[1].IsActive);                          // lit 0.35 s later
        EngineLoop.Run(0.4f);
        Assert.True(nav.chain[1].IsActive);
        Assert.True(EngineLoop.RunUntil(() => nav.Completed, 10f));
        Halt();
        Assert.Equal(new[] { 0, 1, 2 }, reached);
        // After the last claim, ActiveIndex drops to −1, onChainCompleted has fired exactly once,
        // and every beacon is dark.
        Assert.Equal(-1, nav.ActiveIndex);
        Assert.Equal(1, completed);
        Assert.All(nav.chain, b => Assert.False(b.IsActive));
    }

    [Fact]
    public void I19_BeaconNavigator_ClaimsOnlyTheActiveBeaconOutsideTheBusyWindow()
    {
        var nav = Line();
        var reached = new System.Collections.Generic.List<int>();
        nav.BeaconReached += reached.Add;
        EngineLoop.Step();
        // Claiming a beacon that is not the active one is ignored without raising BeaconReached.
        nav.Claim(nav.chain[1]);                                       // not the active one
        Assert.Empty(reached);
        nav.Claim(nav.chain[0]);
        // A second claim within 0.6 s of an accepted one is dropped even when it names the new
        // active beacon. After Run(0.7f) the same claim goes through.
        nav.Claim(nav.chain[1]);                                       // inside the 0.6 s busy window
        Assert.Equal(new[] { 0 }, reached);
        EngineLoop.Run(0.7f);
        nav.Claim(nav.chain[1]);
        Assert.Equal(new[] { 0, 1 }, reached);
    }

    [Fact]
    public void I20_BeaconNavigator_SkipsForwardResumesEitherWayAndRetargetsAfterALongFall()
    {
        Cam(); Ground();
        // Beacons 0, 2 and 3 sit at height 30 and beacon 1 sits on the ground at z 30. That puts
        // the ground beacon nearest to a runner who lands below the ledge.
        var nav = Beacons(3f, ("Beacon (40)", new Vector3(0f, 30f, 0f)), ("Beacon (30)", new Vector3(0f, 0f, 30f)),
            ("Beacon (20)", new Vector3(0f, 30f, 60f)), ("Beacon (10)", new Vector3(0f, 30f, 90f)));
        var ledge = new GameObject("Ledge"); ledge.transform.position = new Vector3(0f, 29.5f, 0f);
        // Centred at y 29.5 and 1 m tall, the ledge's top is at y 30, so a runner placed at 30.05
        // starts just above it.
        ledge.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 6f);
        EngineLoop.Step();
        nav.SkipTo(2);
        Assert.Equal(2, nav.ActiveIndex);
        Assert.True(nav.chain[2].IsActive && !nav.chain[0].IsActive);
        // SkipTo ignores a target behind the current index, while ResumeFrom below moves either
        // way.
        nav.SkipTo(1);                                                 // forward only
        Assert.Equal(2, nav.ActiveIndex);
        nav.ResumeFrom(0);                                             // either way
        Assert.Equal(0, nav.ActiveIndex);
        Assert.True(nav.chain[0].IsActive && !nav.chain[2].IsActive);

        // A runner dropping 30 m off the ledge lands nearest the second beacon: the chain retargets to it.
        var pc = Runner(new Vector3(0f, 30.05f, 0f));
        // The runner settles for 0.5 s, walks +z off the 6 m ledge, and falls below 20 m before
        // being halted. The helper then waits for a grounded landing under 1 m and takes one more
        // Step so the navigator reacts to it.
        void DropOffTheLedge()
        {
            EngineLoop.Run(0.5f);
            Walk(0f, 1f);
            Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y < 20f, 6f));
            Halt();
            Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y < 1f, 6f));
            EngineLoop.Step();
        }
        DropOffTheLedge();
        // Landing near (0, 0, 4) puts the runner about 26 m from beacon 1 at (0, 0, 30) and about
        // 30 m from beacon 0 at (0, 30, 0). The chain retargets to beacon 1.
        Assert.Equal(1, nav.ActiveIndex);
        Assert.True(nav.chain[1].IsActive && !nav.chain[0].IsActive);

        // The same drop after the chain is done reopens it there.
        nav.SkipTo(3);
        EngineLoop.Run(0.3f);
        nav.Claim(nav.chain[3]);
        Assert.True(nav.Completed);
        pc.Motor.SetPosition(new Vector3(0f, 30.05f, 0f));
        DropOffTheLedge();
        Assert.False(nav.Completed);
        Assert.Equal(1, nav.ActiveIndex);
        Assert.True(nav.chain[1].IsActive);
    }

    [Fact]
    public void I15_BeaconCheckpoints_BankCollectedBeaconsOrDeferThemForADecision()
    {
        Cam(); Ground();
        var nav = Line();
        var cp = nav.GetComponent<BeaconCheckpoints>();
        EngineLoop.Step();
        // The decision flags are set after a Step, once the chain has been built and sorted.
        // Beacon 1's flag is not set here.
        nav.chain.Last().offersDecision = true;
        nav.chain[0].offersDecision = false;
        var events = new System.Collections.Generic.List<string>();
        cp.CheckpointReached += (i, d) => events.Add($"reached {i} {(d ? "deferred" : "saved")}");
        cp.Saved += i => events.Add($"saved {i}");
        var pc = Runner(Vector3.zero);
        cp.DeferSaves = true;                        // SaveOrRisk is asking the runner at decision beacons
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => nav.Completed, 12f));
        Halt();
        // The start beacon banks at once; the others wait for a choice.
        Assert.Equal(new[] { "saved 0", "reached 0 saved", "reached 1 deferred", "reached 2 deferred" }, events);
        Assert.Equal(2, cp.CheckpointIndex);
        Assert.Equal(2, cp.ReachedIndex);
        Assert.Equal(0, cp.SavedIndex);
        cp.Save(2);
        cp.Save(1);                                  // never backwards
        Assert.Equal(2, cp.SavedIndex);
        Assert.Equal("saved 2", events.Last());
        cp.Save(3);                                  // never past what was collected
        Assert.Equal(2, cp.SavedIndex);
        Assert.True(cp.TryGetAnchor(out var anchor));
        Assert.Equal(nav.chain[2].transform.position, anchor);
    }

    [Fact]
    public void I16_BeaconCheckpoints_RespawnAFallingRunnerAtTheCheckpoint()
    {
        Cam(); Ground(0f, 40f);
        var nav = Line();
        var cp = nav.GetComponent<BeaconCheckpoints>();
        int returned = -9, respawned = -9;
        cp.Returning += i => returned = i;
        cp.Respawned += i => respawned = i;
        var pc = Runner(Vector3.zero);
        Walk(0f, 1f);
        // Walking +z banks beacon 0 at z 8 before the runner turns off the platform.
        Assert.True(EngineLoop.RunUntil(() => cp.SavedIndex == 0, 4f));
        // Off the edge of the platform, into the void.
        Walk(1f, 0f);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y < -5f, 8f));
        Halt();
        Assert.True(EngineLoop.RunUntil(() => respawned == 0, 6f));
        EngineLoop.Step();
        // 3 m from the checkpoint toward the next beacon, 1 m over the ground, facing on.
        Assert.InRange((pc.transform.position - new Vector3(0f, 1f, 11f)).magnitude, 0f, 1.1f);
        Assert.InRange(Vector3.Angle(pc.transform.forward, Vector3.forward), 0f, 5f);
        Assert.Equal(0, returned);
        // Respawning leaves the runner nearly still, at under 1 m/s, and the chain now targets
        // beacon 1.
        Assert.InRange(pc.CurrentVelocity.magnitude, 0f, 1f);
        Assert.Equal(1, nav.ActiveIndex);
    }

    [Fact]
    public void I16_BeaconCheckpoints_AnUnsavedHeadIsLostAndTheChainResumesAfterTheCheckpoint()
    {
        Cam(); Ground(0f, 60f);
        var nav = Line();
        var cp = nav.GetComponent<BeaconCheckpoints>();
        EngineLoop.Step();
        cp.DeferSaves = true;                         // beacons 1 and 2 offer a decision: nothing banks past 0
        nav.chain[0].offersDecision = false;
        var pc = Runner(Vector3.zero);
        Walk(0f, 1f);
        // ReachedIndex reaches 1 while SavedIndex stays 0, because beacon 1's save is deferred.
        // That leaves an unsaved head to lose.
        Assert.True(EngineLoop.RunUntil(() => cp.ReachedIndex == 1, 8f));
        Walk(1f, 0f);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y < -5f, 10f));
        Halt();
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 0f, 8f));
        // Back at beacon 0 (the anchor); the head is pulled back and beacon 1 is live again.
        Assert.InRange((pc.transform.position - new Vector3(0f, 1f, 11f)).magnitude, 0f, 1.1f);
        // The fall pulls ReachedIndex back to the saved checkpoint and re-activates beacon 1 so it
        // can be claimed again.
        Assert.Equal(0, cp.ReachedIndex);
        Assert.Equal(1, nav.ActiveIndex);
        Assert.True(nav.chain[1].IsActive);
    }

    [Fact]
    public void I17_BeaconCheckpoints_RespawnOnRequestHonoursTheLock()
    {
        Cam(); Ground();
        var nav = Line();
        var cp = nav.GetComponent<BeaconCheckpoints>();
        EngineLoop.Step();
        // With no runner in the scene there is nothing to move, so the request reports false.
        Assert.False(cp.RespawnAtCheckpoint());         // no runner yet
        Assert.Equal(0, cp.AnchorIndex);                 // nothing banked: the first beacon
        // The runner starts well away from beacon 0, so the request visibly moves it to (0, 1,
        // 11).
        var pc = Runner(new Vector3(15f, 0f, 25f));
        EngineLoop.Step();
        Assert.True(cp.RespawnAtCheckpoint());
        EngineLoop.Step();
        Assert.InRange((pc.transform.position - new Vector3(0f, 1f, 11f)).magnitude, 0f, 1.1f);
        // A second request within 1.5 s is refused unless ignoreLock is passed. Run(1.6f) outlasts
        // the lock.
        Assert.False(cp.RespawnAtCheckpoint());          // locked for 1.5 s
        Assert.True(cp.RespawnAtCheckpoint(ignoreLock: true));
        EngineLoop.Run(1.6f);
        Assert.True(cp.RespawnAtCheckpoint());
        Assert.False(cp.TryGetReached(out _));
        // With SuppressFallRespawn set, a runner dropped to y −80 is left falling. Explicit
        // RespawnAtCheckpoint calls keep working.
        cp.SuppressFallRespawn = true;                   // a fall is left alone; a request still works
        pc.Motor.SetPositionAndRotation(new Vector3(0f, -80f, 0f), Quaternion.identity, true);
        EngineLoop.Run(1.7f);
        Assert.True(pc.transform.position.y < -80f);
    }

    // ---------------------------------------------------------------- NavBeacon

    [Fact]
    public void I21_NavBeacon_BuildsItsBeamSparklesAndLightAndSpinsTheCrown()
    {
        var nav = Line();
        EngineLoop.Step();
        // Index 1 is not active, so its beam, sparkles and light exist but are off.
        var b = nav.chain[1];                            // dormant
        var beam = b.transform.Find("NavBeam");
        Assert.NotNull(beam);
        Assert.Null(beam.GetComponent<Collider>());
        Assert.False(beam.GetComponent<Renderer>().enabled);
        var sparkles = b.transform.Find("NavSparkles").GetComponent<ParticleSystem>();
        Assert.Equal(ParticleSystemShapeType.Box, sparkles.shape.shapeType);
        Assert.Equal(new Vector3(0f, 7.6f, 0f), sparkles.transform.localPosition);
        var glow = b.transform.Find("NavGlow").GetComponent<Light>();
        Assert.Equal(LightType.Point, glow.type);
        Assert.Equal(14f, glow.range);
        Assert.Equal(0f, glow.intensity);

        var crown = b.transform.Find("Crown");
        var stone = b.transform.Find("Base");
        EngineLoop.Run(1f);
        // The crown turns about its local Z at idle energy (0.35 of 25–70 °/s); the base stays still.
        float turned = Quaternion.Angle(Quaternion.identity, crown.localRotation);
        // Idle spin is 0.35 of a 25–70 °/s range. After 1 s that gives 8.75–24.5°, checked with a
        // 10 % margin: 7.875° to 26.95°.
        Assert.InRange(turned, 0.35f * 25f * 0.9f, 0.35f * 70f * 1.1f);
        Assert.Equal(Quaternion.identity, stone.localRotation);
    }

    [Fact]
    public void I22_NavBeacon_RisesShutsDownWithOnReachedAndDropsToIdle()
    {
        var nav = Line();
        var reachedBeacons = new System.Collections.Generic.List<NavBeacon>();
        // OnReached is static and outlives this test. The finally block removes the handler so
        // later tests do not add to this list.
        NavBeacon.OnReached += reachedBeacons.Add;
        try
        {
            EngineLoop.Step();
            var b = nav.chain[0];
            var beam = b.transform.Find("NavBeam");
            var glow = b.transform.Find("NavGlow").GetComponent<Light>();
            var sparkles = b.transform.Find("NavSparkles").GetComponent<ParticleSystem>();
            EngineLoop.Run(0.8f);
            // Fully risen: 45 m from the 2.6 m cap, light at 2.6, sparkles playing.
            Assert.Equal(new Vector3(0.55f, 22.5f, 0.55f), beam.localScale);
            // The beam's centre sits half its length, 22.5 m, above the 2.6 m cap, so its base
            // starts at the cap.
            Assert.Equal(2.6f + 22.5f, beam.localPosition.y, 3);
            Assert.Equal(2.6f, glow.intensity, 3);
            Assert.True(sparkles.isPlaying && sparkles.particleCount > 0);

            nav.Claim(b);
            // OnReached fires inside Claim, before any frame runs the shut-down animation.
            Assert.Equal(new[] { b }, reachedBeacons);       // told at once, before the animation
            Assert.False(b.IsActive);
            EngineLoop.Run(0.12f);
            Assert.True(glow.intensity > 2.6f);               // the flare
            EngineLoop.Run(1f);
            Assert.False(beam.GetComponent<Renderer>().enabled);
            Assert.Equal(0f, glow.intensity);
            Assert.False(sparkles.isPlaying);

            // DeactivateQuick drops a rising beacon straight back to idle.
            var next = nav.chain[1];
            Assert.True(next.IsActive);
            // DeactivateQuick turns the beam and light straight off, with no fade frames in
            // between.
            next.DeactivateQuick();
            Assert.False(next.IsActive);
            Assert.False(next.transform.Find("NavBeam").GetComponent<Renderer>().enabled);
            Assert.Equal(0f, next.transform.Find("NavGlow").GetComponent<Light>().intensity);
        }
        finally { NavBeacon.OnReached -= reachedBeacons.Add; }
    }

    [Fact]
    public void I23_NavHazard_StagesDangerByTheRunnersDistance()
    {
        var a = new GameObject("Hazard").AddComponent<NavHazard>();
        a.alwaysDangerous = true;
        var timed = new GameObject("Timed").AddComponent<NavHazard>();
        timed.transform.position = new Vector3(5f, 0f, 0f);
        // NavHazard.All holds every enabled hazard. Disabling or destroying one removes it, as the
        // end of this test shows.
        Assert.Equal(2, NavHazard.All.Count);
        var arrow = new Vector3(3f, 0f, 0f);
        Assert.True(a.Covers(arrow) && timed.Covers(arrow));
        Assert.Equal(0, NavHazard.StageAt(arrow, new Vector3(0f, 0f, 31f)));
        Assert.Equal(1, NavHazard.StageAt(arrow, new Vector3(0f, 0f, 20f)));
        Assert.Equal(2, NavHazard.StageAt(arrow, new Vector3(0f, 0f, 10f)));
        // The runner's distances from the always-dangerous hazard at the origin are 31, 20, 10 and
        // 8 m, giving stages 0 through 3. Each stage boundary falls between neighbouring
        // distances.
        Assert.Equal(3, NavHazard.StageAt(arrow, new Vector3(0f, 0f, 8f)));
        // The timed hazard only counts while its script says so; the closest live stage wins.
        Assert.Equal(0, timed.StageFor(new Vector3(5f, 0f, 1f)));
        timed.IsDangerous = true;
        // At (5, 0, 7.5) the timed hazard is 7.5 m away and now live, so its stage 3 is the
        // answer.
        Assert.Equal(3, NavHazard.StageAt(arrow, new Vector3(5f, 0f, 7.5f)));
        a.IsDangerous = false;
        // Clearing IsDangerous has no effect on a hazard marked alwaysDangerous.
        Assert.True(a.IsDangerous);
        timed.gameObject.SetActive(false);
        Assert.Single(NavHazard.All);
        Object.Destroy(a.gameObject);
        // Object.Destroy is carried out at the end of the frame, so the registry only empties
        // after a Step.
        EngineLoop.Step();
        Assert.Empty(NavHazard.All);
    }

    // ---------------------------------------------------------------- BuddyPath

    [Fact]
    public void I11_BuddyPath_BuildsTheRouteCurveAndAnswersQueries()
    {
        // The straight legs are 10 + 10 + 20 m, 40 m in all. The curve through them runs up to 3 m
        // longer.
        var path = Route("Route", Vector3.zero, new Vector3(0f, 0f, 10f), new Vector3(10f, 0f, 10f), new Vector3(10f, 0f, 30f));
        var stop = Stop(path, 2, mood: BuddyPoint.Mood.Danger);
        // Only waypoint 2 is a stop. Waypoint 1's BuddyPoint is added directly and only supplies
        // the Look mood.
        path.transform.GetChild(1).gameObject.AddComponent<BuddyPoint>().mood = BuddyPoint.Mood.Look;
        // The curve passes through every waypoint and runs a little longer than the straight legs (40 m).
        Assert.InRange(path.Length, 40f, 43f);
        for (int i = 0; i < 4; i++)
            Assert.True((path.Evaluate(path.PointDistance(i)) - path.transform.GetChild(i).position).magnitude < 0.01f);
        Assert.Equal(0f, path.PointDistance(0));
        Assert.Equal(path.Length, path.PointDistance(3), 3);
        var s = Assert.Single(path.Stops);
        Assert.Equal(2, s.pointIndex);
        Assert.Same(stop, s.settings);
        Assert.Equal(path.PointDistance(2), s.distance);
        // Queries: projection, tangent, mood of the next point on, speed.
        var q = new Vector3(13f, 1.8f, 20f);
        float d = path.Project(q, out float off);
        Assert.Equal((path.Evaluate(d) - q).magnitude, off, 2);
        // The projection is checked against a brute-force scan every 0.25 m. No sampled point may
        // come closer to q than the reported offset, allowing 0.02 m.
        for (float t = 0f; t < path.Length; t += 0.25f) Assert.True((path.Evaluate(t) - q).magnitude > off - 0.02f);
        Assert.InRange(path.Evaluate(d).z, 19f, 21f);
        Assert.True(Vector3.Angle(path.Tangent(d), Vector3.forward) < 5f);
        // MoodAt gives the mood of the next waypoint ahead. At 1 m that is waypoint 1 (Look); just
        // past it, waypoint 2 (Danger). Beyond the end it falls back to Calm.
        Assert.Equal(BuddyPoint.Mood.Look, path.MoodAt(1f));
        Assert.Equal(BuddyPoint.Mood.Danger, path.MoodAt(path.PointDistance(1) + 1f));
        Assert.Equal(BuddyPoint.Mood.Calm, path.MoodAt(path.Length + 1f));
        Assert.Equal(1f, path.SpeedAt(0f));
        // Windowed projection only searches the given stretch.
        path.Project(new Vector3(0f, 1.8f, 5f), out float offWindow, path.PointDistance(2), -1f);
        Assert.True(offWindow > 5f);
        // Moving a waypoint rebuilds the route on the next query; an inactive one is left out.
        path.transform.GetChild(3).position = new Vector3(10f, 1.8f, 50f);
        // Moving the last waypoint to z 50 stretches the final leg to 40 m, so the legs now total
        // 60 m. Length is rebuilt on this query without an explicit call.
        Assert.InRange(path.Length, 60f, 63f);
        path.transform.GetChild(1).gameObject.SetActive(false);
        path.Rebuild(true);
        Assert.Equal(3, path.Points.Count);
        // With waypoint 1 inactive, Rebuild leaves it out. The stop on old waypoint 2 becomes
        // index 1.
        Assert.Equal(1, path.Stops[0].pointIndex);
    }

    [Fact]
    public void I12_BuddyPath_GluesABranchToItsFork()
    {
        var trunk = Route("Trunk", Vector3.zero, new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 30f));
        var branch = Route("Branch", new Vector3(3f, 0f, 9f), new Vector3(12f, 0f, 20f));
        branch.forkFrom = trunk.transform.GetChild(1);
        Assert.Same(trunk, branch.ParentPath);
        // The fork's distance on the parent route is the parent's distance at the fork waypoint.
        Assert.Equal(trunk.PointDistance(1), branch.ForkDistanceOnParent);
        // The branch's first point is snapped onto the fork, and follows it when the trunk is edited.
        Assert.Equal(trunk.transform.GetChild(1).position, branch.Evaluate(0f));
        trunk.transform.GetChild(1).position += new Vector3(-2f, 0f, 0f);
        // The branch's first point, authored at (3, 0, 9), is replaced by the fork waypoint's
        // position, and it follows that waypoint when it moves.
        Assert.Equal(trunk.transform.GetChild(1).position, branch.Evaluate(0f));
        Assert.Null(trunk.ParentPath);
        Assert.Equal(0f, trunk.ForkDistanceOnParent);
    }

    // ---------------------------------------------------------------- NpcSpeechBubble

    static NpcSpeechBubble Npc(Vector3 at, string key)
    {
        var npc = new GameObject("Npc");
        // Building inactive defers NpcSpeechBubble's setup until the body exists and messageKey is
        // set.
        npc.SetActive(false);
        npc.transform.position = at;
        var bodyGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bodyGo.transform.SetParent(npc.transform, false);
        bodyGo.transform.localScale = new Vector3(1f, 2f, 1f);
        bodyGo.transform.localPosition = new Vector3(0f, 1f, 0f);
        // The 1 × 2 × 1 cube raised 1 m gives a body whose top is at 2 m. Its collider is
        // destroyed, at frame end.
        Object.Destroy(bodyGo.GetComponent<Collider>());
        var bubble = npc.AddComponent<NpcSpeechBubble>();
        bubble.messageKey = key;
        npc.SetActive(true);
        return bubble;
    }

    [Fact]
    public void I24_NpcSpeechBubble_BuildsAWorldSpaceBalloonOverTheHead()
    {
        var bubble = Npc(new Vector3(4f, 0f, 4f), "npc.bubble.halfway");
        var root = bubble.transform.Find("SpeechBubble");
        var canvas = root.GetComponent<Canvas>();
        Assert.Equal(RenderMode.WorldSpace, canvas.renderMode);
        var rt = (RectTransform)root;
        Assert.Equal(new Vector2(650f, 300f), rt.sizeDelta);
        // A zero scale keeps the bubble invisible until a runner comes close.
        Assert.Equal(Vector3.zero, rt.localScale);                          // hidden until the runner comes
        // Above the 2 m body plus 0.55 m clearance, bottom edge on it: 2.55 + 0.6.
        Assert.Equal(2.55f + 0.6f, rt.localPosition.y, 2);
        Assert.NotNull(root.Find("BG").GetComponent<UnityEngine.UI.Image>());
        Assert.Null(root.Find("Ring"));                                     // no outline sprite set
        var label = root.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();
        Assert.Equal("Halfway there, keep climbing!", label.text);
        Assert.True(label.enableAutoSizing);
        Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void I25_NpcSpeechBubble_OpensForTheApproachingRunnerInItsLanguage()
    {
        Cam(); Ground();
        var bubble = Npc(new Vector3(0f, 0f, 14f), "npc.bubble.halfway");
        var root = bubble.transform.Find("SpeechBubble");
        var label = root.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();
        int shown = 0;
        // OnDialogueShown is static. The handler counts only this bubble and is removed in
        // finally.
        System.Action<NpcSpeechBubble> onShown = b => { if (b == bubble) shown++; };
        NpcSpeechBubble.OnDialogueShown += onShown;
        try
        {
            var pc = Runner(Vector3.zero);
            EngineLoop.Run(0.5f);
            Assert.Equal(0, shown);
            Walk(0f, 1f);
            Assert.True(EngineLoop.RunUntil(() => shown == 1, 4f));
            // The bubble opens when the runner is 7–8 m short of the NPC at z 14.
            Assert.InRange(14f - pc.transform.position.z, 7f, 8f);
            Halt();
            EngineLoop.Run(0.2f);
            Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha, 3);
            // Open, the 650 px width spans 2.6 m of world space.
            Assert.Equal(2.6f / 650f, root.localScale.x, 5);
            // It billboards: facing straight away from the camera.
            var away = (root.position - Camera.main.transform.position).normalized;
            Assert.True(Vector3.Angle(root.forward, away) < 1f);

            // Walking off past 10 m closes it; the next approach opens it again, in the language now chosen.
            Walk(0f, -1f);
            // Closing is checked by alpha reaching 0, which only happens once the runner is more
            // than 10 m away.
            Assert.True(EngineLoop.RunUntil(() => root.GetComponent<CanvasGroup>().alpha == 0f, 4f));
            Assert.True(14f - pc.transform.position.z > 10f);
            // The language switch happens while the bubble is closed. The next opening must pick
            // up right-to-left text from the new selection.
            L10n.Select("ar");
            Walk(0f, 1f);
            Assert.True(EngineLoop.RunUntil(() => shown == 2, 4f));
            Halt();
            Assert.True(label.isRightToLeftText);
            Assert.Equal(ArabicShaper.Shape("في منتصف الطريق، واصل التسلق!"), label.text);
        }
        finally { NpcSpeechBubble.OnDialogueShown -= onShown; }
    }

    // ---------------------------------------------------------------- EdgeGuide

    static EdgeGuide Edges(out MeshRenderer north, out MeshRenderer far)
    {
        var go = new GameObject("EdgeGuide");
        var guide = go.AddComponent<EdgeGuide>();
        north = new GameObject("PlayAreaWall").AddComponent<MeshRenderer>();
        far = new GameObject("FarWall").AddComponent<MeshRenderer>();
        // The Play zone is a 60 m square, outlined counter-clockwise, for heights −10 to 50. The
        // Upper zone, at 100–200 m, never matches a runner at ground level, so its wall must stay
        // off.
        guide.zones = new[]
        {
            new EdgeGuide.Zone { name = "Play", wall = north, yMin = -10f, yMax = 50f,
                outline = new[] { new Vector2(-30f, -30f), new Vector2(30f, -30f), new Vector2(30f, 30f), new Vector2(-30f, 30f) } },
            new EdgeGuide.Zone { name = "Upper", wall = far, yMin = 100f, yMax = 200f,   // another level: not this height
                outline = new[] { new Vector2(100f, 0f), new Vector2(160f, 0f), new Vector2(160f, 60f), new Vector2(100f, 60f) } },
        };
        return guide;
    }

    [Fact]
    public void I26_EdgeGuide_RevealsTheNearestWallAroundTheRunner()
    {
        Cam(); Ground();
        var guide = Edges(out var wall, out var far);
        var pc = Runner(Vector3.zero);
        EngineLoop.Step();
        Assert.False(wall.enabled);
        Assert.False(far.enabled);
        Walk(0f, 1f);
        Assert.True(EngineLoop.RunUntil(() => wall.enabled, 6f));
        // The north edge is at z 30. The wall appears within 14 m of it, around z 16.
        Assert.InRange(pc.transform.position.z, 15.5f, 17f);     // within 14 m of the north edge
        EngineLoop.Run(0.5f);
        Halt();
        EngineLoop.Run(0.4f);
        var block = new MaterialPropertyBlock();
        wall.GetPropertyBlock(block);
        var p = pc.transform.position;
        // The reveal centre is the runner's x, 1.2 m above the runner, and the edge's own z of 30.
        Assert.Equal(new Vector4(p.x, p.y + 1.2f, 30f, 0f), block.GetVector("_RevealCenter"));
        Assert.Equal(20f, block.GetFloat("_RevealRadius"));
        Assert.Equal(1f, block.GetFloat("_Reveal"));
        Assert.Same(guide.zones[0], guide.Showing);
        Assert.False(far.enabled);

        // Back toward the middle: the wall fades out over 0.6 s and switches off.
        Walk(0f, -1f);
        // Walking back inside the 14 m band, the wall fades over 0.6 s and then disables itself,
        // and Showing becomes null.
        Assert.True(EngineLoop.RunUntil(() => !wall.enabled, 6f));
        Halt();
        Assert.Null(guide.Showing);
    }

    [Fact]
    public void I27_EdgeGuide_AimsTheArrowsAlongTheRouteOrToTheActiveBeacon()
    {
        Cam(); Ground();
        Edges(out var wall, out _);
        var nav = Beacons(3f, ("Beacon (10)", new Vector3(25f, 0f, 26f)));
        var pc = Runner(new Vector3(0f, 0f, 22f));
        EngineLoop.Run(0.5f);
        var block = new MaterialPropertyBlock();
        wall.GetPropertyBlock(block);
        // The north edge runs toward -x (outline order); the beacon lies toward +x.
        Assert.Equal(-1f, block.GetFloat("_ArrowDir"));

        // With the buddy leading a route toward -x, the arrows follow the route instead.
        Route("West", new Vector3(5f, 0f, 22f), new Vector3(-25f, 0f, 22f));
        var pip = Buddy();
        Assert.True(EngineLoop.RunUntil(() => pip.ActivePath != null, 3f));
        EngineLoop.Step();
        wall.GetPropertyBlock(block);
        Assert.Equal(1f, block.GetFloat("_ArrowDir"));
    }

    // ---------------------------------------------------------------- VolumetricCloudController

    [Fact]
    public void I49_VolumetricCloudController_OpensTheCloudHoleAroundTheRunner()
    {
        Cam(); Ground();
        var clouds = new GameObject("Clouds").AddComponent<VolumetricCloudController>();
        EngineLoop.Step();
        // Until a runner exists, the global vector stays zero.
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_CloudPlayerPos"));
        var pc = Runner(new Vector3(3f, 0f, -2f));
        Walk(1f, 0f);
        EngineLoop.Run(0.5f);
        Halt();
        var p = pc.transform.position;
        // xyz carry the runner's position and w carries playerFadeRadius (14).
        Assert.Equal(new Vector4(p.x, p.y, p.z, 14f), Shader.GetGlobalVector("_CloudPlayerPos"));
        clouds.playerFadeRadius = 0f;
        EngineLoop.Step();
        // A radius of 0 clears the global vector, as if there were no runner.
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_CloudPlayerPos"));
        clouds.playerFadeRadius = 14f;
        EngineLoop.Step();
        clouds.enabled = false;
        // No Step runs between disabling and the check, so disabling clears the vector at once.
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_CloudPlayerPos"));
    }
}
