// Area H (level mechanics, second half): each mechanic built as a level holds it, acting on the real runner.
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using NorneTra.Levels;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static LevelRig;

/// <summary>
/// Each test builds its own scene. Static events and flags it hooks are released in finally, and
/// Listen runs before every test.
/// </summary>
public class H_LevelTests2 : EngineTest
{
    public H_LevelTests2() => Listen();

    /// <summary>
    /// Makes a primitive cube under parent without keeping its world position, so localPos and
    /// scale are relative to the parent. DestroyImmediate removes the collider at once rather than
    /// at frame end, so it is already gone at the next physics step.
    /// </summary>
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
        // The pond is given a SphereCollider. The test expects it to be a trigger, with six
        // Awakened Stone children and a Pond Secret, all hidden until he first walks in.
        var pond = Build<PondEncounterController>("Pond", new Vector3(0, 0, 4), null, typeof(SphereCollider));
        var stones = Enumerable.Range(1, 6).Select(i => pond.transform.Find($"Awakened Stone {i}")).ToArray();
        var gem = pond.transform.Find("Pond Secret");
        Assert.True(pond.GetComponent<SphereCollider>().isTrigger);
        Assert.All(stones, s => Assert.False(s.gameObject.activeSelf));
        Assert.False(gem.gameObject.activeSelf);
        // He starts 4 m from the pond's centre and walks +z into it.
        var pc = Runner(new Vector3(0, 0.05f, 0));
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => gem.gameObject.activeSelf, 2f));
        Assert.All(stones, s => Assert.True(s.gameObject.activeSelf));
        Assert.True(Heard("beacon_rise"));
        // The same stone is sampled 0.3 s apart; a still stone would give the same y both times.
        float y = stones[0].localPosition.y;
        EngineLoop.Run(0.3f);
        Assert.NotEqual(y, stones[0].localPosition.y);                     // bobbing
        // The bob keeps it between local y 0.52 and 1.08.
        Assert.InRange(stones[0].localPosition.y, 0.52f, 1.08f);
    }

    [Fact]
    public void H13_SlidingDoorLift_DoorsOpenNearAndCabinCarriesRiderUpThenReturns()
    {
        // The lift stands at z 8, with its door panel on the near side at local z −2, which is
        // world z 6.
        Ground(Vector3.zero, new Vector3(30, 1, 30));
        GameObject door = null;
        var lift = Build<SlidingDoorLift>("Lift", new Vector3(0, 0, 8), l =>
        {
            Cube(l, "Floor", new Vector3(0, -0.1f, 0), new Vector3(4, 0.2f, 4));
            Cube(l, "Back", new Vector3(0, 1.5f, 2f), new Vector3(4, 3, 0.2f));
            // With no collider, the panel can slide without pushing the runner or stopping him.
            door = Cube(l, "Door", new Vector3(0, 1.5f, -2f), new Vector3(2, 3, 0.1f), collider: false);
            l.doorPanels = new[] { door.transform };
            // The cabin climbs 20 m at 20 m/s, taking 1 s, and comes down at 40 m/s, taking 0.5 s.
            l.ascendHeight = 20f; l.ascendSpeed = 20f; l.descendSpeed = 40f;
        }, typeof(PhysicsMover));
        var pc = Runner(new Vector3(0, 0.05f, -1f));
        EngineLoop.Run(0.3f);
        Assert.Equal(new Vector3(0, 1.5f, -2f), door.transform.localPosition);   // 9 m off: shut
        InputDriver.Set("Move", 0, 1);
        // Walking +z brings him close enough that the door slides along x before he reaches the
        // cabin.
        Assert.True(EngineLoop.RunUntil(() => door.transform.localPosition.x > 0.1f, 2f));
        Assert.True(EngineLoop.RunUntil(() => lift.IsPlayerAboard, 3f));
        // Input is released once he is aboard, so any rise comes from the cabin itself.
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y >= 19.99f, 3f));
        Assert.Equal(2.4f, door.transform.localPosition.x, 2);             // fully open
        EngineLoop.Run(0.2f);
        Assert.InRange(pc.transform.position.y, 19.8f, 20.3f);              // rode up
        Assert.False(lift.IsPlayerAboard);                                 // arrived
        pc.Motor.SetPosition(new Vector3(10, 0.05f, 0));                   // stepped out
        // With nobody aboard, the cabin goes back to the ground; 2 s easily covers the 0.5 s
        // descent.
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y <= 0.01f, 2f));
    }

    [Fact]
    public void H14_SnapBloomTrap_WarnsSnapsHoldsHiddenThenPopsOut()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var trap = Build<SnapBloomTrap>("Bloom", new Vector3(0, 0, 3), t =>
        {
            t.petals = Enumerable.Range(0, 5).Select(i => Child(t, "Petal" + i, Vector3.zero)).ToArray();
            // Five petals, 0.4 s of warning, then 0.6 s of trap time.
            t.warningTime = 0.4f; t.trapTime = 0.6f;
        });
        // He starts 0.3 m off the trap's centre at (0, 0, 3), and the trap pulls him onto that
        // centre while it holds him.
        var pc = Runner(new Vector3(0.3f, 0.05f, 3f));
        var skin = pc.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.True(EngineLoop.RunUntil(() => Heard("trap_warn"), 1f));
        Assert.False(pc.IsScripted);
        Assert.True(EngineLoop.RunUntil(() => pc.IsScripted, 1f));         // snapped shut on him
        Assert.True(Heard("trap_snap"));
        Assert.False(skin.enabled);
        EngineLoop.Run(0.2f);
        // While held, he stays within 5 cm of the trap centre at his ground height.
        Assert.InRange((pc.transform.position - new Vector3(0, 0.05f, 3)).magnitude, 0f, 0.05f);
        Assert.True(trap.IsHoldingSomeone);
        // A local euler x between 180° and 300° is the same as −180° to −60°.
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
        // Scaled by 2 in x and z, this 0.2 m box collider gives a 0.4 m solid stem under the wider
        // cap.
        m.GetComponent<BoxCollider>().size = new Vector3(0.2f, 1, 0.2f);
        m.SetParent(root.transform, false);
        m.position = at; m.localScale = new Vector3(2, 1, 2);
        // Dressing runs before the field exists, so anything it adds is already in place when the
        // field is added.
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
        // The mushroom stands 3 m ahead of him, centred at y 0.5.
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 3));
        // The field builds a trigger copy named after the mushroom, under a Mushroom_Triggers
        // child.
        var trigger = field.transform.Find("Mushroom_Triggers/Mushroom_LP_01_Trigger");
        Assert.True(trigger.GetComponent<MeshCollider>().isTrigger);
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => Heard("mushroom_bounce"), 2f));
        Assert.NotEqual(new Vector3(2, 1, 2), mush.localScale);            // the cap squashes
        // Within 0.5 s of the bounce sound, his upward speed passes 8 m/s.
        Assert.True(EngineLoop.RunUntil(() => pc.CurrentVelocity.y > 8f, 0.5f));
        float peak = 0f;
        // Records his highest point until he starts to fall.
        EngineLoop.RunUntil(() => { peak = Mathf.Max(peak, pc.transform.position.y); return pc.CurrentVelocity.y < 0f; }, 2f);
        Assert.InRange(peak, 1.85f, 2.2f);                                  // 1.6 × his own 1.28 m jump
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 2f));         // carried on past it
        InputDriver.Release("Move");
        // The test uses exact equality, so the cap must return to its rest scale and not just
        // close to it.
        Assert.True(EngineLoop.RunUntil(() => mush.localScale == new Vector3(2, 1, 2), 3f));   // springs back to rest
    }

    [Fact]
    public void H17_SporeMushroomRelay_ForwardsStayContactsForRepeatBounces()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 0.8f));         // he stands under its cap
        // The field adds a relay that points back at both the mushroom and the field.
        var relay = field.GetComponentInChildren<SporeMushroomRelay>();
        Assert.Same(mush, relay.mushroom);
        Assert.Same(field, relay.field);
        var seen = new List<Transform>();
        // Only bounces of this runner are counted. The event is static, hence the finally.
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
        // A second floor, with its top at y 2 and 14 m ahead, holds the landing point.
        Ground(new Vector3(0, 2, 14), new Vector3(6, 1, 6), "NextPlatform");
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, mush) = Mushrooms(new Vector3(0, 0.5f, 3), m =>
        {
            var t = m.gameObject.AddComponent<SporeMushroomTarget>();
            t.landing = new GameObject("Landing").transform;
            t.landing.position = new Vector3(0, 2, 14);
            // With a target on the mushroom, the bounce should carry him to Landing rather than
            // straight back down.
            t.arcHeight = 2f;
        });
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 1.5f, 2f));
        // Input is let go once he is up, so the throw alone has to bring him to the marker.
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y > 1.9f, 4f));
        // He must land within 1 m of the marker.
        Assert.InRange((pc.transform.position - new Vector3(0, 2, 14)).magnitude, 0f, 1f);
    }

    [Fact]
    public void H19_SwimmableWater_AnswersSurfaceAndDepthAndSplashesAsRunnerFallsIn()
    {
        // The pool floor, with its top at y −4.
        Ground(new Vector3(0, -4, 0), new Vector3(40, 1, 40), "PoolFloor");
        GameObject splash;
        using (EngineLoop.BuildPrefab(out splash, "Splash")) { }
        var water = Build<SwimmableWater>("Pond", new Vector3(0, -2, 0), w =>
        {
            // A 20 × 4 × 20 trigger centred at y −2 fills y −4 to 0, so the surface is at y 0 and
            // the water runs ±10 in x and z.
            var b = w.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(20, 4, 20); b.isTrigger = true;
            Set(w, "splashEffect", splash);
        });
        Assert.Contains(water, SwimmableWater.All);
        Assert.True(SwimmableWater.IsWater(water.GetComponent<Collider>()));
        // A point inside the column reports this water and its surface height.
        Assert.True(SwimmableWater.TryGetSurface(new Vector3(3, -1, 3), out var w1, out float y));
        Assert.Same(water, w1); Assert.Equal(0f, y, 3);
        Assert.False(SwimmableWater.TryGetSurface(new Vector3(3, -7, 3), out _, out _));   // under the column
        // x 30 lies outside the ±10 column.
        Assert.False(SwimmableWater.TryGetSurface(new Vector3(30, -1, 3), out _, out _));
        // Depth is measured from surface y 0 down to the floor at −4, probing all layers (~0)
        // within 10 m.
        Assert.Equal(4f, SwimmableWater.DepthAt(Vector3.zero, 0f, ~0, 10f), 2);              // down to the pool floor
        // He is dropped from 3 m up so that he falls into the water.
        var pc = Runner(new Vector3(0, 3f, 0));
        Assert.True(EngineLoop.RunUntil(() => Heard("water_splash"), 3f));
        var fx = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name.StartsWith("Splash"));
        // The splash is placed 2 cm above the surface.
        Assert.Equal(0.02f, fx.position.y, 3);
        Assert.True(EngineLoop.RunUntil(() => pc.IsSwimming, 1f));
        // Disabling the component, not the object, is enough to take the water out of All.
        water.enabled = false;
        Assert.DoesNotContain(water, SwimmableWater.All);
    }

    [Fact]
    public void H26_WindGustLane_CyclesAndPushesExposedRunnerDownwind()
    {
        Ground(Vector3.zero, new Vector3(40, 1, 40));
        // A clip of 100 samples, one channel, at 100 Hz: one second long.
        var clip = AudioClip.Create("wind", 100, 1, 100, false);
        var lane = Build<WindGustLane>("Gale", Vector3.zero, w =>
        {
            // One round is 0.3 s of calm, 0.3 s of warning, then a 1 s gust.
            w.calmTime = new Vector2(0.3f, 0.3f); w.warnTime = 0.3f; w.gustTime = 1f; w.windClip = clip;
        });
        var pc = Runner(new Vector3(0, 0.05f, 0));
        // One step lets the lane build its streaks and start its audio.
        EngineLoop.Step();
        var streaks = lane.transform.Find("Gust_Streaks").GetComponent<ParticleSystem>();
        var audio = lane.GetComponent<AudioSource>();
        Assert.True(audio.isPlaying && audio.loop);
        // The streak rate rises from 3 to 22 to 130 per second across calm, warning and gust.
        Assert.Equal(3f, streaks.emission.rateOverTime.constant);
        Assert.True(EngineLoop.RunUntil(() => lane.IsWarning, 1f));
        Assert.Equal(22f, streaks.emission.rateOverTime.constant);
        // The warning alone does not move him.
        Assert.Equal(0f, pc.transform.position.z, 2);
        Assert.True(EngineLoop.RunUntil(() => lane.IsGusting, 1f));
        Assert.True(Heard("wind_gust"));
        // 0.6 s is well into the 1 s gust.
        EngineLoop.Run(0.6f);
        Assert.Equal(130f, streaks.emission.rateOverTime.constant);
        Assert.True(pc.transform.position.z > 1f, pc.transform.position.ToString());   // shoved along the lane
        Assert.Equal(11f, pc.CurrentVelocity.z, 1);                        // at the full gust speed
        // The wind sound is pitched up during the gust.
        Assert.True(audio.pitch > 1f);
    }

    // ---------------------------------------------------------------- the rift catapult

    static Material Mat(string shader = "Standard") => new Material(Shader.Find(shader) ?? Shader.Register(shader));   // a project shader: as its asset holds it

    // The match HUD over a level: the GameManager (who the local runner is) and the match overlay.
    static void Hud()
    {
        // The match overlay is built after the GameManager exists, inside a batch.
        Build<GameManager>("GameManager", Vector3.zero);
        using (EngineLoop.Batch()) MatchScene.BuildMatchUI();
    }

    // The HUD shows the named element with this text.
    static bool Shows(string name, string text) => UIText.Dump().Contains($"{name} \"{text}\"");
    /// <summary>
    /// The text is matched in UIText's dump as the name followed by the quoted text, for example
    /// ContextActionLabel "LAUNCH".
    /// </summary>
    static bool Offered(string label) => Shows("ContextActionLabel", label);

    // The catapult's corner of the map: the deck, a platform 40 m up holding the next beacons of the chain, the
    // entrance rift over the deck, the sealed exit rift, the tunnel and the HUD.
    (RiftCatapult cat, BeaconNavigator nav) Catapult(Vector3 entranceAt, System.Action<RiftCatapult> dress = null)
    {
        // The deck is 30 × 30 at y 0. The high platform's top is at y 40 and runs z 55 to 85.
        Ground(Vector3.zero, new Vector3(30, 1, 30));
        Ground(new Vector3(0, 40, 70), new Vector3(20, 1, 30), "High");
        Hud();
        BeaconNavigator nav;
        using (EngineLoop.Batch())
        {
            // Three beacons under one navigator: one on the deck at z 8 and two on the high
            // platform at z 64 and 76.
            nav = new GameObject("Beacons").AddComponent<BeaconNavigator>();
            foreach (var (n, at) in new[] { ("Beacon (30)", new Vector3(0, 0, 8)), ("Beacon (20)", new Vector3(0, 40, 64)), ("Beacon (10)", new Vector3(0, 40, 76)) })
            {
                var b = new GameObject(n); b.transform.SetParent(nav.transform, false); b.transform.position = at; b.AddComponent<NavBeacon>();
            }
        }
        // Each test sets where the entrance goes; its rift is 20 m tall.
        var entrance = Build<RiftPortal>("Entrance", entranceAt, r => { r.portalMaterial = Mat(); r.height = 20; });
        // The exit rift, high over the route, starts sealed.
        var exit = Build<RiftPortal>("Exit", new Vector3(0, 50, 50), r => { r.portalMaterial = Mat(); r.height = 8; r.startOpen = false; });
        var tunnel = Build<RiftTunnel>("Tunnel", Vector3.zero, t => { t.windowMaterial = Mat(); t.tunnelMaterial = Mat(); t.flashMaterial = Mat(); });
        var cat = Build<RiftCatapult>("Catapult", new Vector3(0, 0, -5), c =>
        {
            // dress runs last in the catapult's build, after the rifts, tunnel and glow material
            // are set.
            c.entrance = entrance; c.exit = exit; c.tunnel = tunnel; c.glowMaterial = Mat(); dress?.Invoke(c);
        });
        return (cat, nav);
    }

    [Fact]
    public void H7_RiftCatapult_OffersLaunchInTheBowlAndFStartsIt()
    {
        // The entrance is 60 m above the deck and 30 m out.
        var (cat, _) = Catapult(new Vector3(0, 60, 30));
        // z −12 is 7 m short of the catapult at z −5.
        var pc = Runner(new Vector3(0, 0.05f, -12f));
        EngineLoop.Run(0.3f);
        Assert.False(Offered("LAUNCH"));                                   // on the deck, out of the bowl
        pc.Motor.SetPosition(new Vector3(0.5f, 1.2f, -5f));                // hops into the bowl
        Assert.True(EngineLoop.RunUntil(() => Offered("LAUNCH"), 1f));
        var glow = cat.transform.Find("PadGlow").GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        // The glow is read from the renderer's property block, not from its material.
        glow.GetPropertyBlock(block);
        Assert.True(block.GetColor("_Color").a > 0.1f);                    // the pad glows while it is offered
        // F is held for exactly one step.
        InputDriver.SetKey(KeyCode.F, true);
        EngineLoop.Step();
        InputDriver.SetKey(KeyCode.F, false);
        Assert.True(pc.IsScripted);                                        // F launched him
        EngineLoop.Step();
        Assert.False(Offered("LAUNCH"));
    }

    [Fact]
    public void H8_RiftCatapult_ThrowsRunnerThroughTheRiftOntoTheNextHighCheckpoint()
    {
        var (cat, nav) = Catapult(new Vector3(0, 60, 30));
        var pc = Runner(new Vector3(0, 1.2f, -5f));
        Assert.True(EngineLoop.RunUntil(() => Offered("LAUNCH"), 1f));
        Assert.True(UIText.Click("ContextAction"));                        // the HUD's action button
        Assert.True(pc.IsScripted && HudScreen.Cinematic);
        var cine = cat.transform.Find("RiftCineCam").GetComponent<Unity.Cinemachine.CinemachineCamera>();
        Assert.True(cine.gameObject.activeSelf);
        // Priority 600 puts this camera in front during the launch; it must drop to −10
        // afterwards.
        Assert.Equal(600, cine.Priority.Value);
        Assert.True(EngineLoop.RunUntil(() => Heard("catapult_release"), 2f));
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 3000f, 4f));    // parked above the throat
        Assert.True(cat.tunnel.Showing);
        Assert.True(Heard("rift_enter"));
        Assert.Equal(1, nav.ActiveIndex);                                  // skipped to the first beacon 30 m+ up
        // The exit rift at (0, 50, 50) opens as he comes out of the tunnel.
        Assert.True(EngineLoop.RunUntil(() => cat.exit.Openness > 0.9f, 4f));
        Assert.False(cat.tunnel.Showing);
        Assert.True(Heard("rift_exit"));
        Assert.True(EngineLoop.RunUntil(() => !pc.IsScripted, 3f));
        // He lands 3 m to the side of Beacon (20) at (0, 40, 64) and 1.5 m further on: (3, 40,
        // 65.5).
        Assert.InRange((pc.transform.position - new Vector3(3, 40, 65.5f)).magnitude, 0f, 0.3f);   // beside the beacon
        Assert.True(EngineLoop.RunUntil(() => !HudScreen.Cinematic, 2f));
        Assert.Equal(-10, cine.Priority.Value);
        Assert.Equal(0f, cat.exit.Openness);                               // the tear closed behind him
    }

    [Fact]
    public void H9_RiftCatapult_EntranceShowsTheExitSpot()
    {
        // Here the entrance is only 8 m up.
        var (cat, _) = Catapult(new Vector3(0, 8, 30));
        var pc = Runner(new Vector3(0, 0.05f, -12f));
        // 0.7 s lets the entrance set up its view camera.
        EngineLoop.Run(0.7f);
        var view = Camera.allCameras.First(c => c.name == "RiftPortalView");
        var surface = cat.entrance.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Doorway").sharedMaterial;
        // _HasView of 1, together with the view camera's texture, means the doorway is showing the
        // exit side.
        Assert.Equal(1f, surface.GetFloat("_HasView"));
        Assert.Same(view.targetTexture, surface.GetTexture("_ViewTex"));
        // The exit tear: 5.5 m above the landing spot beside the beacon, 7 m back along the way out.
        var exitSpot = new Vector3(3, 45.5f, 58.5f);
        var main = Camera.main.transform;
        // The view camera keeps the main camera's distance to the entrance, measured from the exit
        // spot instead, to one decimal place.
        Assert.Equal(Vector3.Distance(main.position, cat.entrance.transform.position), Vector3.Distance(view.transform.position, exitSpot), 1);
    }

    [Fact]
    public void H10_RiftCatapultRig_BuildsTheCrownRopesAndMeshes()
    {
        // The rope knot is 30 m above the deck, 2 m on from the catapult at z −5.
        var knot = new Vector3(0, 30, -3);
        var (cat, _) = Catapult(new Vector3(0, 60, 30), c =>
        {
            c.ropeKnot = new GameObject("Knot").transform; c.ropeKnot.position = knot;
            c.woodMaterial = Mat(); c.hempMaterial = Mat(); c.ironMaterial = Mat();
        });
        var crown = cat.ropeKnot.Find("RigCrown");
        // The crown's meshes come in this order, one per material, with Glow last.
        Assert.Equal(new[] { "Wood", "Iron", "Hemp", "Glow" }, crown.Cast<Transform>().Select(t => t.name));
        Assert.Equal(Vector3.zero, crown.position);                        // world-space meshes
        // The wood mesh must enclose the knot itself.
        Assert.True(crown.Find("Wood").GetComponent<MeshFilter>().sharedMesh.bounds.Contains(knot));
        Assert.NotNull(cat.transform.Find("Bowl/Fittings"));
        // A separate rig built from the same knot and catapult position supplies the sheave and
        // rope sizes to check against.
        var rig = new RiftCatapultRig(knot, cat.transform.position, 3f, 1.7f);
        var ropes = cat.transform.Find("Ropes").GetComponent<MeshFilter>().sharedMesh;
        // In world space the rope mesh tops out at the sheave's top plus one full rope thickness,
        // so the rope lies over the wheel.
        Assert.Equal(rig.SheaveCentre.y + rig.SheaveRadius + 2f * rig.mainRopeRadius, cat.transform.TransformPoint(ropes.bounds.max).y, 2);   // over the sheave
        var ring = cat.transform.Find("BridleRing").position;
        var path = rig.MainRope(ring, 0f);
        Assert.Equal(ring, path[0]);
        // Point 18 lies one rope radius out from the wheel's rim, where the rope meets the sheave.
        Assert.Equal(rig.SheaveRadius + rig.mainRopeRadius, Vector3.Distance(path[18], rig.SheaveCentre), 3);   // meets the wheel
        var big = new RiftCatapultRig.Batch();
        // A sphere split 300 by 300 needs more vertices than 16-bit indices can reach, so the mesh
        // has to use 32-bit indices.
        big.Sphere(Vector3.zero, 1f, 300, 300);
        Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, big.ToMesh("Big").indexFormat);
    }

    static Transform MainCamera(Vector3 at)
    {
        var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.transform.position = at;
        return cam.transform;
    }

    [Fact]
    public void H11_RiftPortal_OpensPulsesClosesFacingTheCameraAndShowsItsDestination()
    {
        // The camera sits 30 m in front of the rift and 3 m below it.
        var cam = MainCamera(new Vector3(0, 2, -30));
        var rift = Build<RiftPortal>("Rift", new Vector3(0, 5, 0), r =>
        {
            r.portalMaterial = Mat(); r.rimMaterial = Mat(); r.glowMaterial = Mat(); r.height = 10; r.startOpen = false;
        });
        var body = rift.transform.Find("Body");
        var surface = body.Find("Doorway").GetComponent<MeshRenderer>().sharedMaterial;
        var sparks = rift.transform.Find("Sparks").GetComponent<ParticleSystem>();
        // One step lets the rift turn to face the camera.
        EngineLoop.Step();
        Assert.False(body.gameObject.activeSelf);                          // sealed
        Assert.InRange(Vector3.Angle(rift.transform.forward, cam.position - rift.transform.position), 0f, 0.5f);
        rift.Open(0.3f);
        float widest = 0f;
        // Records the widest scale reached until the body settles at exactly 1.
        Assert.True(EngineLoop.RunUntil(() => { widest = Mathf.Max(widest, body.localScale.x); return body.localScale.x == 1f; }, 1f));
        Assert.True(widest > 1f);                                          // overshoots, then settles
        Assert.Equal(1f, surface.GetFloat("_Open"));
        // Pulse(1.5) must add at least 90 sparks at once.
        int before = sparks.particleCount;
        rift.Pulse(1.5f);
        Assert.True(sparks.particleCount >= before + 90);
        EngineLoop.Step();
        // One step after the pulse, the flare reads between 1.4 and 1.5.
        Assert.InRange(surface.GetFloat("_Flare"), 1.4f, 1.5f);

        rift.SetDestination(new Vector3(100, 0, 0), Vector3.right);        // the far side
        EngineLoop.Step();
        var view = Camera.allCameras.First(c => c.name == "RiftPortalView");
        Assert.Equal(1f, surface.GetFloat("_HasView"));
        Assert.Same(view.targetTexture, surface.GetTexture("_ViewTex"));
        // The view camera stands as far from the destination as the main camera stands from the
        // rift.
        Assert.Equal(Vector3.Distance(cam.position, rift.transform.position), Vector3.Distance(view.transform.position, new Vector3(100, 0, 0)), 2);
        rift.ClearDestination();
        EngineLoop.Step();
        // Clearing the destination switches the view camera off.
        Assert.False(view.enabled);
        Assert.Equal(0f, surface.GetFloat("_HasView"));
        rift.Close(0.2f);
        // Closing hides the body within 1 s and leaves openness at 0.
        Assert.True(EngineLoop.RunUntil(() => !body.gameObject.activeSelf, 1f));
        Assert.Equal(0f, rift.Openness);
    }

    [Fact]
    public void H12_RiftTunnel_ShowsTheTripWithScreenEffectsAndAWindowOntoTheDestination()
    {
        MainCamera(Vector3.zero);
        var cloud = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshRenderer>();
        // A cube with the volumetric cloud shader, which Show is expected to hide.
        cloud.sharedMaterial = Mat("Map2/VolumetricCloud");
        var tunnel = Build<RiftTunnel>("Tunnel", Vector3.zero, t =>
        {
            t.windowMaterial = Mat(); t.tunnelMaterial = Mat(); t.flashMaterial = Mat(); t.speedLinesMaterial = Mat();
        });
        var fx = tunnel.transform.Find("TunnelScreenFX").GetComponent<UnityEngine.Rendering.Volume>();
        var tube = tunnel.transform.Find("Tube");
        var window = tube.Find("Window").GetComponent<MeshRenderer>();
        // The destination view is set before Show is called.
        tunnel.ShowDestination(new Vector3(50, 10, 0), Quaternion.LookRotation(Vector3.right));
        tunnel.Show(new Vector3(0, 100, 0), Vector3.forward);
        Assert.True(tunnel.Showing && window.enabled);
        Assert.False(cloud.enabled);                                       // clouds would seal the tube
        var view = Camera.allCameras.First(c => c.name == "RiftTunnelView");
        // The tunnel view camera sits at the given destination.
        Assert.Equal(new Vector3(50, 10, 0), view.transform.position);
        Assert.Equal(1024, view.targetTexture.width);
        Assert.Same(view.targetTexture, window.sharedMaterial.GetTexture("_ViewTex"));
        Assert.Equal(1f, window.sharedMaterial.GetFloat("_HasView"));
        Assert.True(tunnel.transform.Find("Stars").GetComponent<ParticleSystem>().particleCount >= 160);   // a tunnel has no empty stage
        EngineLoop.Run(0.4f);
        Assert.Equal(1f, fx.weight);                                       // screen effects blended in
        Assert.Equal(Vector3.forward, tube.forward);                       // laid along the line
        // Full rush drives the tube's _Warp to 1 by the next step.
        tunnel.SetRush(1f);
        EngineLoop.Step();
        Assert.Equal(1f, tube.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_Warp"));
        tunnel.Flash(0.8f);
        // Flash switches the flash renderer on at once.
        Assert.True(tunnel.transform.Find("Flash").GetComponent<MeshRenderer>().enabled);
        tunnel.Hide();
        EngineLoop.Step();
        // Hide undoes it all: tunnel and view off, effects weight back to 0, clouds back on.
        Assert.False(tunnel.Showing || view.enabled);
        Assert.Equal(0f, fx.weight);
        Assert.True(cloud.enabled);
    }

    // ---------------------------------------------------------------- the coin rush island

    static Transform Coin(Transform under, Vector3 at)
    {
        // A coin with a 0.6 m sphere collider and a MapCoin, placed in the island's local space.
        var c = new GameObject("Coin");
        c.transform.SetParent(under, false);
        c.transform.localPosition = at;
        c.AddComponent<SphereCollider>().radius = 0.6f;
        c.AddComponent<MapCoin>();
        return c.transform;
    }

    // The island as the level holds it: the platform, its island (floor and coins) and ring wall, the grading
    // volume, the bridge the runner comes along, a checkpoint beacon on it, and the HUD.
    TimedChallengePlatform CoinIsland(float seconds, params Vector3[] coins)
    {
        // The bridge ground runs z −32 to −8, leading toward the island.
        Ground(new Vector3(0, 0, -20), new Vector3(4, 1, 24), "Bridge");
        Hud();
        using (EngineLoop.Batch())
        {
            // Beacon (20) stands on the bridge at z −24 and Beacon (10) past the island at z 30,
            // each with a 2 m trigger radius. BeaconCheckpoints sits on the navigator.
            var nav = new GameObject("Beacons").AddComponent<BeaconNavigator>();
            nav.gameObject.AddComponent<BeaconCheckpoints>();
            foreach (var (n, z) in new[] { ("Beacon (20)", -24f), ("Beacon (10)", 30f) })
            {
                var b = new GameObject(n); b.transform.SetParent(nav.transform, false); b.transform.position = new Vector3(0, 0, z); b.AddComponent<NavBeacon>().triggerRadius = 2f;
            }
        }
        // The atmosphere volume's profile carries ColorAdjustments; the tests check its weight
        // rises while the challenge runs.
        var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
        profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>();
        var atmo = new GameObject("Atmosphere").AddComponent<UnityEngine.Rendering.Volume>();
        atmo.profile = profile;
        return Build<TimedChallengePlatform>("CoinRush", Vector3.zero, t =>
        {
            t.islandRoot = Child(t, "Island", Vector3.zero);
            // A 16 m floor covers the whole 8 m ring.
            Cube(t.islandRoot, "Floor", new Vector3(0, -0.5f, 0), new Vector3(16, 1, 16));
            foreach (var c in coins) Coin(t.islandRoot, c);
            t.boundaryWall = Child(t, "Wall", Vector3.zero);
            t.atmosphereVolume = atmo;
            // The ring is 8 m, the hint shows from 20 m, and the caller chooses the time limit.
            t.boundaryRadius = 8f; t.approachRadius = 20f; t.challengeDuration = seconds;
            // The fall and fade times are kept short, so a fail and its reset fit within a few
            // seconds of test time.
            t.fallDuration = 1f; t.fadeStart = 0.5f; t.fadeOutDuration = 0.3f; t.fadeInDuration = 0.3f;
        });
    }

    [Fact]
    public void H20_TimedChallengePlatform_HintsThenRunsTheCoinRushInTheRingToAClear()
    {
        // Four seconds for three coins in a line at z −2, 2 and 6, all on his straight path.
        var rush = CoinIsland(4f, new Vector3(0, 1, -2), new Vector3(0, 1, 2), new Vector3(0, 1, 6));
        // Starting at z −23 puts him 23 m out, beyond the 20 m hint radius.
        var pc = Runner(new Vector3(0, 0.05f, -23f));
        InputDriver.Set("Move", 0, 1);
        // Crossing 20 m brings up the hint while the challenge is still Inactive.
        Assert.True(EngineLoop.RunUntil(() => Shows("ChallengeTitle", "COIN RUSH AHEAD!"), 2f));
        Assert.Equal(TimedChallengePlatform.ChallengeState.Inactive, rush.State);
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Active, 5f));
        Assert.True(pc.transform.position.z > -6.6f);                     // 1.5 m inside the 8 m edge
        Assert.True(Heard("platform_appear"));
        // While the challenge runs, the buddy's wrong-way warning is held off.
        Assert.True(BuddyGuide.WrongWaySuppressed);
        EngineLoop.Run(0.5f);
        Assert.True(Shows("ChallengeTitle", "COLLECT ALL!"));
        Assert.Equal(3, rush.CoinsTotal);
        // At least 0.5 s of the 4 s has passed by now.
        Assert.True(rush.TimeRemaining < 3.6f);
        Assert.True(rush.boundaryWall.gameObject.activeSelf);
        Assert.InRange(rush.boundaryWall.localScale.x, 0.9f, 1f);          // held out past the farthest coin
        Assert.True(rush.atmosphereVolume.weight > 0.5f);
        // Walking on picks up the coins one after another.
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Completed, 3f));
        Assert.Equal(3, rush.CoinsCollected);
        // One step lets the HUD show the clear.
        EngineLoop.Step();
        Assert.True(Shows("ChallengeTitle", "CLEARED!"));
        Assert.True(Heard("objective_complete"));
        // Clearing takes the wall down and lets the wrong-way warning back.
        Assert.False(rush.boundaryWall.gameObject.activeSelf);
        Assert.False(BuddyGuide.WrongWaySuppressed);
    }

    [Fact]
    public void H21_TimedChallengePlatform_FailDropsIslandRespawnsAtCheckpointAndResets()
    {
        // 1.5 s, with one coin on his path at z −3 and one off it at (6, 1, 3), so the timer runs
        // out before he can get both.
        var rush = CoinIsland(1.5f, new Vector3(0, 1, -3), new Vector3(6, 1, 3));
        var pc = Runner(new Vector3(0, 0.05f, -9f));
        // CoinTracker's count before the try, kept to check that the coin is taken back.
        int coins = CoinTracker.Count;
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => rush.CoinsCollected == 1, 2f));
        InputDriver.Release("Move");
        Assert.Equal(coins + 1, CoinTracker.Count);
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Failed, 2f));
        Assert.Equal(TimedChallengePlatform.FailReason.TimerExpired, rush.LastFailReason);
        EngineLoop.Step();
        Assert.True(Shows("ChallengeTitle", "TIME'S UP!"));
        Assert.Equal(coins, CoinTracker.Count);                           // the coin taken this try is taken back
        Assert.True(EngineLoop.RunUntil(() => Heard("platform_crumble"), 1f));
        Assert.True(Heard("platform_rattle"));
        Assert.True(EngineLoop.RunUntil(() => rush.islandRoot.position.y < -2f, 1f));   // the island plunges
        Assert.True(EngineLoop.RunUntil(() => ScreenFade.CurrentAlpha > 0.99f, 2f));
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Inactive, 1f));
        EngineLoop.Step();
        // He is back near the bridge beacon at z −24.
        Assert.InRange(pc.transform.position.z, -22f, -20f);               // back at the bridge checkpoint
        // The island is back at the origin after its fall.
        Assert.Equal(Vector3.zero, rush.islandRoot.position);
        var back = rush.islandRoot.GetComponentsInChildren<MapCoin>();
        Assert.Equal(2, back.Length);
        Assert.All(back, c => Assert.True(c.GetComponent<Collider>().enabled));   // every coin there for the next try
        Assert.True(EngineLoop.RunUntil(() => ScreenFade.CurrentAlpha < 0.01f, 1f));
    }

    // ---------------------------------------------------------------- rules the jobs rest on

    [Fact]
    public void H26_WindGustLane_ShelterCutsThePushAndAirPushIsCapped()
    {
        Ground(Vector3.zero, new Vector3(40, 1, 40));
        // A 3 s gust leaves time for both the lee check and the air check.
        var lane = Build<WindGustLane>("Gale", Vector3.zero, w => { w.calmTime = new Vector2(0.2f, 0.2f); w.warnTime = 0.2f; w.gustTime = 3f; });
        // The rock stands 2 m upwind of him, with the wind running +z.
        Build<WindShelter>("Rock", new Vector3(0, 0, -2), r => { var b = r.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(3, 4, 1); b.center = new Vector3(0, 2, 0); });
        var pc = Runner(new Vector3(0, 0.05f, 0));
        Assert.True(EngineLoop.RunUntil(() => lane.IsGusting, 1f));
        EngineLoop.Run(0.5f);
        Assert.Equal(11f * 0.1f, pc.CurrentVelocity.z, 1);                 // in the lee: a tenth of the gust
        pc.Motor.SetPosition(new Vector3(8, 6f, 0));                        // in the open, in the air
        float fastest = 0f;
        EngineLoop.Step();
        // Records his fastest +z speed until he lands.
        EngineLoop.RunUntil(() => { fastest = Mathf.Max(fastest, pc.CurrentVelocity.z); return pc.IsGrounded; }, 2f);
        Assert.InRange(fastest, 8.5f, 9.01f);                               // topped up to airMaxSpeed, not the 11 m/s gust
        pc.Motor.SetPosition(new Vector3(18, 0.05f, 0));                    // beside the lane
        EngineLoop.Run(0.5f);
        Assert.Equal(0f, pc.CurrentVelocity.z, 2);
    }

    [Fact]
    public void H14_SnapBloomTrap_EmptySnapIsQuietAndGraceHoldsOffTheNextSnap()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        // 0.3 s of warning, and 1 s of grace after it reopens.
        var trap = Build<SnapBloomTrap>("Bloom", Vector3.zero, t => { t.warningTime = 0.3f; t.graceTime = 1f; });
        var pc = Runner(new Vector3(0, 0.05f, 0));
        Assert.True(EngineLoop.RunUntil(() => Heard("trap_warn"), 1f));
        pc.Motor.SetPosition(new Vector3(5, 0.05f, 0));                     // jumps clear while it warns
        Assert.True(EngineLoop.RunUntil(() => Heard("trap_snap"), 1f));
        Assert.False(pc.IsScripted);
        pc.Motor.SetPosition(new Vector3(0, 0.05f, 0));                     // back on it while it reopens
        EngineLoop.Run(2.5f);                                              // shut 0.86 s, opening 0.55 s, grace
        Assert.False(pc.IsScripted);
        Assert.False(Heard("trap_pop"));                                   // nothing caught, nothing popped
        Assert.True(EngineLoop.RunUntil(() => pc.IsScripted, 2f));         // grace over: it goes again
    }

    [Fact]
    public void H21_TimedChallengePlatform_LeavingTheRingFailsAndWithoutResetTheIslandStaysGone()
    {
        // One coin at (5, 1, 5), about 7.07 m out, keeps the ring at 8 m.
        var rush = CoinIsland(10f, new Vector3(5, 1, 5));
        // With reset off, the test expects the island to go away and the state to stay Failed.
        rush.resetAfterFail = false;
        var pc = Runner(new Vector3(0, 0.05f, -9f));
        int coins = CoinTracker.Count;
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Active, 2f));
        InputDriver.Set("Move", 0, -1);                                    // turns back out of the ring
        Assert.True(EngineLoop.RunUntil(() => rush.State == TimedChallengePlatform.ChallengeState.Failed, 3f));
        InputDriver.Release("Move");
        Assert.Equal(TimedChallengePlatform.FailReason.LeftZone, rush.LastFailReason);
        Assert.InRange(-pc.transform.position.z, 9.7f, 9.8f);              // 8 m ring (held by the coin) + 1.2 m margin + 0.5 m
        EngineLoop.Step();
        Assert.True(Shows("ChallengeTitle", "OUT OF THE RING!"));
        Assert.Equal(coins, CoinTracker.Count);                            // nothing was taken, nothing taken back
        // The island goes within 4 s, and nothing brings it back in the second that follows.
        Assert.True(EngineLoop.RunUntil(() => !rush.islandRoot.gameObject.activeSelf, 4f));
        EngineLoop.Run(1f);
        Assert.Equal(TimedChallengePlatform.ChallengeState.Failed, rush.State);
    }

    [Fact]
    public void H18_SporeMushroomTarget_MushroomsOnTheArcDoNotChainTheThrow()
    {
        Ground(Vector3.zero, new Vector3(10, 1, 10));
        Ground(new Vector3(0, 2, 14), new Vector3(6, 1, 6), "NextPlatform");
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var (field, _) = Mushrooms(new Vector3(0, 0.5f, 3), m =>
        {
            var t = m.gameObject.AddComponent<SporeMushroomTarget>();
            t.landing = new GameObject("Landing").transform;
            t.landing.position = new Vector3(0, 2, 14);
            t.arcHeight = 2f;
            // A second toadstool named and parented like the first, made before the field is
            // added, and placed near the arc at y 4, 8.5 m along.
            var secondMushroom = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;   // a second toadstool under the arc
            secondMushroom.name = "Mushroom_LP_02"; secondMushroom.SetParent(m.parent, false);
            secondMushroom.position = new Vector3(0.8f, 4f, 8.5f); secondMushroom.localScale = new Vector3(2, 1, 2);
            Object.DestroyImmediate(secondMushroom.GetComponent<Collider>());
        });
        int bounces = 0;
        System.Action<SporeMushroomField, Transform, PlayerController> on = (f, m, p) => bounces++;
        SporeMushroomField.OnBounced += on;
        try
        {
            InputDriver.Set("Move", 0, 1);
            // Exactly one bounce starts the throw.
            Assert.True(EngineLoop.RunUntil(() => bounces == 1, 2f));
            InputDriver.Release("Move");
            Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y > 1.9f, 4f));
            // Passing the second toadstool in flight adds no further bounce.
            Assert.Equal(1, bounces);
        }
        finally { SporeMushroomField.OnBounced -= on; }
    }

    [Fact]
    public void H11_RiftPortal_ViewIsFreedWhileDisabledAndComesBackWhenEnabled()
    {
        MainCamera(new Vector3(0, 2, -30));
        var rift = Build<RiftPortal>("Rift", new Vector3(0, 5, 0), r => { r.portalMaterial = Mat(); r.height = 10; });
        var surface = rift.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Doorway").sharedMaterial;
        rift.SetDestination(new Vector3(100, 0, 0), Vector3.right);
        EngineLoop.Step();
        // The doorway's view texture, kept so the test can check that it is released.
        var rt = surface.GetTexture("_ViewTex") as RenderTexture;
        Assert.True(rt.IsCreated());
        rift.enabled = false;
        Assert.False(rt.IsCreated());                                      // the texture is let go
        Assert.Equal(0f, surface.GetFloat("_HasView"));
        rift.enabled = true;
        EngineLoop.Step();
        Assert.Equal(1f, surface.GetFloat("_HasView"));                    // and made again
        Assert.True((surface.GetTexture("_ViewTex") as RenderTexture).IsCreated());
        rift.transform.position = new Vector3(0, 5, -40);                  // behind the camera: nothing to render
        EngineLoop.Step();
        Assert.Equal(0f, surface.GetFloat("_HasView"));
    }
}
