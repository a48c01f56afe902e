// Area H (level mechanics, second half): each mechanic built as a level holds it, acting on the real runner.
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using NorneTra.Levels;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LevelRig;

public class H_LevelTests2 : EngineTest
{
    public H_LevelTests2() => Listen();

    static GameObject Cube(Component parent, string name, Vector3 localPos, Vector3 scale, bool collider = true)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = name;
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = localPos;
        g.transform.localScale = scale;
        if (!collider) Object.DestroyImmediate(g.GetComponent<Collider>());
        return g;
    }

    [Fact]
    public void H5_PondEncounter_FirstEntryRaisesBobbingStonesAndGem()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var pond = Build<PondEncounterController>("Pond", new Vector3(0, 0, 4), null, typeof(SphereCollider));
        var stones = Enumerable.Range(1, 6).Select(i => pond.transform.Find($"Awakened Stone {i}")).ToArray();
        var gem = pond.transform.Find("Pond Secret");
        Assert.True(pond.GetComponent<SphereCollider>().isTrigger);
        Assert.All(stones, s => Assert.False(s.gameObject.activeSelf));
        Assert.False(gem.gameObject.activeSelf);
        var pc = Runner(new Vector3(0, 0.05f, 0));
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => gem.gameObject.activeSelf, 2f));
        Assert.All(stones, s => Assert.True(s.gameObject.activeSelf));
        Assert.True(Heard("beacon_rise"));
        float y = stones[0].localPosition.y;
        EngineLoop.Run(0.3f);
        Assert.NotEqual(y, stones[0].localPosition.y);                     // bobbing
        Assert.InRange(stones[0].localPosition.y, 0.52f, 1.08f);
    }

    [Fact]
    public void H13_SlidingDoorLift_DoorsOpenNearAndCabinCarriesRiderUpThenReturns()
    {
        Ground(Vector3.zero, new Vector3(30, 1, 30));
        GameObject door = null;
        var lift = Build<SlidingDoorLift>("Lift", new Vector3(0, 0, 8), l =>
        {
            Cube(l, "Floor", new Vector3(0, -0.1f, 0), new Vector3(4, 0.2f, 4));
            Cube(l, "Back", new Vector3(0, 1.5f, 2f), new Vector3(4, 3, 0.2f));
            door = Cube(l, "Door", new Vector3(0, 1.5f, -2f), new Vector3(2, 3, 0.1f), collider: false);
            l.doorPanels = new[] { door.transform };
            l.ascendHeight = 20f; l.ascendSpeed = 20f; l.descendSpeed = 40f;
        }, typeof(PhysicsMover));
        var pc = Runner(new Vector3(0, 0.05f, -1f));
        EngineLoop.Run(0.3f);
        Assert.Equal(new Vector3(0, 1.5f, -2f), door.transform.localPosition);   // 9 m off: shut
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => door.transform.localPosition.x > 0.1f, 2f));
        Assert.True(EngineLoop.RunUntil(() => lift.IsPlayerAboard, 3f));
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y >= 19.99f, 3f));
        Assert.Equal(2.4f, door.transform.localPosition.x, 2);             // fully open
        EngineLoop.Run(0.2f);
        Assert.InRange(pc.transform.position.y, 19.8f, 20.3f);              // rode up
        Assert.False(lift.IsPlayerAboard);                                 // arrived
        pc.Motor.SetPosition(new Vector3(10, 0.05f, 0));                   // stepped out
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y <= 0.01f, 2f));
    }

    [Fact]
    public void H14_SnapBloomTrap_WarnsSnapsHoldsHiddenThenPopsOut()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var trap = Build<SnapBloomTrap>("Bloom", new Vector3(0, 0, 3), t =>
        {
            t.petals = Enumerable.Range(0, 5).Select(i => Child(t, "Petal" + i, Vector3.zero)).ToArray();
            t.warningTime = 0.4f; t.trapTime = 0.6f;
        });
        var pc = Runner(new Vector3(0.3f, 0.05f, 3f));
        var skin = pc.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.True(EngineLoop.RunUntil(() => Heard("trap_warn"), 1f));
        Assert.False(pc.IsScripted);
        Assert.True(EngineLoop.RunUntil(() => pc.IsScripted, 1f));         // snapped shut on him
        Assert.True(Heard("trap_snap"));
        Assert.False(skin.enabled);
        EngineLoop.Run(0.2f);
        Assert.InRange((pc.transform.position - new Vector3(0, 0.05f, 3)).magnitude, 0f, 0.05f);
        Assert.True(trap.IsHoldingSomeone);
        Assert.True(trap.petals[0].localEulerAngles.x > 180f && trap.petals[0].localEulerAngles.x < 300f); // shut past 60°
        Assert.True(EngineLoop.RunUntil(() => !pc.IsScripted, 1f));
        Assert.True(skin.enabled);
        Assert.True(Heard("trap_pop"));
        Assert.True(pc.CurrentVelocity.y > 3f);                            // popped up and out
    }

    // A toadstool as the map holds it: a mesh named Mushroom_LP* under the field's object, solid at its stem
    // (its mesh collider), while the trigger copy spans the whole cap.
    static (SporeMushroomField f, Transform m) Mushrooms(Vector3 at, System.Action<Transform> dress = null)
    {
        var root = new GameObject("Mushrooms");
        var m = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        m.name = "Mushroom_LP_01";
        m.GetComponent<BoxCollider>().size = new Vector3(0.2f, 1, 0.2f);
        m.SetParent(root.transform, false);
        m.position = at; m.localScale = new Vector3(2, 1, 2);
        dress?.Invoke(m);
        SporeMushroomField f;
        using (EngineLoop.Batch()) f = root.AddComponent<SporeMushroomField>();
        return (f, m);
    }

    [Fact]
    public void H16_SporeMushroomField_SquashesAndBouncesRunnerStraightUp()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 40));
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 3));
        var trigger = field.transform.Find("Mushroom_Triggers/Mushroom_LP_01_Trigger");
        Assert.True(trigger.GetComponent<MeshCollider>().isTrigger);
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => Heard("mushroom_bounce"), 2f));
        Assert.NotEqual(new Vector3(2, 1, 2), mush.localScale);            // the cap squashes
        Assert.True(EngineLoop.RunUntil(() => pc.CurrentVelocity.y > 8f, 0.5f));
        float peak = 0f;
        EngineLoop.RunUntil(() => { peak = Mathf.Max(peak, pc.transform.position.y); return pc.CurrentVelocity.y < 0f; }, 2f);
        Assert.InRange(peak, 1.85f, 2.2f);                                  // 1.6 × his own 1.28 m jump
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 2f));         // carried on past it
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => mush.localScale == new Vector3(2, 1, 2), 3f));   // springs back to rest
    }

    [Fact]
    public void H17_SporeMushroomRelay_ForwardsStayContactsForRepeatBounces()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 0.8f));         // he stands under its cap
        var relay = field.GetComponentInChildren<SporeMushroomRelay>();
        Assert.Same(mush, relay.mushroom);
        Assert.Same(field, relay.field);
        var seen = new List<Transform>();
        System.Action<SporeMushroomField, Transform, PlayerController> on = (f, m, p) => { if (p == pc) seen.Add(m); };
        SporeMushroomField.OnBounced += on;
        try
        {
            Assert.True(EngineLoop.RunUntil(() => seen.Count >= 2, 5f));  // lands back in it, bounced again
            Assert.All(seen, m => Assert.Same(mush, m));
        }
        finally { SporeMushroomField.OnBounced -= on; }
    }

    [Fact]
    public void H18_SporeMushroomTarget_ThrowsRunnerOntoTheLandingMarker()
    {
        Ground(Vector3.zero, new Vector3(10, 1, 10));
        Ground(new Vector3(0, 2, 14), new Vector3(6, 1, 6), "NextPlatform");
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 3), m =>
        {
            var t = m.gameObject.AddComponent<SporeMushroomTarget>();
            t.landing = new GameObject("Landing").transform;
            t.landing.position = new Vector3(0, 2, 14);
            t.arcHeight = 2f;
        });
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 1.5f, 2f));
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y > 1.9f, 4f));
        Assert.InRange((pc.transform.position - new Vector3(0, 2, 14)).magnitude, 0f, 1f);
    }

    [Fact]
    public void H19_SwimmableWater_AnswersSurfaceAndDepthAndSplashesAsRunnerFallsIn()
    {
        Ground(new Vector3(0, -4, 0), new Vector3(40, 1, 40), "PoolFloor");
        GameObject splash;
        using (EngineLoop.BuildPrefab(out splash, "Splash")) { }
        var water = Build<SwimmableWater>("Pond", new Vector3(0, -2, 0), w =>
        {
            var b = w.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(20, 4, 20); b.isTrigger = true;
            Set(w, "splashEffect", splash);
        });
        Assert.Contains(water, SwimmableWater.All);
        Assert.True(SwimmableWater.IsWater(water.GetComponent<Collider>()));
        Assert.True(SwimmableWater.TryGetSurface(new Vector3(3, -1, 3), out var w1, out float y));
        Assert.Same(water, w1); Assert.Equal(0f, y, 3);
        Assert.False(SwimmableWater.TryGetSurface(new Vector3(3, -7, 3), out _, out _));   // under the column
        Assert.False(SwimmableWater.TryGetSurface(new Vector3(30, -1, 3), out _, out _));
        Assert.Equal(4f, SwimmableWater.DepthAt(Vector3.zero, 0f, ~0, 10f), 2);              // down to the pool floor
        var pc = Runner(new Vector3(0, 3f, 0));
        Assert.True(EngineLoop.RunUntil(() => Heard("water_splash"), 3f));
        var fx = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name.StartsWith("Splash"));
        Assert.Equal(0.02f, fx.position.y, 3);
        Assert.True(EngineLoop.RunUntil(() => pc.IsSwimming, 1f));
        water.enabled = false;
        Assert.DoesNotContain(water, SwimmableWater.All);
    }

    [Fact]
    public void H26_WindGustLane_CyclesAndPushesExposedRunnerDownwind()
    {
        Ground(Vector3.zero, new Vector3(40, 1, 40));
        var clip = AudioClip.Create("wind", 100, 1, 100, false);
        var lane = Build<WindGustLane>("Gale", Vector3.zero, w =>
        {
            w.calmTime = new Vector2(0.3f, 0.3f); w.warnTime = 0.3f; w.gustTime = 1f; w.windClip = clip;
        });
        var pc = Runner(new Vector3(0, 0.05f, 0));
        EngineLoop.Step();
        var streaks = lane.transform.Find("Gust_Streaks").GetComponent<ParticleSystem>();
        var audio = lane.GetComponent<AudioSource>();
        Assert.True(audio.isPlaying && audio.loop);
        Assert.Equal(3f, streaks.emission.rateOverTime.constant);
        Assert.True(EngineLoop.RunUntil(() => lane.IsWarning, 1f));
        Assert.Equal(22f, streaks.emission.rateOverTime.constant);
        Assert.Equal(0f, pc.transform.position.z, 2);
        Assert.True(EngineLoop.RunUntil(() => lane.IsGusting, 1f));
        Assert.True(Heard("wind_gust"));
        EngineLoop.Run(0.6f);
        Assert.Equal(130f, streaks.emission.rateOverTime.constant);
        Assert.True(pc.transform.position.z > 1f, pc.transform.position.ToString());   // shoved along the lane
        Assert.True(audio.pitch > 1f);
    }
}
