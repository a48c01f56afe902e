/*
 * Builds level machinery in a scene through the LevelRig helpers, places a runner, and steps the
 * engine loop in simulated seconds. The machinery covered is a pulley crate, a rowing boat and
 * ferry, a debris roller, a drone and its rotors, a dust devil, a floating tile, a flower pod and
 * a helicopter. Each test drives input with InputDriver.Set and Release and advances time with
 * EngineLoop.Run, Step, or RunUntil with a timeout. It then asserts on positions, states, sounds
 * heard and UI text. The builders Pulley, Drone and Flower set up a shared rig and run an optional
 * callback last so a test can override tunings. Static events and delegates a test hooks are
 * unhooked in a finally block so later tests start clean.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LevelRig;

public class G_LevelTests2 : EngineTest
{
    /// <summary>
    /// xUnit creates a new instance for every test method, so Listen runs once ahead of each test
    /// and its Heard checks.
    /// </summary>
    public G_LevelTests2() => Listen();

    /// <summary>
    /// Creates a silent mono clip of 4410 samples at 44100 Hz, which is 0.1 s and not streamed.
    /// Only the name matters, because the tests find clips again by that name through Heard, as
    /// with crate_motor here and in G2.
    /// </summary>
    static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    // The beanstalk crate: bottom stop at the origin, a bend, the top stop 10 m up by a ledge with a call point.
    static BeanstalkPulleyLift Pulley(System.Action<BeanstalkPulleyLift> set = null) => Deck<BeanstalkPulleyLift>("Crate", Vector3.zero, new Vector3(3, 0.4f, 3), l =>
    {
        // The stops hang off a free Route object rather than the crate, so they stay where they
        // are while the crate travels.
        var route = new GameObject("Route").transform;
        l.bottomStop = Child(route, "Bottom", Vector3.zero); l.topStop = Child(route, "Top", new Vector3(0, 10, 6));
        // The bend 8 m straight above the bottom stop splits the path into two legs: 8 m up, then
        // sqrt(2² + 6²) ≈ 6.32 m to the top stop. That is about 14.32 m if the corner were
        // followed sharply, and G3 expects 13 to 14 m for the rounded path.
        l.viaPoints = new[] { Child(route, "Bend", new Vector3(0, 8, 0)) };
        // The call point sits 3 m past the top stop in z, over the ledge G2 builds at (0, 10, 9),
        // so a runner who steps off there is standing by it.
        l.topCallPoint = Child(route, "TopCall", new Vector3(0, 10, 9));
        // Visual and Ropes are children of the crate itself, and G2 reads visual.localRotation to
        // detect the sway.
        l.visual = Child(l, "Visual", Vector3.zero);
        l.ropes = Child(l, "Ropes", Vector3.zero).gameObject.AddComponent<PulleyRopes>();
        // boardDelay 0.3 keeps the crate still at the 0.2 s check after boarding, and idleCycle
        // off means an empty crate does not shuttle on its own (G3 turns it on). At 8 m/s the ~14
        // m path takes under 2 s, well inside the 4 s waits.
        l.travelSpeed = 8f; l.minTravelTime = 1f; l.boardDelay = 0.3f; l.idleCycle = false; l.returnDelay = 0.5f;
        l.allowCalling = true; l.callDelay = 0.3f;
        l.motorLoop = Clip("crate_motor"); l.startClank = Clip("crate_start"); l.stopClank = Clip("crate_stop");
        // Runs after the defaults above, so a test's overrides win.
        set?.Invoke(l);
    });

    /// <summary>
    /// Follows one rider through a full trip. He boards and waits out boardDelay, and the crate
    /// bounces and sways before the motor sound. It reaches the top with no automatic ride back
    /// while he is aboard, then goes home empty once he steps off and comes back because he stands
    /// at the call point.
    /// </summary>
    [Fact]
    public void G2_BeanstalkPulleyLift_CarriesRiderUpReturnsHomeAndAnswersCall()
    {
        Ground(new Vector3(0, 10, 9), new Vector3(4, 1, 4), "Ledge");
        var lift = Pulley();
        // Dropped 5 cm above the crate at the bottom stop, so he lands on its deck and counts as a
        // rider.
        var pc = Runner(new Vector3(0, 0.05f, 0));
        // 0.2 s is short of boardDelay 0.3, so HasRider must already be true while IsMoving is
        // still false.
        EngineLoop.Run(0.2f);
        Assert.True(lift.HasRider && !lift.IsMoving);                       // boarding delay
        Assert.True(EngineLoop.RunUntil(() => lift.IsMoving, 0.5f));
        float dip = 0;
        // Keeps the lowest crate height seen until the motor loop is heard, because the take-up
        // dip happens before the motor and would be missed by sampling only at the end.
        Assert.True(EngineLoop.RunUntil(() => { dip = Mathf.Min(dip, lift.transform.position.y); return Heard("crate_motor"); }, 1f)); // the motor after the rope take-up
        Assert.True(Heard("crate_start") && lift.IsPlayerAboard);
        Assert.True(dip < -0.008f);                                         // bounced as the rope took the load
        Assert.NotEqual(Quaternion.identity, lift.visual.localRotation);    // and swayed
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Top, 4f));
        Assert.True(EngineLoop.RunUntil(() => Heard("crate_stop"), 0.5f));
        // The top stop is at y 10, z 6; the z window of 4.4 to 7.6 allows for where on the 3 m
        // deck he stands.
        Assert.InRange(pc.transform.position.y, 9.8f, 10.3f);              // carried round the bend to the top
        Assert.InRange(pc.transform.position.z, 4.4f, 7.6f);
        // A full second exceeds returnDelay 0.5, so a crate that would leave with him aboard would
        // have done so by now.
        EngineLoop.Run(1f);
        Assert.False(lift.IsMoving);                                        // arrived aboard: no ride back
        // Forward input is +z, which walks him off the deck at about z 6 toward the ledge and the
        // call point at z 9.
        InputDriver.Set("Move", 0, 1);                                      // step off onto the ledge by the call point
        // The message argument reports his position if he never gets past z 8.5.
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.z > 8.5f, 2f), pc.transform.position.ToString());
        InputDriver.Release("Move");
        // Empty at the top, the crate is expected to go back to the bottom stop first and only
        // then answer the runner standing on the ledge.
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Bottom, 4f)); // home
        Assert.True(lift.transform.position.y < 0.2f);
        // He never moves from the call point, so the crate must come back up within 5 s without
        // any further input.
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Top, 5f)); // called up
        // Still between 9.9 and 10.2 m, so he stayed on the ledge while the crate came to him.
        Assert.InRange(pc.transform.position.y, 9.9f, 10.2f);
    }

    /// <summary>
    /// Checks the crate's path math and its static departure and arrival events on an unridden
    /// crate that idle-cycles.
    /// </summary>
    [Fact]
    public void G3_BeanstalkPulleyLift_RaisesDepartArriveAndAnswersPathQueries()
    {
        var events = new List<string>();
        // Each handler records CurrentStation when it fires, so the expected list shows that
        // departures report the station being left and arrivals the station reached.
        System.Action<BeanstalkPulleyLift> dep = l => events.Add("dep " + l.CurrentStation), arr = l => events.Add("arr " + l.CurrentStation);
        // These events are static and shared by every crate and every test, hence the unhook in
        // finally even when an assertion throws.
        BeanstalkPulleyLift.OnDeparted += dep; BeanstalkPulleyLift.OnArrived += arr;
        try
        {
            // idleCycle with a 0.5 s dwell makes the empty crate shuttle by itself, and
            // allowCalling off keeps calls out of the event list.
            var lift = Pulley(l => { l.idleCycle = true; l.idleDwell = 0.5f; l.allowCalling = false; });
            Assert.InRange(lift.PathLength, 13f, 14f);                      // 8 + ~6.3, the bend rounded off
            // EvalPath takes a distance along the path: 0 gives exactly the bottom stop and
            // PathLength exactly the top stop.
            Assert.Equal(Vector3.zero, lift.EvalPath(0));
            Assert.Equal(new Vector3(0, 10, 6), lift.EvalPath(lift.PathLength));
            // At 5 m the path is still on the vertical first leg, so z stays 0 to three places.
            Assert.Equal(0f, lift.EvalPath(5f).z, 3);                       // straight up the first leg
            // At 8 m, where a sharp path would sit on the bend at (0, 8, 0), the rounded path has
            // already turned toward +z and is still below 8 m.
            Assert.True(lift.EvalPath(8f).z > 0.2f && lift.EvalPath(8f).y < 8f); // cuts the corner
            // Two events are one departure and one arrival, and 4 s covers a ~14 m trip at 8 m/s.
            Assert.True(EngineLoop.RunUntil(() => events.Count == 2, 4f));   // empty: it cycles on its own
            Assert.Equal(new[] { "dep Bottom", "arr Top" }, events);
            Assert.False(lift.IsMoving || lift.HasRider || lift.IsPlayerAboard);
            // Events three and four are the trip back after idleDwell, ending at the bottom.
            Assert.True(EngineLoop.RunUntil(() => events.Count == 4, 4f));
            Assert.Equal("arr Bottom", events[3]);
        }
        finally { BeanstalkPulleyLift.OnDeparted -= dep; BeanstalkPulleyLift.OnArrived -= arr; }
    }

    /// <summary>
    /// Returns the UI Toolkit text as one string, which G5 searches for its boarding hint.
    /// </summary>
    static string UIElementsDump() => UnityEngine.UIElements.UIText.Dump();
    /// <summary>
    /// Finds a TextMeshProUGUI in the scene, inactive ones included, so a hidden toast still reads;
    /// the null-conditional gives null when there is none.
    /// </summary>
    static string ToastText() => Object.FindAnyObjectByType<TMPro.TextMeshProUGUI>(FindObjectsInactive.Include)?.text;

    /// <summary>
    /// Covers the key holder's boat ride. He walks into the hull trigger and is seated with his own
    /// control switched off. He rows and steers with Move, is refused Jump until a tree is near,
    /// and is put down at the dock.
    /// </summary>
    [Fact]
    public void G4_BoatRide_KeyHolderBoardsRowsSteersAndLeavesAtDock()
    {
        // The shore spans x 2 to 8 (centre 5, width 6), so the runner at x 2.8 starts on it, 0.6 m
        // from the hull trigger's edge at x 2.2.
        Ground(new Vector3(5, 0, 0), new Vector3(6, 1, 20), "Shore");
        // The tree strip covers x -8 to -4 and z 16 to 24, which takes in the dock at (-5, 20).
        Ground(new Vector3(-6, 0, 20), new Vector3(4, 1, 8), "Tree");
        new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        // The key is given before the boat is built, so the first contact seats him; the refusal
        // path is tested separately below.
        Build<PondQuest>("PondQuest", Vector3.zero).GiveBoatKey();
        var boat = Build<BoatRide>("Boat", Vector3.zero, b =>
        {
            // The trigger is 4.4 m wide and 13.4 m long, lifted 1 m, so its half-width of 2.2
            // reaches the shore edge the runner walks from.
            var t = b.gameObject.AddComponent<BoxCollider>(); t.isTrigger = true; t.size = new Vector3(4.4f, 2, 13.4f); t.center = Vector3.up;
            b.docks.Add(new GameObject("Dock").transform); b.docks[0].position = new Vector3(-5, 0.05f, 20);
        });
        var pc = Runner(new Vector3(2.8f, 0.05f, 0));
        // Walking -x leads off the shore and into the trigger.
        InputDriver.Set("Move", -1, 0);
        Assert.True(EngineLoop.RunUntil(() => boat.IsOccupied, 1f));
        InputDriver.Release("Move");
        // Once seated, his parent is the seat transform and both the runner component and its
        // Motor are off, so only the boat moves him.
        Assert.Equal(boat.seat, pc.transform.parent);                       // seated, its own driving off
        Assert.False(pc.enabled || pc.Motor.enabled);
        Assert.Equal("Push forward to row, sideways to steer. Jump at a tree to get off.", ToastText());
        InputDriver.Set("Move", 0, 1);                                      // row
        EngineLoop.Run(2f);
        Assert.True(boat.transform.position.z > 2f && boat.Speed > 1.5f, boat.transform.position.ToString());
        // Compared exactly, not approximately, because while seated he is expected to sit
        // precisely on the seat.
        Assert.Equal(boat.seat.position, pc.transform.position);
        // Pressed for a single Step and then released, so Jump is seen as one press.
        InputDriver.Set("Jump", 1); EngineLoop.Step(); InputDriver.Release("Jump");
        Assert.True(boat.IsOccupied);                                       // no tree near
        Assert.Equal("Bring the boat to a tree to get off.", ToastText());
        // Full left with a little forward, so the boat turns while still moving ahead.
        InputDriver.Set("Move", -1, 0.3f);                                  // steer left, toward the tree
        EngineLoop.Run(1f);
        // DeltaAngle maps yaw into -180 to 180, so a left turn reads negative; the check expects
        // -60 to -5 degrees after one second.
        Assert.InRange(Mathf.DeltaAngle(0, boat.transform.eulerAngles.y), -60f, -5f);
        InputDriver.Release("Move");
        // Move is released and the boat carries on forward. Past z 10 it is expected to be close
        // enough to the tree strip for Jump to be accepted.
        Assert.True(EngineLoop.RunUntil(() => boat.transform.position.z > 10f, 4f), boat.transform.position.ToString());
        InputDriver.Set("Jump", 1); EngineLoop.Step(); InputDriver.Release("Jump");
        Assert.False(boat.IsOccupied);
        // Getting off undoes each part of seating: the runner and Motor are enabled again and he
        // has no parent.
        Assert.True(pc.enabled && pc.Motor.enabled && pc.transform.parent == null);
        EngineLoop.Run(0.3f);
        Assert.True(pc.IsGrounded);
        // He ends within 0.3 m of the dock point, so he is set down at the dock and not beside the
        // boat.
        Assert.True(Vector3.Distance(new Vector3(-5, 0.05f, 20), pc.transform.position) < 0.3f, pc.transform.position.ToString());
    }

    /// <summary>
    /// Checks ferry mode. A hint appears once as the runner comes aboard, and the ferry casts off
    /// after departDelay with him on it and berths at the far stop. After he has been ashore for
    /// returnHomeAfter it sails home empty.
    /// </summary>
    [Fact]
    public void G5_BoatRide_FerryHintsSailsWithRiderAndReturnsHomeEmpty()
    {
        // The hint is looked for in the UI Toolkit dump, so the game manager and match UI are
        // built before the ferry.
        Build<GameManager>("GameManager", Vector3.zero);
        MatchScene.BuildMatchUI();
        Ground(new Vector3(10, 0.9f, 0), new Vector3(15, 1, 10), "Jetty");
        var ferry = Build<BoatRide>("Ferry", Vector3.zero, b =>
        {
            // A solid deck rather than a trigger this time, so the runner walks onto it instead of
            // being seated.
            var deck = b.gameObject.AddComponent<BoxCollider>(); deck.size = new Vector3(4.4f, 0.4f, 13.4f); deck.center = new Vector3(0, 0.7f, 0);
            b.drive = BoatRide.Drive.Ferry;
            b.route = new GameObject("Route").transform;
            // Route stops: home at the origin, a buoy 1 m off the line at z 8, and the far stop at
            // z 16, which is checked between 14 and 17.5.
            Child(b.route, "Stop Home", Vector3.zero); Child(b.route, "Buoy", new Vector3(1, 0, 8)); Child(b.route, "Stop Far", new Vector3(0, 0, 16));
            // At cruiseSpeed 8, 16 m takes about 2 s plus braking at 3 m/s², well inside the 8 s
            // wait.
            b.cruiseSpeed = 8f; b.brakeDecel = 3f; b.engineAccel = 8f; b.maxSpeed = 10f; b.maxTurnRate = 120f;
            b.departDelay = 0.3f; b.returnHomeAfter = 1f;
        });
        // Starts at the landward end of the jetty, x 14, and walks -x toward the ferry.
        var pc = Runner(new Vector3(14, 0.95f, 0));
        // A second with nobody aboard must not set it sailing.
        EngineLoop.Run(1f);
        Assert.False(ferry.IsSailing);
        InputDriver.Set("Move", -1, 0);                                     // walk down the jetty and step aboard
        Assert.True(EngineLoop.RunUntil(() => UIElementsDump().Contains("Hop in the boat!"), 2f));
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.x < 0.5f, 3f), pc.transform.position.ToString());
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => ferry.IsSailing, 1f));        // casts off with a rider aboard
        Assert.True(EngineLoop.RunUntil(() => !ferry.IsSailing, 8f));
        Assert.InRange(ferry.transform.position.z, 14f, 17.5f);             // berthed at the far stop
        Assert.True(pc.IsGrounded && pc.transform.position.z > 12f, pc.transform.position.ToString());
        // Placed back on the jetty at x 5 while the ferry is at the far stop, so it has no rider
        // and should sail after returnHomeAfter 1 s.
        pc.Motor.SetPosition(new Vector3(5, 0.95f, 0));                     // gone ashore: it sails home empty
        Assert.True(EngineLoop.RunUntil(() => ferry.IsSailing, 2f));
        Assert.True(EngineLoop.RunUntil(() => !ferry.IsSailing, 10f));
        Assert.InRange(ferry.transform.position.z, -1.5f, 2f);
        EngineLoop.Run(0.5f);
        // Checked after the ferry is home plus another half second, so any repeat of the hint
        // would have had time to show.
        Assert.DoesNotContain("Hop in the boat!", UIElementsDump());        // the hint shows once only
    }

    /// <summary>
    /// The debris roller sends a piece down the runner's lane, and the piece shatters on a
    /// WindShelter. Once the cover is gone, the next piece hits the runner and throws him back
    /// toward the bottom.
    /// </summary>
    [Fact]
    public void G12_DebrisRoller_AimsAtRunnersLaneShattersOnCoverThenThrowsHim()
    {
        Ground(new Vector3(0, 0, 10), new Vector3(40, 1, 30), "Road");
        GameObject rock;
        // The cube is parented into the Debris prefab while the using scope is open, so it becomes
        // part of what is spawned.
        using (EngineLoop.BuildPrefab(out rock, "Debris")) GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(rock.transform, false);
        var roller = Build<DebrisRoller>("Rumble", Vector3.zero, d =>
        {
            d.top = Child(d, "Top", new Vector3(0, 0, 22)); d.bottom = Child(d, "Bottom", Vector3.zero);
            // Lanes sit at x -10, 0 and 10, and the runner at x 0 picks the middle one. At
            // rollSpeed 25 a piece covers the 18 m from z 22 to him in about 0.7 s.
            d.lanes = new[] { -10f, 0f, 10f }; d.debrisPrefabs = new[] { rock }; d.rollSpeed = 25f; d.interval = new Vector2(0.5f, 0.5f);
        });
        // The shelter stands at z 10, between the top at z 22 and the runner at z 4, and at 3 m
        // wide it covers the middle lane.
        var cover = Build<WindShelter>("Cover", new Vector3(0, 0, 10), w => { var b = w.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(3, 2, 1); b.center = Vector3.up; });
        var pc = Runner(new Vector3(0, 0.05f, 4));
        // Top and Bottom are the roller's first two children, so a third child is the first
        // spawned piece.
        Assert.True(EngineLoop.RunUntil(() => roller.transform.childCount == 3, 2.5f)); // a piece at the top of the runner's lane
        var piece = roller.transform.GetChild(2);
        Assert.Equal(0f, piece.position.x, 3);
        // A spawned piece is expected to carry no colliders, even though a cube primitive comes
        // with a BoxCollider.
        Assert.Empty(piece.GetComponentsInChildren<Collider>());
        // A destroyed Unity object compares equal to null, which is how this waits for the piece
        // to shatter.
        Assert.True(EngineLoop.RunUntil(() => piece == null, 2f));         // smashed on the cover
        Assert.True(Heard("platform_crumble"));
        Assert.False(pc.IsKnockedBack || pc.CurrentVelocity.y > 1f);
        // With the cover removed, the next piece has a clear run at him.
        Object.Destroy(cover.gameObject);
        float vy = 0;
        // Keeps the highest upward speed seen, since the throw is a short spike.
        Assert.True(EngineLoop.RunUntil(() => (vy = Mathf.Max(vy, pc.CurrentVelocity.y)) > 3f, 3f)); // the next one hits him
        Assert.True(Heard("debris_impact"));
        EngineLoop.Run(0.2f);
        // He started at z 4, so ending below 3.5 means he was pushed toward the bottom end, the
        // way the piece rolled.
        Assert.True(pc.transform.position.z < 3.5f, pc.transform.position.ToString()); // thrown down the strip
    }

    // The delivery drone as the map holds it: mover root, deck and tilt children, rotor joints under the tilt.
    static DroneRider Drone(Vector3 at, System.Action<DroneRider> set = null) => Build<DroneRider>("Drone", at, d =>
    {
        // A 3 by 3 m deck collider 0.2 m below the root is what the runner stands on.
        var deck = Child(d, "DroneDeck", new Vector3(0, -0.2f, 0)).gameObject.AddComponent<BoxCollider>(); deck.size = new Vector3(3, 0.4f, 3);
        var tilt = Child(d, "DroneTilt", Vector3.zero);
        // Four rotor joints at the corners: props 1 and 2 at x -1, 3 and 4 at x +1, odd ones at z
        // +1 and even ones at z -1. Each has an _end child 1 m above it, the tip bone G14 checks.
        for (int i = 1; i <= 4; i++) Child(Child(tilt, $"prop_{i}_jnt", new Vector3(i < 3 ? -1 : 1, 0.5f, i % 2 == 0 ? -1 : 1)), $"prop_{i}_jnt_end", Vector3.up);
        // Half a second before take-off, two seconds out, half a second at the drop-off and two
        // seconds back; G13 and G14 time their checks on these.
        d.activationDelay = 0.5f; d.travelDuration = 2f; d.returnDelay = 0.5f; d.returnDuration = 2f;
        set?.Invoke(d);
    }, typeof(DronePropSpin));

    /// <summary>
    /// Drone flight: it waits activationDelay with a rider aboard, flies a curve bent by a waypoint
    /// while tilting toward travel, and delivers him to the drop-off. After he leaves, it flies
    /// home empty and level.
    /// </summary>
    [Fact]
    public void G13_DroneRider_FliesRiderAlongCurveLeaningThenReturnsEmpty()
    {
        Ground(new Vector3(16, 8, 0), new Vector3(4, 1, 4), "Roof");
        var drone = Drone(new Vector3(0, 3, 0), d =>
        {
            // The drop-off is at (12, 8, 0) by the roof, and the single waypoint at z 3 pulls the
            // route off the straight x line.
            d.destination = new GameObject("DropOff").transform; d.destination.position = new Vector3(12, 8, 0);
            d.pathRoot = new GameObject("Path").transform; Child(d.pathRoot, "Wp", new Vector3(6, 7, 3));
        });
        var pc = Runner(new Vector3(0, 3.05f, 0));
        // 0.4 s is under activationDelay 0.5, so he is aboard but the drone has not moved.
        EngineLoop.Run(0.4f);
        Assert.True(drone.IsPlayerAboard);
        Assert.Equal(new Vector3(0, 3, 0), drone.transform.position);        // waits out the delay
        // That makes 1.5 s in all: past the delay and about halfway through the 2 s flight.
        EngineLoop.Run(1.1f);                                               // mid-flight
        // A straight flight to the drop-off would keep z at 0, so z above 1 shows the waypoint
        // bending the path.
        Assert.True(drone.transform.position.z > 1f, drone.transform.position.ToString()); // through the waypoint's bend
        // Travel is toward +x, so leaning into it tips the tilt node's up vector toward positive
        // x.
        Assert.True(drone.tiltNode.up.x > 0.05f, drone.tiltNode.up.ToString()); // leans the way it flies
        Assert.True(EngineLoop.RunUntil(() => Vector3.Distance(drone.transform.position, new Vector3(12, 8, 0)) < 0.01f, 2f));
        // Within 1.6 m of the drop-off point, which keeps him on the 3 m deck.
        Assert.True(Vector3.Distance(pc.transform.position, new Vector3(12, 8, 0)) < 1.6f, pc.transform.position.ToString());
        Assert.True(pc.IsGrounded && pc.IsRidingMover);
        // The roof spans x 14 to 18, so x 16 is on it and clear of the drone.
        pc.Motor.SetPosition(new Vector3(16, 8.05f, 0));                   // hops off onto the roof
        EngineLoop.Run(0.4f);
        // 0.4 s is under returnDelay 0.5, so the empty drone is still at the drop-off.
        Assert.Equal(new Vector3(12, 8, 0), drone.transform.position);
        Assert.True(EngineLoop.RunUntil(() => !drone.IsEngaged, 3f));       // flown back home
        // Compared exactly: the return is expected to end precisely at the start, with the tilt
        // reset to identity.
        Assert.True(drone.transform.position == new Vector3(0, 3, 0));
        Assert.Equal(Quaternion.identity, drone.tiltNode.localRotation);
    }

    /// <summary>
    /// DronePropSpin builds rotor speed while a rider is aboard and lets it fall after he leaves.
    /// At full speed the joints spin, with props 1 and 2 turning opposite ways and the tip bones
    /// left alone.
    /// </summary>
    [Fact]
    public void G14_DronePropSpin_SpinsRotorsUpWhileEngagedAndDown()
    {
        // activationDelay 10 keeps the drone parked for the whole test, so any spin-up comes from
        // having a rider, not from flying.
        var drone = Drone(new Vector3(0, 3, 0), d => d.activationDelay = 10f);
        var spin = drone.GetComponent<DronePropSpin>();
        // Props 1 and 2 share x -1 but sit at opposite z.
        var p1 = drone.tiltNode.Find("prop_1_jnt"); var p2 = drone.tiltNode.Find("prop_2_jnt");
        EngineLoop.Run(0.5f);
        Assert.Equal(0f, spin.Speed01);
        Assert.Equal(Quaternion.identity, p1.localRotation);
        var pc = Runner(new Vector3(0, 3.05f, 0));
        EngineLoop.Run(0.6f);
        // Winding up over 1.2 s gives 0.5 after 0.6 s.
        Assert.Equal(0.5f, spin.Speed01, 1);                                // winding up over 1.2 s
        Assert.True(EngineLoop.RunUntil(() => spin.Speed01 >= 1f, 1f));
        // The 11 to 13 degree window fits steps of about 1/60 s: 720 × 1/60 = 12 degrees per step.
        float a1 = p1.localEulerAngles.y; EngineLoop.Step();
        Assert.InRange(Mathf.DeltaAngle(a1, p1.localEulerAngles.y), 11f, 13f);  // 720 deg/s
        // Equal and opposite angles from zero show prop 2 turning the other way from prop 1.
        Assert.Equal(Mathf.DeltaAngle(0, p1.localEulerAngles.y), -Mathf.DeltaAngle(0, p2.localEulerAngles.y), 1); // pairs counter-rotate
        Assert.Equal(Vector3.up, p1.GetChild(0).localPosition);             // the tip bone rides, unturned
        // Moved 20 m away, so the drone has no rider.
        pc.Motor.SetPosition(new Vector3(20, 0, 0));
        EngineLoop.Run(0.9f);
        // Winding down over 1.8 s leaves half speed after 0.9 s.
        Assert.Equal(0.5f, spin.Speed01, 1);                                // winding down over 1.8 s
        // Compared with ==, so the wind-down has to reach exactly zero within 1.2 s.
        Assert.True(EngineLoop.RunUntil(() => spin.Speed01 == 0f, 1.2f));
    }

    /// <summary>
    /// The dust devil's particle columns play from the start. It settles to the ground and moves
    /// along its waypoints to the runner, tosses him back, and a cooldown stops an immediate second
    /// toss.
    /// </summary>
    [Fact]
    public void G15_DustDevil_WandersUpToRunnerAndTossesHimBack()
    {
        Ground(Vector3.zero, new Vector3(40, 1, 40));
        // It starts at (8, 3, 0) over the second waypoint; both waypoints lie on the ground along
        // x, with the runner at the first.
        var devil = Build<DustDevil>("DustDevil", new Vector3(8, 3, 0), d => { d.waypoints.Add(new Vector3(0, 0, 0)); d.waypoints.Add(new Vector3(8, 0, 0)); d.speed = 6f; });
        var pc = Runner(new Vector3(0, 0.05f, 0));
        var columns = devil.GetComponentsInChildren<ParticleSystem>();
        Assert.Equal(3, columns.Length);
        Assert.All(columns, c => Assert.True(c.isPlaying));
        EngineLoop.Run(0.2f);
        // It spawned 3 m up but is expected at y 0 within 0.2 s.
        Assert.Equal(0f, devil.transform.position.y, 3);                    // hugs the ground
        Vector3 v = Vector3.zero;
        // Keeps the velocity from the frame of the toss, an upward speed over 3, so the horizontal
        // checks below use that frame.
        Assert.True(EngineLoop.RunUntil(() => (v = pc.CurrentVelocity).y > 3f, 2f));
        Assert.True(devil.transform.position.x < 3f);
        Assert.True(v.z < -5f && new Vector2(v.x, v.z).magnitude > 10f, v.ToString()); // thrown back down the path
        Assert.True(Heard("hazard_toss"));
        // Waits for him to land so a second toss would show as a fresh upward spike; the timeout
        // just bounds the wait.
        EngineLoop.RunUntil(() => pc.IsGrounded && pc.CurrentVelocity.y <= 0f, 3f);
        // Put straight into the devil's position; one Step without an upward speed of 3 shows the
        // cooldown holding.
        pc.Motor.SetPosition(devil.transform.position);                    // straight back in: the cooldown spares him
        EngineLoop.Step();
        Assert.True(pc.CurrentVelocity.y < 3f);
    }

    /// <summary>
    /// The collapsing tile drifts when empty and leans toward a rider. It then rattles, greys,
    /// collapses and drops him, hides, and reappears at home.
    /// </summary>
    [Fact]
    public void G19_FloatingTile_LeansUnderRiderThenCollapsingTileWarnsFallsAndRespawns()
    {
        // The lakebed 6 m below gives him somewhere to land, which the y < -5 check expects.
        Ground(new Vector3(0, -6, 0), new Vector3(20, 1, 20), "Lakebed");
        var tile = Deck<FloatingTile>("Tile", Vector3.zero, new Vector3(4, 0.5f, 4), t =>
        {
            // A renderer for the colour and visibility checks.
            t.gameObject.AddComponent<MeshRenderer>();
            // Collapsing with settle 0.4, warning 0.6, drop 0.5 and respawn 0.5 s; the waits below
            // follow that order.
            t.behaviour = FloatingTile.Behaviour.Collapsing; t.settleSeconds = 0.4f; t.warningSeconds = 0.6f; t.dropSeconds = 0.5f; t.respawnSeconds = 0.5f;
        });
        EngineLoop.Run(0.5f);
        Assert.NotEqual(Vector3.zero, tile.transform.position);             // drifting, no rider
        // Drift without a rider stays within 0.13 m vertically.
        Assert.InRange(tile.transform.position.y, -0.13f, 0.13f);
        // At x 1.3, right of centre on the 4 m tile.
        var pc = Runner(new Vector3(1.3f, 0.05f, 0));
        EngineLoop.Run(0.3f);
        Assert.True(tile.PlayerOn && pc.IsRidingMover);
        // Compares points 1.5 m either side of centre along local x: his side, +x, is more than
        // 0.15 m lower.
        Assert.True(tile.transform.TransformPoint(1.5f, 0, 0).y < tile.transform.TransformPoint(-1.5f, 0, 0).y - 0.15f); // leans to his side
        Assert.True(EngineLoop.RunUntil(() => Heard("platform_rattle"), 0.5f));
        // The warning tint is read from the renderer's property block.
        var block = new MaterialPropertyBlock();
        EngineLoop.Run(0.3f);
        tile.GetComponent<Renderer>().GetPropertyBlock(block);
        // A blue channel below 0.95 on _BaseColor is the greying sign.
        Assert.True(block.GetColor("_BaseColor").b < 0.95f);                // greying as a warning
        Assert.True(EngineLoop.RunUntil(() => tile.Collapsed, 0.6f));
        Assert.False(tile.GetComponent<Collider>().enabled);
        Assert.True(Heard("platform_crumble"));
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y < -5f, 2f)); // dropped into the lake
        // The renderer switching off after the drop is the hidden phase before respawn.
        Assert.True(EngineLoop.RunUntil(() => !tile.GetComponent<Renderer>().enabled, 1f));
        Assert.True(EngineLoop.RunUntil(() => Heard("platform_appear"), 1f));
        Assert.False(tile.Collapsed);
        Assert.True(tile.GetComponent<Collider>().enabled && tile.GetComponent<Renderer>().enabled);
        Assert.True(Vector3.Distance(tile.transform.position, Vector3.zero) < 0.3f, tile.transform.position.ToString()); // back at home
    }

    // The pod as imported (z up): three hinged petals round a mouth trigger.
    static FlowerTrap Flower(System.Action<FlowerTrap> set) => Build<FlowerTrap>("FlowerPod", Vector3.zero, f =>
    {
        // Euler(-90, 0, 0) turns local +z to world up, so the pod's z-up layout stands upright.
        f.transform.rotation = Quaternion.Euler(-90, 0, 0);
        // Petal pivots sit 1.5 m from the axis at 0, 120 and 240 degrees in the local xy plane.
        f.petalPivots = Enumerable.Range(0, 3).Select(i => Child(f, $"Petal{i}", Quaternion.Euler(0, 0, i * 120) * new Vector3(1.5f, 0, 0))).ToArray();
        // Each hinge axis is local up turned by the same angle, so it lies at right angles to its
        // petal's radius, along the ring.
        f.hingeAxes = Enumerable.Range(0, 3).Select(i => Quaternion.Euler(0, 0, i * 120) * Vector3.up).ToArray();
        // The mouth is a sphere of radius 1.5 centred 1 m along the pod's local z, which is 1 m
        // above its base in the world.
        f.mouth = f.gameObject.AddComponent<SphereCollider>(); f.mouth.radius = 1.5f; f.mouth.center = new Vector3(0, 0, 1);
        // Open 1 s, close over 0.3 s, stay shut 1 s, open over 0.3 s, with a 0.5 s warning.
        f.openDuration = 1f; f.closeTime = 0.3f; f.closedDuration = 1f; f.openTime = 0.3f; f.warningTime = 0.5f;
        set(f);
    });

    /// <summary>
    /// A timed pod in a hosted match shuts on its cycle with the runner inside. It hides and
    /// freezes him, then spits him out on top with his control and input restored.
    /// </summary>
    [Fact]
    public void G21_FlowerTrap_TimedPodSwallowsHoldsAndReleasesRunner()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        var flower = Flower(f => f.activation = FlowerTrap.Activation.Timed);
        var heard = new List<string>();
        // Plain assignments to static delegates, replaced outright and set back to null in finally
        // so no other test sees them.
        FlowerTrap.OnTrapped = (f, p) => heard.Add("trapped"); FlowerTrap.OnReleased = (f, p) => heard.Add("released");
        try
        {
            var pc = HostRunner(new Vector3(0, 0.05f, 0.3f));                // a match: the cycle runs on NetworkTime
            // The body renderers enabled now are collected, so hiding and restoring are checked on
            // exactly those.
            var body = pc.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            Assert.NotEmpty(body);
            Assert.True(EngineLoop.RunUntil(() => flower.IsTrapping, 3f));
            Assert.Equal(FlowerTrap.Phase.Closed, flower.CurrentPhase);
            // When shut, a petal's forward is nearly perpendicular to the pod's forward.
            Assert.InRange(Vector3.Angle(flower.petalPivots[1].forward, flower.transform.forward), 87f, 89f); // petals shut
            Assert.All(body, r => Assert.False(r.enabled));                 // swallowed out of sight
            Assert.False(pc.Motor.enabled);
            // Held fixed at (0, 0.6, 0) while swallowed, though he stood at z 0.3.
            Assert.True(Vector3.Distance(pc.transform.position, new Vector3(0, 0.6f, 0)) < 0.01f, pc.transform.position.ToString());
            InputDriver.Set("Move", 0, 1);                                  // struggling does nothing
            EngineLoop.Run(0.3f);
            Assert.True(Vector3.Distance(pc.transform.position, new Vector3(0, 0.6f, 0)) < 0.01f);
            InputDriver.Release("Move");
            // closedDuration 1 s bounds how long he is held, and 1.2 s allows for that.
            Assert.True(EngineLoop.RunUntil(() => !flower.IsTrapping, 1.2f));
            Assert.Equal(FlowerTrap.Phase.Opening, flower.CurrentPhase);
            Assert.All(body, r => Assert.True(r.enabled));
            Assert.True(pc.Motor.enabled && pc.transform.position.y > 2.5f); // spat out on top of the pod
            // The Move action is enabled again after release, not just the motor.
            Assert.True(PlayerPrefab.Actions.FindActionMap("Player", true).FindAction("Move", true).enabled);
            // Exactly one trapped and one released callback, in that order.
            Assert.Equal(new[] { "trapped", "released" }, heard);
        }
        finally { FlowerTrap.OnTrapped = null; FlowerTrap.OnReleased = null; }
    }

    /// <summary>
    /// After activationDelay the helicopter's rotor spins up and it lifts straight up. It flies the
    /// two waypoints nose down and banking, then returns home and winds down once he steps off.
    /// </summary>
    [Fact]
    public void G24_HelicopterRider_SpinsUpLiftsFliesPathBankingThenReturnsAndWindsDown()
    {
        Ground(new Vector3(14, 6, 10), new Vector3(4, 1, 4), "Helipad");
        var heli = Build<HelicopterRider>("Helicopter", new Vector3(0, 3, 0), h =>
        {
            var deck = Child(h, "HeliDeck", new Vector3(0, -0.2f, 0)).gameObject.AddComponent<BoxCollider>(); deck.size = new Vector3(3, 0.4f, 4);
            // The Animator on the rotor is how rotor spin is read, through its speed.
            Child(Child(h, "HeliTilt", Vector3.zero), "Rotor", Vector3.up * 2).gameObject.AddComponent<Animator>();
            h.pathRoot = new GameObject("HeliPath").transform;
            // Wp1 is east of the start and Wp2 north of Wp1, so the heading turns from +x to +z.
            Child(h.pathRoot, "Wp1", new Vector3(10, 4.5f, 0)); Child(h.pathRoot, "Wp2", new Vector3(10, 4.5f, 10));
            // Outbound timing is a 0.5 s delay, 0.5 s spin-up, 0.5 s take-off and 2.5 s travel.
            h.activationDelay = 0.5f; h.spinUpTime = 0.5f; h.takeoffTime = 0.5f; h.travelDuration = 2.5f;
            h.returnDelay = 0.5f; h.returnDuration = 2f; h.spinDownTime = 0.5f;
        });
        var rotor = heli.GetComponentInChildren<Animator>();
        var pc = Runner(new Vector3(0, 3.05f, 0));
        // 0.4 s is inside the delay, so the rotor has not started.
        EngineLoop.Run(0.4f);
        Assert.True(heli.IsPlayerAboard);
        Assert.Equal(0f, rotor.speed);                                      // waits out the delay
        Assert.True(EngineLoop.RunUntil(() => heli.transform.position.y > 4f, 1.5f)); // spun up, lifting
        Assert.True(rotor.speed > 0.6f);
        // Still at x 0 while climbing past y 4.
        Assert.Equal(0f, heli.transform.position.x, 2);                     // straight up before it sets off
        // These flags latch once set, since tipping, banking and heading east each happen at
        // different moments of the flight.
        bool tipped = false, banked = false, east = false;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            var e = heli.tiltNode.localEulerAngles;
            tipped |= Mathf.DeltaAngle(0, e.x) > 3f; banked |= Mathf.Abs(Mathf.DeltaAngle(0, e.z)) > 3f;
            // Yaw above 60 degrees means the nose points toward +x on the first leg.
            east |= Mathf.DeltaAngle(0, heli.transform.eulerAngles.y) > 60f;
            return Vector3.Distance(heli.transform.position, new Vector3(10, 6, 10)) < 0.25f;
        }, 3.5f), heli.transform.position.ToString());
        Assert.True(tipped && banked);                                      // nose down cruising, banked through the turn
        Assert.True(east);                                                  // nose along the first leg (+x), then
        Assert.InRange(Mathf.DeltaAngle(0, heli.transform.eulerAngles.y), -40f, 40f); // round toward the last (+z)
        Assert.True(pc.IsRidingMover && Vector3.Distance(pc.transform.position, heli.transform.position) < 2.5f, pc.transform.position.ToString());
        // The helipad centre is 4 m from the arrival point, off the helicopter's deck.
        pc.Motor.SetPosition(new Vector3(14, 6.05f, 10));                   // hops off onto the pad
        Assert.True(EngineLoop.RunUntil(() => !heli.IsEngaged, 4f));        // flown home, landed
        Assert.True(Vector3.Distance(heli.transform.position, new Vector3(0, 3, 0)) < 0.01f);
        // Rotor01 and the Animator speed must both reach exactly zero after spinDownTime.
        Assert.True(EngineLoop.RunUntil(() => heli.Rotor01 == 0f && rotor.speed == 0f, 1f)); // wound down
    }

    // ---- rules the jobs rest on ----

    [Fact]
    public void G4_BoatRide_RefusesWithoutKeyThenHullStopsAtBankWithoutEmbedding()
    {
        // Without the key the boat refuses him, and a cooldown follows the refusal. Once seated,
        // he rows into a bank and the hull stops short of it.
        Ground(new Vector3(5, 0, 0), new Vector3(6, 1, 20), "Shore");
        // A bank 20 m wide and 6 m tall straight across the boat's bow, with nothing else ahead in
        // +z.
        Ground(new Vector3(0, 4, 14), new Vector3(20, 6, 1), "Bank");      // face at z = 13.5
        new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        var quest = Build<PondQuest>("PondQuest", Vector3.zero);
        var boat = Build<BoatRide>("Boat", Vector3.zero, b =>
        {
            var t = b.gameObject.AddComponent<BoxCollider>(); t.isTrigger = true; t.size = new Vector3(4.4f, 2, 13.4f); t.center = Vector3.up;
        });
        // Starts at z -3 on the shore so he walks into the side of the trigger.
        var pc = Runner(new Vector3(2.8f, 0.05f, -3));
        InputDriver.Set("Move", -1, 0);
        // Without the key, touching the trigger shows this toast instead of seating him.
        Assert.True(EngineLoop.RunUntil(() => ToastText() == "The boat needs its key. Find the oar.", 1f));
        InputDriver.Set("Move", 1, 0); EngineLoop.Run(0.4f);                // back out onto the shore
        quest.GiveBoatKey();
        // Back in after only 0.4 s away; he now holds the key, yet he is still not seated.
        InputDriver.Set("Move", -1, 0); EngineLoop.Run(0.5f);
        Assert.False(boat.IsOccupied);                                      // the refusal's cooldown
        // A full second away clears the cooldown, so the next contact seats him.
        InputDriver.Set("Move", 1, 0); EngineLoop.Run(1f);
        InputDriver.Set("Move", -1, 0);
        Assert.True(EngineLoop.RunUntil(() => boat.IsOccupied, 1f));
        InputDriver.Set("Move", 0, 1);                                      // row hard at the bank
        float vz = 0;
        // Records the peak forward speed and stops once forward speed falls to zero or below at
        // the bank; the timeout bounds the wait.
        EngineLoop.RunUntil(() => (vz = Mathf.Max(vz, boat.Velocity.z)) > 0 && boat.Velocity.z <= 0f, 6f);
        Assert.True(vz > 2f, vz.ToString());
        EngineLoop.Run(1f);                                                 // and keeps pushing
        // The bow is 6.7 m ahead of centre, half of 13.4, so touching the face at 13.5 puts the
        // centre at 6.8. The 6.6 to 6.95 window shows the hull neither passed into the bank nor
        // bounced far back.
        Assert.InRange(boat.transform.position.z, 6.6f, 6.95f);             // held off the bank by its keel capsule (bow 6.7 m ahead)
    }

    /// <summary>
    /// A step-on pod stays open until stepped in and shivers during stepCloseDelay before it traps.
    /// It does not close again on the runner it released until he has left the mouth and come back.
    /// </summary>
    [Fact]
    public void G21_FlowerTrap_StepOnShutsAfterWarningAndWaitsForReleasedRunnerToLeave()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        // stepCloseDelay 0.8 is the shiver window; rearmDelay is 0.3 and the hold time 0.5 s.
        var flower = Flower(f => { f.activation = FlowerTrap.Activation.StepOn; f.stepCloseDelay = 0.8f; f.rearmDelay = 0.3f; f.closedDuration = 0.5f; });
        var pc = Runner(new Vector3(4, 0.05f, 0));
        // 2 s is longer than a timed cycle's 1 s open phase, yet the pod stays open.
        EngineLoop.Run(2f);
        Assert.Equal(FlowerTrap.Phase.Open, flower.CurrentPhase);           // no timer: waits for a step
        InputDriver.Set("Move", -1, 0);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.x < 0.3f, 2f));
        InputDriver.Release("Move");
        bool shivered = false;
        // shivered latches on the first frame the pod is still Open but petal 0 is off its rest
        // rotation.
        Assert.True(EngineLoop.RunUntil(() => (shivered |= flower.CurrentPhase == FlowerTrap.Phase.Open && flower.petalPivots[0].localRotation != Quaternion.identity) && flower.IsTrapping, 1.5f));
        Assert.True(shivered);
        Assert.True(EngineLoop.RunUntil(() => !flower.IsTrapping, 1f));
        // Once released, he falls back into the open pod and lands.
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 1.5f));        // fell back into the open pod
        EngineLoop.Run(1.5f);
        // 1.5 s is far past rearmDelay 0.3, yet Closure stays at 0 because he never left the
        // mouth.
        Assert.False(flower.IsTrapping || flower.Closure > 0f);            // not re-armed on the same runner
        InputDriver.Set("Move", 1, 0);                                      // out, then in again
        // x 2.5 is outside the mouth's 1.5 m radius.
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.x > 2.5f, 2f));
        InputDriver.Set("Move", -1, 0);
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.x < 0.5f, 2f));
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => flower.IsTrapping, 1.5f));
    }

    /// <summary>
    /// The debris roller holds its pieces while the runner is off the strip and launches the
    /// overdue piece the frame he steps on. Pieces that pass the bottom fall off the road.
    /// </summary>
    [Fact]
    public void G12_DebrisRoller_WaitsForRunnerOnStripAndDropsPiecesOffTheEnd()
    {
        // The road runs from z -1 to 21 and x -40 to 40.
        Ground(new Vector3(0, 0, 10), new Vector3(80, 1, 22), "Road");      // ends at z = -1
        GameObject rock;
        using (EngineLoop.BuildPrefab(out rock, "Debris")) GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(rock.transform, false);
        var roller = Build<DebrisRoller>("Rumble", Vector3.zero, d =>
        {
            d.top = Child(d, "Top", new Vector3(0, 0, 20)); d.bottom = Child(d, "Bottom", Vector3.zero);
            // A 20 s interval means no piece in the 3 s wait unless one is overdue, and the only
            // lane, at x 8, is away from the runner's x 0.
            d.lanes = new[] { 8f }; d.debrisPrefabs = new[] { rock }; d.rollSpeed = 25f; d.interval = new Vector2(20f, 20f);
        });
        // At x 30 he is on the road but not on the strip.
        var pc = Runner(new Vector3(30, 0.05f, 10));                        // beside the strip
        EngineLoop.Run(3f);
        // Only Top and Bottom so far.
        Assert.Equal(2, roller.transform.childCount);
        pc.Motor.SetPosition(new Vector3(0, 0.05f, 10));
        EngineLoop.Step();
        // One Step after he stepped on, a piece has already been launched.
        Assert.Equal(3, roller.transform.childCount);                       // overdue: launched on stepping on
        var piece = roller.transform.GetChild(2);
        // Rolling toward Bottom at z 0, it passes the road's end at z -1 and drops below -5.
        Assert.True(EngineLoop.RunUntil(() => piece.position.y < -5f, 3f)); // rolled past the end and fell
        Assert.False(pc.IsKnockedBack || pc.CurrentVelocity.y > 1f);        // not his lane
        // Once it has fallen, the piece is expected to be destroyed.
        Assert.True(EngineLoop.RunUntil(() => piece == null, 4f));
    }
}
