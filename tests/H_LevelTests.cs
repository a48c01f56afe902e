/*
 * Runs level mechanics through the engine loop and checks what each one leaves in the scene: a
 * bobbing platform, the pond quest chain of pickups, toast, gem socket and vine bridge, a blinking
 * platform, a lift on network time, wind shelter, post-processing zones, pulley ropes and the
 * summit goal. Each test builds its pieces with LevelRig helpers and, where needed, places a
 * runner and steers it with InputDriver. It then runs EngineLoop for a fixed time, or until a
 * condition holds within a time limit. The constructor calls Listen for every test before any
 * Heard check. Tests that hook static events or set static flags undo them in finally, so nothing
 * carries into the next test.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;
using static LevelRig;

public class H_LevelTests : EngineTest
{
    public H_LevelTests() => Listen();

    [Fact]
    public void H1_PlatformUpDown_BobsBetweenStartAndHeightWithRandomPhase()
    {
        // Both platforms get the same Height and Speed, so any gap between them can only come from
        // where each starts in its cycle.
        var a = Build<PlatformUpDown>("Up", new Vector3(0, 2, 0), p => { p.Height = 3f; p.Speed = 4f; });
        var b = Build<PlatformUpDown>("Up2", new Vector3(5, 2, 0), p => { p.Height = 3f; p.Speed = 4f; });
        // lo starts above and hi below any height the platform can reach, so the first sample sets
        // both. The bob should span y 2 (its start) to 5 (start plus Height 3).
        float lo = 9, hi = 0; bool apart = false;
        for (int i = 0; i < 300; i++)
        {
            EngineLoop.Step();
            lo = Mathf.Min(lo, a.transform.position.y); hi = Mathf.Max(hi, a.transform.position.y);
            // One gap of more than 0.5 m at any of the 300 steps is enough to show the two did not
            // start together.
            apart |= Mathf.Abs(a.transform.position.y - b.transform.position.y) > 0.5f;
        }
        Assert.InRange(lo, 2f, 2.1f); Assert.InRange(hi, 4.9f, 5f);       // never below its start
        Assert.True(apart);                                                // out of step
    }

    // The pond: quest keeper, HUD canvas, boat key and gem pickups, the socket and its vine bridge.
    (PondQuest q, PondPickup key, PondPickup gem, GemPedestal socket, VineBridge bridge) Pond()
    {
        // The ground runs z −5 to 15 (centre 5, length 20). That puts the key at z 3, the gem at 6
        // and the socket at 12 on solid footing, while the bridge from z 15 to 25 spans the drop
        // beyond the ground's end.
        Ground(new Vector3(0, 0, 5), new Vector3(6, 1, 20));
        // The canvas is named HUD; H4 checks that the toast is created under it.
        var canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        var q = Build<PondQuest>("PondQuest", Vector3.zero);
        // The key gets no takenHome, so taking it hides it. The gem is given a Hand transform to
        // be tucked under instead.
        var key = Build<PondPickup>("Oar", new Vector3(0, 1, 3), p => p.kind = PondPickup.Kind.BoatKey);
        var gem = Build<PondPickup>("Gem", new Vector3(0, 1, 6), p => { p.kind = PondPickup.Kind.Gem; p.takenHome = new GameObject("Hand").transform; });
        var bridge = Build<VineBridge>("Vine", new Vector3(0, 0, 15), v =>
        {
            // The bridge's ends lie 10 m apart along z, and it grows 0.05 s per step.
            v.start = Child(v, "A", Vector3.zero); v.end = Child(v, "B", new Vector3(0, 0, 10)); v.secondsPerStep = 0.05f;
        });
        var socket = Build<GemPedestal>("Socket", new Vector3(0, 0, 12), s =>
        {
            // The seated gem is a child sphere of the socket; G23 watches it scale up from small
            // to exactly 1.
            s.seatedGem = GameObject.CreatePrimitive(PrimitiveType.Sphere); s.seatedGem.transform.SetParent(s.transform, false);
            s.bridge = bridge; s.glowRiseSeconds = 0.3f;
        });
        return (q, key, gem, socket, bridge);
    }

    [Fact]
    public void H2_PondPickup_WalkInGivesKeyThenGemWithSound()
    {
        var (q, key, gem, _, _) = Pond();
        // He starts at z 0 and walks +z, so he reaches the key at z 3 before the gem at z 6. That
        // is why HasBoatKey must come true while HasGem is still false.
        var pc = Runner(new Vector3(0, 0.05f, 0));
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => q.HasBoatKey, 2f));
        Assert.False(q.HasGem);
        Assert.False(key.gameObject.activeSelf);                           // no home: hidden
        Assert.True(Heard("coin"));
        Assert.True(EngineLoop.RunUntil(() => q.HasGem, 2f));
        Assert.Equal("Hand", gem.transform.parent.name);                   // tucked under its home
        Assert.False(gem.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void H3_PondQuest_FlagsAdvanceInOrderAndRaiseEventsOnce()
    {
        var (q, _, _, _, _) = Pond();
        var events = new List<string>();
        // The events are static, so the handlers are removed in finally even when an assert
        // throws; otherwise they would keep firing in later tests.
        System.Action k = () => events.Add("key"), g = () => events.Add("gem"), p = () => events.Add("placed");
        PondQuest.OnBoatKey += k; PondQuest.OnGem += g; PondQuest.OnGemPlaced += p;
        try
        {
            q.PlaceGem();                                                  // no gem yet: nothing
            var pc = Runner(new Vector3(0, 0.05f, 0));
            InputDriver.Set("Move", 0, 1);
            // Walking straight on carries him through the key, the gem and then the socket, which
            // places the gem without any further call.
            Assert.True(EngineLoop.RunUntil(() => q.GemPlaced, 4f));
            q.GiveBoatKey(); q.GiveGem(); q.PlaceGem();                    // each flag is set once
            Assert.Equal(new[] { "key", "gem", "placed" }, events);
        }
        finally { PondQuest.OnBoatKey -= k; PondQuest.OnGem -= g; PondQuest.OnGemPlaced -= p; }
    }

    [Fact]
    public void H4_PondQuest_ToastFadesInOnCanvasThenHides()
    {
        var (q, _, _, _, _) = Pond();
        // With a 0.5 s toast, 0.3 s in it must be fully opaque, and by 1.3 s it must be hidden.
        q.toastSeconds = 0.5f;
        q.Toast("Hop in the boat!");
        // FindObjectsInactive.Include lets the same lookup find the toast after it has been
        // switched off.
        var toast = Object.FindAnyObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
        Assert.Equal("PondQuestToast", toast.name);
        Assert.Equal("HUD", toast.transform.parent.name);
        Assert.Equal("Hop in the boat!", toast.text);
        EngineLoop.Run(0.3f);
        Assert.True(toast.gameObject.activeSelf);
        Assert.Equal(1f, toast.color.a, 2);
        EngineLoop.Run(1f);
        Assert.False(toast.gameObject.activeSelf);
    }

    [Fact]
    public void G23_GemPedestal_TakesHeldGemAndGrowsBridge_ElseHints()
    {
        var (q, _, gem, socket, bridge) = Pond();
        gem.gameObject.SetActive(false);                                   // no gem on the way
        // z 10.5 is 1.5 m short of the socket at z 12, and the gem was never picked up on the way.
        var pc = Runner(new Vector3(0, 0.05f, 10.5f));
        // The hint comes on every 90th frame that has a physics step: 50 fps frames each have one.
        Assert.True(EngineLoop.RunUntil(() => Object.FindAnyObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include)?.text == "There is a socket here. It wants a gem.", 3f, 0.02f));
        Assert.False(q.GemPlaced);
        // The gem is handed over by code while he still stands by the socket, which then takes it.
        q.GiveGem();
        Assert.True(EngineLoop.RunUntil(() => q.GemPlaced, 1f));
        Assert.True(socket.seatedGem.activeSelf);
        Assert.True(socket.seatedGem.transform.localScale.x < 0.5f);       // grows in
        Assert.True(Heard("powerup"));
        // The seated gem must end at exactly scale 1, and the bridge must report grown, once both
        // animations finish.
        Assert.True(EngineLoop.RunUntil(() => socket.seatedGem.transform.localScale.x == 1f && bridge.grown, 1f));
    }

    [Fact]
    public void H25_VineBridge_BuildsHiddenAndGrowsWalkableWhenGemPlaced()
    {
        var (q, _, _, _, bridge) = Pond();
        // One step lets the bridge build its pieces before they are looked up by name.
        EngineLoop.Step();
        var walk = bridge.transform.Find("Vine_Walkway");
        Assert.False(walk.gameObject.activeSelf);
        Assert.True(bridge.transform.Cast<Transform>().Count(t => t.name.StartsWith("Vine_Leaf_")) >= 4);
        // z 20 lies past the ground's end at z 15, over the bridge span, so with no walkway shown
        // he falls.
        var pc = Runner(new Vector3(0, 0.5f, 20f));
        EngineLoop.Run(0.5f);
        Assert.True(pc.transform.position.y < -1f);                        // nothing to stand on yet
        bridge.Grow();
        Assert.True(EngineLoop.RunUntil(() => walk.gameObject.activeSelf, 2f));
        Assert.All(bridge.transform.Cast<Transform>().Where(t => t.name.StartsWith("Vine_")), t => Assert.True(t.gameObject.activeSelf));
        // Once grown, the only TextMeshPro text in the scene reads the bridge line.
        Assert.Equal("A vine bridge. Go.", Object.FindAnyObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include).text);
        // The second runner is made off to the side at x 3 and then moved straight onto the
        // walkway at y 1.
        var pc2 = Runner(new Vector3(3f, 0.5f, 20f));
        pc2.Motor.SetPosition(new Vector3(0, 1f, 20f));
        EngineLoop.Run(0.5f);
        Assert.True(pc2.IsGrounded);                                       // the walkway holds him
    }

    [Fact]
    public void H22_TimedPlatform_BlinksOutAndInTogglingColliders()
    {
        var p = Build<TimedPlatform>("Blink", Vector3.zero, t =>
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.transform.SetParent(t.transform, false);
            // The times are set by field name: 1 s shown, 0.5 s gone, with a 0.3 s warning.
            Set(t, "visibleTime", 1f); Set(t, "hiddenTime", 0.5f); Set(t, "warningFlashTime", 0.3f);
        });
        var col = p.GetComponentInChildren<Collider>();
        var mat = p.GetComponentInChildren<Renderer>().material;
        // At 0.5 s it is still before the warning window (0.7 s to 1.0 s), so it is solid and at
        // full scale.
        EngineLoop.Run(0.5f);
        Assert.True(col.enabled);
        Assert.Equal(1f, p.transform.localScale.x, 2);
        EngineLoop.Run(0.4f);                                              // warning: tinted and blinking
        Assert.NotEqual(Color.white, mat.GetColor("_BaseColor"));
        // The vanish is expected near the end of the 1 s shown time.
        Assert.True(EngineLoop.RunUntil(() => !col.enabled, 0.3f));
        Assert.True(Heard("platform_vanish"));
        // Counting from the vanish near 1.0 s, another 0.45 s stays inside the 0.5 s hidden time,
        // so the renderer is off. The collider must then come back within 0.3 s.
        EngineLoop.Run(0.45f);
        Assert.False(p.GetComponentInChildren<Renderer>().enabled);
        Assert.True(EngineLoop.RunUntil(() => col.enabled, 0.3f));
        Assert.True(Heard("platform_appear"));
    }

    [Fact]
    public void H23_ToyLift_RunsOnNetworkClockCarryingRiderWithCordsStretched()
    {
        var lift = Deck<ToyLift>("ToyLift", Vector3.zero, new Vector3(3, 0.4f, 3), l =>
        {
            // The lift rises 10 m in 1 s and waits 0.5 s at the bottom and at the top. It leaves
            // the bottom at 0.5 s and reaches the top at 1.5 s.
            l.travel = new Vector3(0, 10, 0); l.moveTime = 1f; l.waitBottom = 0.5f; l.waitTop = 0.5f;
            l.cords = new[] { new GameObject("Cord").transform }; l.cordAnchors = new[] { new Vector3(1, 0, 0) }; l.cordTop = 30f;
        });
        var pc = HostRunner(new Vector3(0, 0.05f, 0));
        Assert.True(NetworkServer.active);
        // Wait for network time 1.5 s, the arrival at the top, then 0.1 s more, which is still
        // inside the 0.5 s top stop.
        EngineLoop.RunUntil(() => NetworkTime.time >= 1.5, 3f);
        EngineLoop.Run(0.1f);
        Assert.InRange(lift.transform.position.y, 9.99f, 10.01f);          // at the top stop on the timetable
        Assert.InRange(pc.transform.position.y, 9.9f, 10.2f);              // carried
        Assert.Equal(lift.Height01(NetworkTime.time), 1f);
        var cord = lift.cords[0];
        Assert.Equal(20f, cord.localScale.y * 2f, 1);                      // 30 - 10 m of cord
        // The cord sits midway between its 30 m top and the deck at 10 m, offset by its 1 m anchor
        // in x: (1, 20, 0).
        Assert.Equal(new Vector3(1, 20, 0), cord.position);
        // 0.2 s falls inside the bottom stop, so boarding is possible right away.
        Assert.Equal(0f, lift.SecondsUntilBoardable(0.2));
        // At 2.0 s the top stop has just ended, so the next chance to board is the start of the
        // next cycle, Cycle − 2.0 s away.
        Assert.Equal(lift.Cycle - 2.0f, lift.SecondsUntilBoardable(2.0), 3);
    }

    [Fact]
    public void H27_WindShelter_RegistersAndCoversTheLee()
    {
        // The registry must start empty; a shelter left over from another test would fail here.
        Assert.Empty(WindShelter.All);
        // A 3 × 4 × 1 box standing on the ground, spanning y 0 to 4 and z −0.5 to 0.5.
        var rock = Build<WindShelter>("Rock", new Vector3(0, 0, 0), w => { var b = w.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(3, 4, 1); b.center = new Vector3(0, 2, 0); });
        Assert.Contains(rock, WindShelter.All);
        Vector3 source = new Vector3(0, 1.5f, -5);
        Assert.Equal(1f - 0.9f, WindShelter.Cover(source, new Vector3(0, 0, 2)), 3);   // in the lee: both rays blocked
        // At x 6 the line from the source passes 4.5 m clear of the rock's 1.5 m half-width.
        Assert.Equal(1f, WindShelter.Cover(source, new Vector3(6, 0, 2)));            // clear line
        // Factor takes a wind direction instead of a source point; 2 m downwind of the rock it
        // gives the same 0.1.
        Assert.Equal(1f - 0.9f, WindShelter.Factor(new Vector3(0, 0, 2), Vector3.forward), 3);
        Assert.Equal(1f, WindShelter.Factor(new Vector3(0, 0, -3), Vector3.forward));  // upwind of it
        // Deactivating the object takes the shelter out of All.
        rock.gameObject.SetActive(false);
        Assert.DoesNotContain(rock, WindShelter.All);
    }

    [Fact]
    public void H28_PostZones_BlendsZoneVolumesFromCamera()
    {
        var cave = new GameObject("CaveGrade").AddComponent<Volume>();
        var temple = new GameObject("TempleGrade").AddComponent<Volume>();
        var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        // The cave blends over 10 m; the temple has no blend distance.
        Build<PostZones>("PostZones", Vector3.zero, z => z.zones = new[]
        {
            new PostZones.Zone { name = "cave", volume = cave, box = new Bounds(Vector3.zero, new Vector3(10, 10, 10)), blend = 10f },
            new PostZones.Zone { name = "temple", volume = temple, box = new Bounds(new Vector3(100, 0, 0), new Vector3(10, 10, 10)), blend = 0f },
        });
        cam.transform.position = new Vector3(10, 0, 0);                    // 5 m outside the cave box
        EngineLoop.Step();
        // Being 5 m out of a 10 m blend leaves half weight: 1 − 5/10 = 0.5.
        Assert.Equal(0.5f, cave.weight, 3);
        Assert.Equal(0f, temple.weight);
        cam.transform.position = new Vector3(100, 0, 0);
        EngineLoop.Step();
        // Inside the temple box, 90 m from the cave, the cave weight drops to zero.
        Assert.Equal(0f, cave.weight);
        Assert.Equal(1f, temple.weight);                                   // hard cut inside
    }

    [Fact]
    public void H6_PulleyRopes_DrawsRopesEachFrameAndTwangsWhenPlucked()
    {
        var ropes = Build<PulleyRopes>("Ropes", Vector3.zero, r =>
        {
            // The pulley sits 10 m above two anchors that are 2 m apart.
            r.pulleyPoint = Child(r, "Pulley", new Vector3(0, 10, 0));
            r.anchors = new[] { Child(r, "A1", new Vector3(-1, 0, 0)), Child(r, "A2", new Vector3(1, 0, 0)) };
        });
        EngineLoop.Step();
        var mesh = ropes.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal("PulleyRopes (generated)", mesh.name);
        // Two ropes, each a grid of (segments + 1) × (sides + 1) vertices.
        Assert.Equal(2 * (ropes.segments + 1) * (ropes.sides + 1), mesh.vertexCount);
        Assert.InRange(mesh.bounds.size.y, 9.9f, 10.2f);                   // pulley down to the anchors
        // A snapshot of the resting vertices, kept to compare against later frames.
        var still = mesh.vertices.ToArray();
        ropes.anchors[0].localPosition = new Vector3(-2, 0, 0);            // the base swayed: redrawn
        EngineLoop.Step();
        Assert.True(mesh.bounds.min.x < -2f);
        ropes.anchors[0].localPosition = new Vector3(-1, 0, 0);
        EngineLoop.Step();
        // With the anchor put back, the vertices match the snapshot exactly, so the rope shape
        // follows from the transforms alone.
        Assert.Equal(still, mesh.vertices);
        ropes.Pluck(1f);
        EngineLoop.Run(0.05f);
        Assert.NotEqual(still, mesh.vertices);                             // mid-spans wobble
        EngineLoop.Run(3f);
        // After 3 s, the largest distance between matching vertices is under 1 cm.
        Assert.True(still.Zip(mesh.vertices, Vector3.Distance).Max() < 0.01f); // the twang died away
    }

    [Fact]
    public void H24_VPlatformGoal_ReportsLocalRunnerAtSummitOnce()
    {
        // A floor with its top at y 50 for the summit run.
        Ground(new Vector3(0, 50, 0), new Vector3(10, 1, 10));
        Build<GameManager>("GameManager", Vector3.zero);
        // The summit trigger is a 4 × 2 × 2 box 3 m ahead of where the runner starts.
        Build<VPlatformGoal>("Summit", new Vector3(0, 51, 3), g => { var b = g.GetComponent<BoxCollider>(); b.isTrigger = true; b.size = new Vector3(4, 2, 2); }, typeof(BoxCollider));
        var won = new List<int>();
        GameManager.OnMatchWon += won.Add;
        try
        {
            // LocalReachedSummit is static, so it is cleared before the run and again in finally.
            MatchSession.LocalReachedSummit = false;
            var pc = Runner(new Vector3(0, 50.05f, 0));
            InputDriver.Set("Move", 0, 1);
            Assert.True(EngineLoop.RunUntil(() => MatchSession.LocalReachedSummit, 2f));
            Assert.Equal(new[] { MatchSession.LocalTeam }, won);             // offline: this team wins at once
            // Backing out and walking back in enters the trigger a second time, and that entry
            // must not report a win again.
            InputDriver.Set("Move", 0, -1); EngineLoop.Run(0.6f);
            InputDriver.Set("Move", 0, 1); EngineLoop.Run(0.6f);
            Assert.Single(won);                                            // one shot
        }
        finally { GameManager.OnMatchWon -= won.Add; MatchSession.LocalReachedSummit = false; }
    }
}
