using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LevelRig;

public class G_LevelTests2 : EngineTest
{
    public G_LevelTests2() => Listen();

    // A moving deck: mover + kinematic body + box collider whose top sits at the object's origin.
    static T Deck<T>(string name, Vector3 pos, Vector3 size, System.Action<T> set = null) where T : Component
        => Build<T>(name, pos, c => { var b = c.GetComponent<BoxCollider>(); b.size = size; b.center = new Vector3(0, -size.y / 2, 0); set?.Invoke(c); }, typeof(BoxCollider));

    static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    // The beanstalk crate: bottom stop at the origin, a bend, the top stop 10 m up by a ledge with a call point.
    static BeanstalkPulleyLift Pulley(System.Action<BeanstalkPulleyLift> set = null) => Deck<BeanstalkPulleyLift>("Crate", Vector3.zero, new Vector3(3, 0.4f, 3), l =>
    {
        var route = new GameObject("Route").transform;
        l.bottomStop = Child(route, "Bottom", Vector3.zero); l.topStop = Child(route, "Top", new Vector3(0, 10, 6));
        l.viaPoints = new[] { Child(route, "Bend", new Vector3(0, 8, 0)) };
        l.topCallPoint = Child(route, "TopCall", new Vector3(0, 10, 9));
        l.visual = Child(l, "Visual", Vector3.zero);
        l.ropes = Child(l, "Ropes", Vector3.zero).gameObject.AddComponent<PulleyRopes>();
        l.travelSpeed = 8f; l.minTravelTime = 1f; l.boardDelay = 0.3f; l.idleCycle = false; l.returnDelay = 0.5f;
        l.allowCalling = true; l.callDelay = 0.3f;
        l.motorLoop = Clip("crate_motor"); l.startClank = Clip("crate_start"); l.stopClank = Clip("crate_stop");
        set?.Invoke(l);
    });

    [Fact]
    public void G2_BeanstalkPulleyLift_CarriesRiderUpReturnsHomeAndAnswersCall()
    {
        Ground(new Vector3(0, 10, 9), new Vector3(4, 1, 4), "Ledge");
        var lift = Pulley();
        var pc = Runner(new Vector3(0, 0.05f, 0));
        EngineLoop.Run(0.2f);
        Assert.True(lift.HasRider && !lift.IsMoving);                       // boarding delay
        Assert.True(EngineLoop.RunUntil(() => lift.IsMoving, 0.5f));
        Assert.True(EngineLoop.RunUntil(() => Heard("crate_motor"), 1f));   // the motor after the rope take-up
        Assert.True(Heard("crate_start") && lift.IsPlayerAboard);
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Top, 4f));
        Assert.True(EngineLoop.RunUntil(() => Heard("crate_stop"), 0.5f));
        Assert.InRange(pc.transform.position.y, 9.8f, 10.3f);              // carried round the bend to the top
        Assert.InRange(pc.transform.position.z, 4.4f, 7.6f);
        EngineLoop.Run(1f);
        Assert.False(lift.IsMoving);                                        // arrived aboard: no ride back
        InputDriver.Set("Move", 0, 1);                                      // step off onto the ledge by the call point
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.z > 8.5f, 2f), pc.transform.position.ToString());
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Bottom, 4f)); // home
        Assert.True(lift.transform.position.y < 0.2f);
        Assert.True(EngineLoop.RunUntil(() => lift.CurrentStation == BeanstalkPulleyLift.Station.Top, 5f)); // called up
        Assert.InRange(pc.transform.position.y, 9.9f, 10.2f);
    }

    [Fact]
    public void G3_BeanstalkPulleyLift_RaisesDepartArriveAndAnswersPathQueries()
    {
        var events = new List<string>();
        System.Action<BeanstalkPulleyLift> dep = l => events.Add("dep " + l.CurrentStation), arr = l => events.Add("arr " + l.CurrentStation);
        BeanstalkPulleyLift.OnDeparted += dep; BeanstalkPulleyLift.OnArrived += arr;
        try
        {
            var lift = Pulley(l => { l.idleCycle = true; l.idleDwell = 0.5f; l.allowCalling = false; });
            Assert.InRange(lift.PathLength, 13f, 14f);                      // 8 + ~6.3, the bend rounded off
            Assert.Equal(Vector3.zero, lift.EvalPath(0));
            Assert.Equal(new Vector3(0, 10, 6), lift.EvalPath(lift.PathLength));
            Assert.Equal(0f, lift.EvalPath(5f).z, 3);                       // straight up the first leg
            Assert.True(lift.EvalPath(8f).z > 0.2f && lift.EvalPath(8f).y < 8f); // cuts the corner
            Assert.True(EngineLoop.RunUntil(() => events.Count == 2, 4f));   // empty: it cycles on its own
            Assert.Equal(new[] { "dep Bottom", "arr Top" }, events);
            Assert.False(lift.IsMoving || lift.HasRider || lift.IsPlayerAboard);
            Assert.True(EngineLoop.RunUntil(() => events.Count == 4, 4f));
            Assert.Equal("arr Bottom", events[3]);
        }
        finally { BeanstalkPulleyLift.OnDeparted -= dep; BeanstalkPulleyLift.OnArrived -= arr; }
    }

    static string UIElementsDump() => UnityEngine.UIElements.UIText.Dump();
    static string ToastText() => Object.FindAnyObjectByType<TMPro.TextMeshProUGUI>(FindObjectsInactive.Include)?.text;

    [Fact]
    public void G4_BoatRide_KeyHolderBoardsRowsSteersAndLeavesAtDock()
    {
        Ground(new Vector3(5, 0, 0), new Vector3(6, 1, 20), "Shore");
        Ground(new Vector3(-6, 0, 20), new Vector3(4, 1, 8), "Tree");
        new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        Build<PondQuest>("PondQuest", Vector3.zero).GiveBoatKey();
        var boat = Build<BoatRide>("Boat", Vector3.zero, b =>
        {
            var t = b.gameObject.AddComponent<BoxCollider>(); t.isTrigger = true; t.size = new Vector3(4.4f, 2, 13.4f); t.center = Vector3.up;
            b.docks.Add(new GameObject("Dock").transform); b.docks[0].position = new Vector3(-5, 0.05f, 20);
        });
        var pc = Runner(new Vector3(2.8f, 0.05f, 0));
        InputDriver.Set("Move", -1, 0);
        Assert.True(EngineLoop.RunUntil(() => boat.IsOccupied, 1f));
        InputDriver.Release("Move");
        Assert.Equal(boat.seat, pc.transform.parent);                       // seated, its own driving off
        Assert.False(pc.enabled || pc.Motor.enabled);
        Assert.Equal("Push forward to row, sideways to steer. Jump at a tree to get off.", ToastText());
        InputDriver.Set("Move", 0, 1);                                      // row
        EngineLoop.Run(2f);
        Assert.True(boat.transform.position.z > 2f && boat.Speed > 1.5f, boat.transform.position.ToString());
        Assert.Equal(boat.seat.position, pc.transform.position);
        InputDriver.Set("Jump", 1); EngineLoop.Step(); InputDriver.Release("Jump");
        Assert.True(boat.IsOccupied);                                       // no tree near
        Assert.Equal("Bring the boat to a tree to get off.", ToastText());
        InputDriver.Set("Move", -1, 0.3f);                                  // steer left, toward the tree
        EngineLoop.Run(1f);
        Assert.InRange(Mathf.DeltaAngle(0, boat.transform.eulerAngles.y), -60f, -5f);
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => boat.transform.position.z > 10f, 4f), boat.transform.position.ToString());
        InputDriver.Set("Jump", 1); EngineLoop.Step(); InputDriver.Release("Jump");
        Assert.False(boat.IsOccupied);
        Assert.True(pc.enabled && pc.Motor.enabled && pc.transform.parent == null);
        EngineLoop.Run(0.3f);
        Assert.True(pc.IsGrounded);
        Assert.True(Vector3.Distance(new Vector3(-5, 0.05f, 20), pc.transform.position) < 0.3f, pc.transform.position.ToString());
    }

    [Fact]
    public void G5_BoatRide_FerryHintsSailsWithRiderAndReturnsHomeEmpty()
    {
        Build<GameManager>("GameManager", Vector3.zero);
        MatchScene.BuildMatchUI();
        Ground(new Vector3(10, 0.9f, 0), new Vector3(15, 1, 10), "Jetty");
        var ferry = Build<BoatRide>("Ferry", Vector3.zero, b =>
        {
            var deck = b.gameObject.AddComponent<BoxCollider>(); deck.size = new Vector3(4.4f, 0.4f, 13.4f); deck.center = new Vector3(0, 0.7f, 0);
            b.drive = BoatRide.Drive.Ferry;
            b.route = new GameObject("Route").transform;
            Child(b.route, "Stop Home", Vector3.zero); Child(b.route, "Buoy", new Vector3(1, 0, 8)); Child(b.route, "Stop Far", new Vector3(0, 0, 16));
            b.cruiseSpeed = 8f; b.brakeDecel = 3f; b.engineAccel = 8f; b.maxSpeed = 10f; b.maxTurnRate = 120f;
            b.departDelay = 0.3f; b.returnHomeAfter = 1f;
        });
        var pc = Runner(new Vector3(14, 0.95f, 0));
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
        pc.Motor.SetPosition(new Vector3(5, 0.95f, 0));                     // gone ashore: it sails home empty
        Assert.True(EngineLoop.RunUntil(() => ferry.IsSailing, 2f));
        Assert.True(EngineLoop.RunUntil(() => !ferry.IsSailing, 10f));
        Assert.InRange(ferry.transform.position.z, -1.5f, 2f);
        EngineLoop.Run(0.5f);
        Assert.DoesNotContain("Hop in the boat!", UIElementsDump());        // the hint shows once only
    }

    [Fact]
    public void G12_DebrisRoller_AimsAtRunnersLaneShattersOnCoverThenThrowsHim()
    {
        Ground(new Vector3(0, 0, 10), new Vector3(40, 1, 30), "Road");
        GameObject rock;
        using (EngineLoop.BuildPrefab(out rock, "Debris")) GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(rock.transform, false);
        var roller = Build<DebrisRoller>("Rumble", Vector3.zero, d =>
        {
            d.top = Child(d, "Top", new Vector3(0, 0, 22)); d.bottom = Child(d, "Bottom", Vector3.zero);
            d.lanes = new[] { -10f, 0f, 10f }; d.debrisPrefabs = new[] { rock }; d.rollSpeed = 25f; d.interval = new Vector2(0.5f, 0.5f);
        });
        var cover = Build<WindShelter>("Cover", new Vector3(0, 0, 10), w => { var b = w.gameObject.AddComponent<BoxCollider>(); b.size = new Vector3(3, 2, 1); b.center = Vector3.up; });
        var pc = Runner(new Vector3(0, 0.05f, 4));
        Assert.True(EngineLoop.RunUntil(() => roller.transform.childCount == 3, 2.5f)); // a piece at the top of the runner's lane
        var piece = roller.transform.GetChild(2);
        Assert.Equal(0f, piece.position.x, 3);
        Assert.Empty(piece.GetComponentsInChildren<Collider>());
        Assert.True(EngineLoop.RunUntil(() => piece == null, 2f));         // smashed on the cover
        Assert.True(Heard("platform_crumble"));
        Assert.False(pc.IsKnockedBack || pc.CurrentVelocity.y > 1f);
        Object.Destroy(cover.gameObject);
        float vy = 0;
        Assert.True(EngineLoop.RunUntil(() => (vy = Mathf.Max(vy, pc.CurrentVelocity.y)) > 3f, 3f)); // the next one hits him
        Assert.True(Heard("debris_impact"));
        EngineLoop.Run(0.2f);
        Assert.True(pc.transform.position.z < 3.5f, pc.transform.position.ToString()); // thrown down the strip
    }

    // The delivery drone as the map holds it: mover root, deck and tilt children, rotor joints under the tilt.
    static DroneRider Drone(Vector3 at, System.Action<DroneRider> set = null) => Build<DroneRider>("Drone", at, d =>
    {
        var deck = Child(d, "DroneDeck", new Vector3(0, -0.2f, 0)).gameObject.AddComponent<BoxCollider>(); deck.size = new Vector3(3, 0.4f, 3);
        var tilt = Child(d, "DroneTilt", Vector3.zero);
        for (int i = 1; i <= 4; i++) Child(Child(tilt, $"prop_{i}_jnt", new Vector3(i < 3 ? -1 : 1, 0.5f, i % 2 == 0 ? -1 : 1)), $"prop_{i}_jnt_end", Vector3.up);
        d.activationDelay = 0.5f; d.travelDuration = 2f; d.returnDelay = 0.5f; d.returnDuration = 2f;
        set?.Invoke(d);
    }, typeof(DronePropSpin));

    [Fact]
    public void G13_DroneRider_FliesRiderAlongCurveLeaningThenReturnsEmpty()
    {
        Ground(new Vector3(16, 8, 0), new Vector3(4, 1, 4), "Roof");
        var drone = Drone(new Vector3(0, 3, 0), d =>
        {
            d.destination = new GameObject("DropOff").transform; d.destination.position = new Vector3(12, 8, 0);
            d.pathRoot = new GameObject("Path").transform; Child(d.pathRoot, "Wp", new Vector3(6, 7, 3));
        });
        var pc = Runner(new Vector3(0, 3.05f, 0));
        EngineLoop.Run(0.4f);
        Assert.True(drone.IsPlayerAboard);
        Assert.Equal(new Vector3(0, 3, 0), drone.transform.position);        // waits out the delay
        EngineLoop.Run(1.1f);                                               // mid-flight
        Assert.True(drone.transform.position.z > 1f, drone.transform.position.ToString()); // through the waypoint's bend
        Assert.True(drone.tiltNode.up.x > 0.05f, drone.tiltNode.up.ToString()); // leans the way it flies
        Assert.True(EngineLoop.RunUntil(() => Vector3.Distance(drone.transform.position, new Vector3(12, 8, 0)) < 0.01f, 2f));
        Assert.True(Vector3.Distance(pc.transform.position, new Vector3(12, 8, 0)) < 1.6f, pc.transform.position.ToString());
        Assert.True(pc.IsGrounded && pc.IsRidingMover);
        pc.Motor.SetPosition(new Vector3(16, 8.05f, 0));                   // hops off onto the roof
        EngineLoop.Run(0.4f);
        Assert.Equal(new Vector3(12, 8, 0), drone.transform.position);
        Assert.True(EngineLoop.RunUntil(() => !drone.IsEngaged, 3f));       // flown back home
        Assert.True(drone.transform.position == new Vector3(0, 3, 0));
        Assert.Equal(Quaternion.identity, drone.tiltNode.localRotation);
    }

    [Fact]
    public void G14_DronePropSpin_SpinsRotorsUpWhileEngagedAndDown()
    {
        var drone = Drone(new Vector3(0, 3, 0), d => d.activationDelay = 10f);
        var spin = drone.GetComponent<DronePropSpin>();
        var p1 = drone.tiltNode.Find("prop_1_jnt"); var p2 = drone.tiltNode.Find("prop_2_jnt");
        EngineLoop.Run(0.5f);
        Assert.Equal(0f, spin.Speed01);
        Assert.Equal(Quaternion.identity, p1.localRotation);
        var pc = Runner(new Vector3(0, 3.05f, 0));
        EngineLoop.Run(0.6f);
        Assert.Equal(0.5f, spin.Speed01, 1);                                // winding up over 1.2 s
        Assert.True(EngineLoop.RunUntil(() => spin.Speed01 >= 1f, 1f));
        float a1 = p1.localEulerAngles.y; EngineLoop.Step();
        Assert.InRange(Mathf.DeltaAngle(a1, p1.localEulerAngles.y), 11f, 13f);  // 720 deg/s
        Assert.Equal(Mathf.DeltaAngle(0, p1.localEulerAngles.y), -Mathf.DeltaAngle(0, p2.localEulerAngles.y), 1); // pairs counter-rotate
        Assert.Equal(Vector3.up, p1.GetChild(0).localPosition);             // the tip bone rides, unturned
        pc.Motor.SetPosition(new Vector3(20, 0, 0));
        EngineLoop.Run(0.9f);
        Assert.Equal(0.5f, spin.Speed01, 1);                                // winding down over 1.8 s
        Assert.True(EngineLoop.RunUntil(() => spin.Speed01 == 0f, 1.2f));
    }
}
