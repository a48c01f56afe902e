// Area E, second part: the on-screen controls (UGUI joystick, the HUD's UI Toolkit stick and button), the
// third-person camera's zoom, touch orbit, sensitivity, pull-in and ride damping, the smoke bomb, the tap
// gesture and the jump-arc guide, driven through the real runner (PlayerPrefab) and the loop.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Unity.Cinemachine;
using Xunit;
using static LevelRig;
using Object = UnityEngine.Object;

public class E_PlayerTests2 : EngineTest
{
    public E_PlayerTests2() => LevelRig.Listen();

    // The settings keep their values for the session, the ticket check's table outlives the engine: put both back.
    public override void Dispose() { GameSettings.CameraSensitivity = GameSettings.DefaultCameraSensitivity; MirrorTicketAuthenticator.Authed.Clear(); base.Dispose(); }

    // ---------------------------------------------------------------- E21

    [Fact]
    public void E21_VirtualJoystickPlayerInput_DragDrivesTheRunnerThroughAVirtualGamepad()
    {
        var pc = FloorRunner();
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        VirtualJoystickPlayerInput joy;
        RectTransform knob;
        using (EngineLoop.Batch())
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<GraphicRaycaster>();
            var stick = new GameObject("Joystick", typeof(RectTransform));
            stick.transform.SetParent(canvas.transform, false);
            ((RectTransform)stick.transform).sizeDelta = new Vector2(200, 200);   // centred on the screen
            stick.AddComponent<Image>();
            knob = (RectTransform)new GameObject("Knob", typeof(RectTransform)).transform;
            knob.SetParent(stick.transform, false);
            joy = stick.AddComponent<VirtualJoystickPlayerInput>();
            Serialized.Set(joy, "playerInput", pc.GetComponent<PlayerInput>());
            Serialized.Set(joy, "knob", knob);
        }
        var pad = InputSystem.devices.Single(d => d.name == "OnScreenJoystickGamepad");
        Assert.Contains(pad, pc.GetComponent<PlayerInput>().user.pairedDevices);
        var centre = new Vector2(Screen.width / 2f, Screen.height / 2f);

        events.PointerDown(centre + new Vector2(0, 60));
        Assert.Equal(new Vector2(0, 0.8f), joy.Value);
        events.PointerMove(centre + new Vector2(0, 150));     // dragged past the 75 px range: full forward
        Assert.Equal(new Vector2(0, 1), joy.Value);
        Assert.Equal(new Vector2(0, 75), knob.anchoredPosition);
        EngineLoop.Run(1f);
        Assert.True(pc.transform.position.z > 2f, pc.transform.position.ToString());
        events.PointerMove(centre + new Vector2(30, 0));      // drag: half right
        Assert.Equal(new Vector2(0.4f, 0), joy.Value);
        events.PointerMove(centre + new Vector2(5, 0));       // inside the dead zone
        Assert.Equal(Vector2.zero, joy.Value);
        Assert.Equal(new Vector2(5, 0), knob.anchoredPosition);
        events.PointerMove(centre + new Vector2(0, 60));
        events.PointerUp(centre + new Vector2(0, 60));
        Assert.Equal(Vector2.zero, joy.Value);
        Assert.Equal(Vector2.zero, knob.anchoredPosition);
        EngineLoop.Run(0.5f);
        float z = pc.transform.position.z;
        EngineLoop.Run(0.5f);
        Assert.InRange(pc.transform.position.z - z, -0.05f, 0.05f);   // released: it stops

        joy.enabled = false;                                  // the synthetic pad leaves with it
        Assert.DoesNotContain(pad, InputSystem.devices);
    }

    // ---------------------------------------------------------------- E47-E49: the smoke bomb

    static LineRenderer Arc() => GameObject.Find("~SmokeBomb_Arc").GetComponent<LineRenderer>();
    static GameObject Ring() => Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Single(f => f.name == "~SmokeBomb_Ring").gameObject;
    static ParticleSystem Cloud() => Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
        .FirstOrDefault(p => p.name == "~VFX_SmokeBomb" && p.transform.parent == null);

    [Fact]
    public void E47_SmokeBombThrower_AimsAnArcAlongTheCameraWithALandingRing()
    {
        var pc = FloorRunner();
        GearCharges.Set(PowerUp.Smoke, 1);
        var thrower = pc.GetComponent<SmokeBombThrower>();
        pc.BeginSmokeAim();
        EngineLoop.Step();
        Assert.True(Near(Vector3.forward, thrower.AimDirection));      // the camera looks along +z
        var arc = Arc();
        var ring = Ring();
        Assert.True(arc.enabled && ring.activeSelf);
        // Released 1.65 m up, 0.45 m ahead and 0.2 m to the right of the feet.
        Assert.True(Near(pc.transform.position + new Vector3(0.2f, 1.65f, 0.45f), arc.GetPosition(0)), arc.GetPosition(0).ToString());
        Assert.InRange(ring.transform.position.y, 0.05f, 0.07f);      // on the floor, lifted 6 cm
        Assert.Equal(Vector3.one * 3.2f, ring.transform.localScale);
        float near = ring.transform.position.z;
        Assert.InRange(near, 4f, 6.5f);                                // the sweep starts at 4 m
        Assert.True(Near(ring.transform.position, arc.GetPosition(arc.positionCount - 1) + new Vector3(0, 0.06f - 0.15f, 0), 0.2f));
        EngineLoop.Run(1.45f);
        Assert.InRange(ring.transform.position.z, 17f, 21f);           // ...out to 18 m at 1.5 s
        EngineLoop.Run(1.45f);
        Assert.InRange(ring.transform.position.z, near - 0.5f, near + 1f);   // ...and back

        ThirdPersonCameraController.Active.TurnOrbit(90f);             // the aim turns with the camera
        EngineLoop.Run(0.1f);
        Assert.True(Near(Vector3.right, thrower.AimDirection, 0.05f), thrower.AimDirection.ToString());
        Assert.True(ring.transform.position.x > 3f);
        pc.CancelSmokeAim();
        Assert.False(arc.enabled || ring.activeSelf);
        Assert.Equal(1, GearCharges.Get(PowerUp.Smoke));
    }

    [Fact]
    public void E47_SmokeBombThrower_OverTheVoidTheRingHidesAndTheArcEndsAtThreeSeconds()
    {
        LevelRig.Ground(Vector3.zero, new Vector3(2, 1, 2), "Pillar");
        PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(Vector3.zero);
        EngineLoop.Run(0.3f);
        GearCharges.Set(PowerUp.Smoke, 1);
        pc.BeginSmokeAim();
        EngineLoop.Step();
        Assert.False(Ring().activeSelf);
        var arc = Arc();
        Assert.True(arc.enabled);
        Assert.InRange(arc.positionCount, 51, 52);                     // origin + 50 steps of 0.06 s
        var thrower = pc.GetComponent<SmokeBombThrower>();
        Assert.True(thrower.TryRelease(out var origin, out var v, out float flight));
        Assert.Equal(SmokeBombThrower.MaxFlightSeconds, flight);
        Assert.False(thrower.TryRelease(out _, out _, out _));         // the aim is over
    }

    [Fact]
    public void E48_SmokeBombThrower_BombFliesTheArcThenBurstsIntoAHissingCloud()
    {
        var pc = FloorRunner();
        GearCharges.Set(PowerUp.Smoke, 1);
        pc.BeginSmokeAim();
        EngineLoop.Step();
        var landing = Ring().transform.position;
        var start = Arc().GetPosition(0);
        pc.ReleaseSmokeAim();
        EngineLoop.Run(0.2f);
        Assert.Null(GameObject.Find("SmokeBomb(Clone)"));              // still in the hand
        EngineLoop.Run(0.15f);
        var bomb = GameObject.Find("SmokeBomb(Clone)");
        Assert.NotNull(bomb);
        Assert.NotNull(bomb.GetComponent<TrailRenderer>());
        Assert.True(bomb.transform.position.z > start.z && bomb.transform.position.y > start.y, bomb.transform.position.ToString());
        Assert.True(LevelRig.Heard("smoke_throw"));
        Assert.True(EngineLoop.RunUntil(() => !bomb.activeSelf, 2f));
        var burst = GameObject.Find("CFX_SmokeBurst(Clone)");
        Assert.Equal(Vector3.one * 3f, burst.transform.localScale);
        Assert.False(burst.transform.Find("Stars").gameObject.activeSelf);
        Assert.True(Near(new Vector3(landing.x, 0f, landing.z), new Vector3(burst.transform.position.x, 0f, burst.transform.position.z), 0.3f));
        var cloud = Cloud();
        Assert.True(Near(burst.transform.position + Vector3.up * 1.375f, cloud.transform.position));
        Assert.InRange(cloud.particleCount, 45, 47);                   // the 45-puff burst on landing
        Assert.True(LevelRig.Heard("smoke_burst") && LevelRig.Heard("smoke_hiss"));
        EngineLoop.Run(5.5f);
        Assert.True(cloud.isEmitting);
        EngineLoop.Run(0.6f);                                          // the 6 s cloud stops emitting
        Assert.False(cloud.isEmitting);
        Assert.True(cloud.particleCount > 0);                          // its puffs play out
        EngineLoop.Run(5f);
        Assert.Null(GameObject.Find("CFX_SmokeBurst(Clone)"));         // the burst cleans itself up
    }

    [Fact]
    public void E49_SmokeBombThrower_CoverLastsTheCloudPlusItsLongestPuffAndTheThrowBlendsTheUpperBody()
    {
        var pc = FloorRunner();
        var thrower = pc.GetComponent<SmokeBombThrower>();
        var anim = pc.GetComponent<Animator>();
        int upper = anim.GetLayerIndex("UpperBody");
        Assert.False(thrower.CloudCovers(Vector3.zero, 0f));          // no cloud yet
        GearCharges.Set(PowerUp.Smoke, 1);
        pc.BeginSmokeAim();
        EngineLoop.Step();
        pc.ReleaseSmokeAim();
        Assert.True(EngineLoop.RunUntil(() => anim.GetLayerWeight(upper) > 0.99f, 0.5f));   // the throw takes the upper body
        Assert.True(EngineLoop.RunUntil(() => Cloud() != null && Cloud().isPlaying, 3f));
        var c = Cloud().transform.position;
        Assert.True(thrower.CloudCovers(c + Vector3.right * 9.7f, 0f));   // reach 5.5 + 1 + 0.35 x 7.5 x 1.25
        Assert.False(thrower.CloudCovers(c + Vector3.right * 9.9f, 0f));
        Assert.True(EngineLoop.RunUntil(() => anim.GetLayerWeight(upper) < 0.01f, 3f));      // and lets it go after
        EngineLoop.Run(6f + 6.4f);                                      // emission 6 s + the longest puff 6.5 s
        Assert.True(thrower.CloudCovers(c, 0f));
        Assert.True(thrower.CloudCovers(c, 9f));
        EngineLoop.Run(0.2f);
        Assert.False(thrower.CloudCovers(c, 0f));
        Assert.True(thrower.CloudCovers(c, 9f));                        // a longer linger holds on
        EngineLoop.Run(2.5f);
        Assert.False(thrower.CloudCovers(c, 9f));
    }

    // ---------------------------------------------------------------- E22-E24: the HUD's touch controls

    static VisualElement Hud(string name) => UIText.Roots.Select(r => r.Q(name)).First(e => e != null);
    static void Down(VisualElement e, int finger, float x, float y) => e.SendEvent(new PointerDownEvent { target = e, pointerId = finger, button = 0, pressedButtons = 1, position = new Vector3(x, y) });
    static void Drag(VisualElement e, int finger, float x, float y) => e.SendEvent(new PointerMoveEvent { target = e, pointerId = finger, pressedButtons = 1, position = new Vector3(x, y) });
    static void Up(VisualElement e, int finger) => e.SendEvent(new PointerUpEvent { target = e, pointerId = finger, button = 0 });

    [Fact]
    public void E22_UITKOnScreenButton_HudJumpButtonJumpsTheRunner()
    {
        var pc = StartMap();
        var jump = Hud("Jump");
        Assert.True(pc.IsGrounded);
        Down(jump, 1, 1740, 900);
        Assert.True(jump.ClassListContains(UITKOnScreenControl.PressedClass));
        EngineLoop.Run(0.3f);                                          // held: the jump charges
        Assert.True(pc.IsGrounded);
        Up(jump, 1);
        Assert.False(jump.ClassListContains(UITKOnScreenControl.PressedClass));
        Assert.True(EngineLoop.RunUntil(() => !pc.IsGrounded, 0.5f));
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 3f));
        EngineLoop.Run(0.5f);
        Assert.True(pc.IsGrounded);                                    // released: it does not jump again
    }

    [Fact]
    public void E24_UITKOnScreenStick_FloatingStickWalksTheRunner()
    {
        var pc = StartMap();
        var zone = Hud("MoveZone");                                    // 864 x 756 at (0, 324); the base rests at (160, 380)
        var pad = zone.Q("MoveBase");
        var knob = zone.Q("MoveKnob");
        var root = Hud("HudRoot");
        float z0 = pc.transform.position.z;
        Down(zone, 1, 600, 500);                                       // the base jumps under the thumb
        Assert.Equal(new Vector3(600 - 280, 176 - 500, 0), pad.resolvedStyle.translate);
        Drag(root, 1, 600, 260);                                       // a full push up, off the top of the zone
        Assert.Equal(new Vector3(0, -240, 0), knob.resolvedStyle.translate);
        EngineLoop.Run(1f);
        Assert.True(pc.transform.position.z - z0 > 2f, pc.transform.position.ToString());
        Drag(root, 1, 1500, 500);                                      // far right: clamped to the 240 range
        Assert.Equal(new Vector3(240, 0, 0), knob.resolvedStyle.translate);
        float x0 = pc.transform.position.x;
        EngineLoop.Run(1f);
        Assert.True(pc.transform.position.x - x0 > 2f);
        Up(root, 1);
        Assert.Equal(Vector3.zero, knob.resolvedStyle.translate);
        Assert.Equal(Vector3.zero, pad.resolvedStyle.translate);
        EngineLoop.Run(0.5f);
        var p = pc.transform.position;
        EngineLoop.Run(0.5f);
        Assert.True((pc.transform.position - p).magnitude < 0.05f);     // the runner stops

        Down(zone, 2, 10, 1070);                                       // in a corner: the base stays inside the zone
        Assert.Equal(new Vector3(120 - 280, 636 - 500, 0), pad.resolvedStyle.translate);
        Up(zone, 2);
    }

    [Fact]
    public void E23_UITKOnScreenControl_OneFingerHoldsUntilUpCancelCaptureLossOrDisable()
    {
        var pc = StartMap();
        var zone = Hud("MoveZone");
        var knob = zone.Q("MoveKnob");
        var stick = Object.FindAnyObjectByType<UITKOnScreenStick>();
        var move = PlayerPrefab.Actions.FindAction("Move");
        Down(zone, 1, 400, 700);
        Drag(zone, 1, 400, 580);
        Down(zone, 2, 100, 1000);                                      // a second finger is not taken
        Drag(zone, 2, 300, 1000);
        EngineLoop.Step();
        Assert.Equal(new Vector2(0, 0.5f), move.ReadValue<Vector2>());
        Assert.True(zone.HasPointerCapture(1) && !zone.HasPointerCapture(2));
        zone.SendEvent(new PointerCancelEvent { target = zone, pointerId = 1 });
        EngineLoop.Step();
        Assert.Equal(Vector2.zero, move.ReadValue<Vector2>());
        Assert.False(zone.ClassListContains(UITKOnScreenControl.PressedClass) || zone.HasPointerCapture(1));

        Down(zone, 3, 400, 700);
        Drag(zone, 3, 520, 700);
        Hud("Jump").CapturePointer(3);                                 // something else takes the finger
        Assert.Equal(Vector3.zero, knob.resolvedStyle.translate);
        Drag(zone, 3, 640, 700);                                       // its moves no longer steer
        EngineLoop.Step();
        Assert.Equal(Vector2.zero, move.ReadValue<Vector2>());
        Hud("Jump").ReleasePointer(3);

        Down(zone, 4, 400, 700);
        Drag(zone, 4, 400, 460);
        EngineLoop.Step();
        Assert.Equal(new Vector2(0, 1), move.ReadValue<Vector2>());
        stick.enabled = false;                                         // switched off mid-touch: back to rest
        EngineLoop.Step();
        Assert.Equal(Vector2.zero, move.ReadValue<Vector2>());
        Assert.False(zone.HasPointerCapture(4));
        Down(zone, 5, 400, 700);                                       // and deaf while off
        Assert.False(zone.ClassListContains(UITKOnScreenControl.PressedClass));
        Up(zone, 5);
        stick.enabled = true;
        stick.Bind(new VisualElement());                               // no such element: bound to nothing,
        Down(zone, 6, 400, 700);                                       // and the old one is let go
        Assert.False(zone.ClassListContains(UITKOnScreenControl.PressedClass));
    }

    // ---------------------------------------------------------------- E25-E27: the third-person camera

    static CinemachineOrbitalFollow Orbit() => Object.FindAnyObjectByType<CinemachineOrbitalFollow>();
    static void Scroll(float notches) { InputDriver.SetControl("<Mouse>/scroll", 0, notches); EngineLoop.Step(); InputDriver.SetControl("<Mouse>/scroll", 0, 0); }

    [Fact]
    public void E25_ThirdPersonCameraController_ZoomsByScrollGamepadAndPinch()
    {
        FloorRunner();
        var orbit = Orbit();
        Assert.Equal(6f, orbit.Radius, 2);
        Scroll(1);                                                     // a notch up: 2 m closer
        EngineLoop.Run(1f);
        Assert.Equal(4f, orbit.Radius, 1);
        Scroll(-20);                                                   // held to 3..15
        EngineLoop.Run(2f);
        Assert.Equal(15f, orbit.Radius, 1);
        Assert.InRange((Camera.main.transform.position - PlayerController.Local.playerCamLookTransform.position).magnitude, 14f, 15.5f);

        InputSystem.AddDevice<Gamepad>();                              // d-pad up zooms in at 8 m/s
        InputDriver.SetControl("<Gamepad>/dpad", 0, 1);
        EngineLoop.Run(0.5f);
        InputDriver.SetControl("<Gamepad>/dpad", 0, 0);
        EngineLoop.Run(1.5f);
        Assert.InRange(orbit.Radius, 10.8f, 11.2f);

        InputDriver.TouchDown(1, new Vector2(900, 500));               // two fingers spread 100 px: 2 m in
        InputDriver.TouchDown(2, new Vector2(1000, 500));
        EngineLoop.Step();
        InputDriver.TouchMove(1, new Vector2(850, 500));
        InputDriver.TouchMove(2, new Vector2(1050, 500));
        EngineLoop.Step();
        InputDriver.TouchUp(1); InputDriver.TouchUp(2);
        EngineLoop.Run(1.5f);
        Assert.InRange(orbit.Radius, 8.8f, 9.2f);
        Assert.Equal(0f, orbit.HorizontalAxis.Value, 2);               // a pinch does not orbit
    }

    [Fact]
    public void E26_ThirdPersonCameraController_TouchOrbitsAndEachDeviceHasItsSensitivity()
    {
        FloorRunner();
        var orbit = Orbit();
        var tp = ThirdPersonCameraController.Active;
        GameSettings.CameraSensitivity = 2f;                           // the settings' camera slider
        InputDriver.TouchDown(1, new Vector2(1200, 500));
        EngineLoop.Step();
        InputDriver.TouchMove(1, new Vector2(1300, 540));
        EngineLoop.Step();
        InputDriver.TouchUp(1);
        EngineLoop.Step();
        Assert.Equal(40f, orbit.HorizontalAxis.Value, 2);              // 100 px x 0.2 deg x 2
        Assert.Equal(17.5f - 12f, orbit.VerticalAxis.Value, 2);        // 40 px x 0.15 x 2, dragging down looks up

        // A finger that lands on the UI (the joystick) never turns the camera.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<GraphicRaycaster>();
        var stick = new GameObject("Stick", typeof(RectTransform));
        stick.transform.SetParent(canvas.transform, false);
        ((RectTransform)stick.transform).sizeDelta = new Vector2(400, 400);
        stick.AddComponent<Image>();
        InputDriver.TouchDown(1, new Vector2(960, 540));
        EngineLoop.Step();
        InputDriver.TouchMove(1, new Vector2(1400, 540));
        EngineLoop.Step();
        InputDriver.TouchUp(1);
        EngineLoop.Step();
        Assert.Equal(40f, orbit.HorizontalAxis.Value, 2);

        // The look gains follow whichever device moved last.
        Serialized.Set(tp, "mouseLookSensitivity", 0.5f);
        Serialized.Set(tp, "gamepadLookSensitivity", 3f);
        Serialized.Set(tp, "invertGamepadY", true);
        var readers = Object.FindAnyObjectByType<CinemachineInputAxisController>().Controllers.ToDictionary(c => c.Name, c => c.Input);
        Assert.Equal(3, readers.Count);                                // X, Y and the rig's radial axis
        InputDriver.SetControl("<Mouse>/delta", 4, 0);
        EngineLoop.Step();
        EngineLoop.Step();
        Assert.Equal(1f, readers["Look Orbit X"].Gain, 3);            // 1 x 0.5 x 2
        Assert.Equal(-1f, readers["Look Orbit Y"].Gain, 3);
        InputSystem.AddDevice<Gamepad>();
        InputDriver.SetControl("<Gamepad>/rightStick", 0.5f, 0);
        EngineLoop.Step();
        float yaw = orbit.HorizontalAxis.Value;
        EngineLoop.Step();
        Assert.Equal(yaw + 3f, orbit.HorizontalAxis.Value, 2);         // the stick turns the orbit at its gain
        Assert.Equal(6f, readers["Look Orbit X"].Gain, 3);            // 1 x 3 x 2
        Assert.Equal(6f, readers["Look Orbit Y"].Gain, 3);            // -1 x 3 x 2, inverted
    }

    [Fact]
    public void E27_ThirdPersonCameraController_PullsInLookingUpAndDropsDampingOnARide()
    {
        var lift = LevelRig.Lift(new Vector3(0, 0, 10), new Vector3(0, 12, 10), l => { l.activationDelay = 0.3f; l.riseDuration = 3f; l.returnDelay = 5f; });
        var pc = FloorRunner();
        var orbit = Orbit();
        Scroll(-10);
        EngineLoop.Run(1.5f);
        Assert.Equal(15f, orbit.Radius, 1);
        InputDriver.Set("Look", 0, 30);                                // look up: the orbit drops under the runner
        EngineLoop.Run(0.2f);
        InputDriver.Release("Look");
        Assert.Equal(-10f, orbit.VerticalAxis.Value, 2);
        EngineLoop.Run(1.5f);
        // The drop under the target is capped at 1 m: radius 1 / sin 10 deg.
        Assert.Equal(1f / Mathf.Sin(10f * Mathf.Deg2Rad), orbit.Radius, 2);
        Assert.True(Camera.main.transform.position.y > 0.3f, Camera.main.transform.position.ToString());

        Assert.Equal(Vector3.one, orbit.TrackerSettings.PositionDamping);
        pc.Motor.SetPosition(new Vector3(0, 0.05f, 10));               // onto the lift
        Assert.True(EngineLoop.RunUntil(() => pc.IsRidingMover && lift.transform.position.y > 1f, 2f));
        EngineLoop.Run(0.2f);
        Assert.Equal(Vector3.zero, orbit.TrackerSettings.PositionDamping);   // the camera keeps up with the ride
        // Up in the air over open sky, looking up does not pull in.
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y > 11.9f, 4f));
        EngineLoop.Run(2f);
        Assert.Equal(15f, orbit.Radius, 1);
        InputDriver.Set("Move", 0, 1);                                 // walk off: a long fall, then ground
        Assert.True(EngineLoop.RunUntil(() => !pc.IsRidingMover, 2f));
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y < 0.1f, 4f));
        EngineLoop.Run(0.2f);
        Assert.Equal(Vector3.one, orbit.TrackerSettings.PositionDamping);
    }

    [Fact]
    public void E27_ThirdPersonCameraController_FastFlightDropsDampingUntilTheRunnerLands()
    {
        var pc = FloorRunner();
        var orbit = Orbit();
        pc.LaunchWithVelocity(new Vector3(0, 40, 0));                  // faster than 35 m/s
        EngineLoop.Run(0.3f);
        Assert.Equal(Vector3.zero, orbit.TrackerSettings.PositionDamping);
        Assert.True(EngineLoop.RunUntil(() => pc.CurrentVelocity.y < 0f, 3f));
        Assert.Equal(Vector3.zero, orbit.TrackerSettings.PositionDamping);   // slower now, but not down yet
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 6f));
        EngineLoop.Run(0.2f);
        Assert.Equal(Vector3.one, orbit.TrackerSettings.PositionDamping);
        ThirdPersonCameraController.Active.enabled = false;             // and none is left behind when switched off
        Assert.Equal(Vector3.one, orbit.TrackerSettings.PositionDamping);
    }

    // ---------------------------------------------------------------- E50

    [Fact]
    public void E50_TapManipulator_ATapOnAChatRowOpensTheReportADragOrOtherButtonDoesNot()
    {
        LanHost();
        SkipToHud();
        // Another runner, known to the server by the ticket handshake, says something: a row in the chat panel.
        var rival = new Mirror.NetworkConnectionToClient(43, "127.0.0.43");
        Mirror.NetworkServer.ConnectRemote(rival);
        rival.Receive(new Mirror.ReadyMessage());
        MirrorTicketAuthenticator.Authed[43] = new MirrorTicketAuthenticator.AuthedPlayer { UserId = "u-rival", Username = "Rival" };
        rival.SendCommand(MatchChat.Instance, "CmdSend", "race you", false);
        VisualElement row = null;
        Assert.True(EngineLoop.RunUntil(() => (row = Hud("ChatMessages").Q(className: "chat-row")) != null, 2f));
        string Popup() => MatchUI.Instance.Popups.Current?.PopupName;
        Down(row, 1, 100, 100);                                        // a scroll drag is not a tap
        row.SendEvent(new PointerUpEvent { target = row, pointerId = 1, position = new Vector3(100, 115) });
        row.SendEvent(new PointerDownEvent { target = row, pointerId = 1, button = 1, position = new Vector3(100, 100) });
        Up(row, 1);                                                    // nor a right click
        Down(row, 1, 100, 100);
        Up(row, 2);                                                    // another finger's lift is ignored
        row.SendEvent(new PointerCancelEvent { target = row, pointerId = 1 });
        Up(row, 1);                                                    // a cancelled press never taps
        EngineLoop.Run(0.2f);
        Assert.Null(Popup());
        Down(row, 1, 100, 100);                                        // up within 14 px: a tap
        row.SendEvent(new PointerUpEvent { target = row, pointerId = 1, position = new Vector3(108, 108) });
        Assert.True(EngineLoop.RunUntil(() => Popup() == "ReportPlayer", 2f));
    }

    // ---------------------------------------------------------------- E52-E53: the jump-arc guide

    // A route 4.5 m up along +z over blocks (top heights): a step up, a gap, a drop, a jump pad low in a
    // gap, a 0.5 m crack, and a wall too tall to jump; the void below is 20 m down.
    static BuddyPath JumpCourse()
    {
        LevelRig.Ground(new Vector3(0, -20, 40), new Vector3(40, 1, 120), "Void");
        void Block(float z0, float z1, float top) => LevelRig.Ground(new Vector3(0, top, (z0 + z1) / 2), new Vector3(6, 1, z1 - z0), $"Block {z0}");
        Block(-4, 10.25f, 1f); Block(10.25f, 18.25f, 2.5f); Block(21.25f, 28.25f, 2.5f); Block(28.25f, 34.25f, 0.8f);
        Block(40.25f, 50.25f, 0.8f); Block(50.75f, 60.25f, 0.8f); Block(60.25f, 70, 4.3f);
        LevelRig.Build<JumpPad>("Pad", new Vector3(0, -0.5f, 37.25f), p => { var b = p.GetComponent<BoxCollider>(); b.size = new Vector3(2, 1, 2); b.isTrigger = true; }, typeof(BoxCollider));
        var path = new GameObject("Route").AddComponent<BuddyPath>();
        foreach (float z in new[] { 0f, 35f, 70f })
        {
            var p = new GameObject("P" + z).transform;
            p.SetParent(path.transform, false);
            p.position = new Vector3(0, 4.5f, z);
        }
        return path;
    }

    [Fact]
    public void E52_JumpArcGuide_FindsTheStepsGapsDropsAndBouncesAlongARoute()
    {
        var path = JumpCourse();
        var guide = new GameObject("JumpArcs").AddComponent<JumpArcGuide>();
        var jumps = guide.JumpsOn(path);
        Assert.Same(jumps, guide.JumpsOn(path));                       // found once, cached
        var summary = jumps.Select(j => (j.s0, j.s1, j.bounce)).ToList();
        Assert.Equal(new[] { (10f, 10.5f, false), (18f, 21.5f, false), (28f, 28.5f, false), (34f, 37f, false), (37f, 40.5f, true) }, summary);
        var step = jumps[0];
        Assert.Equal(1f, step.from.y, 2);
        Assert.Equal(2.5f, step.to.y, 2);
        Assert.Equal(28, step.arc.Length);
        Assert.True(Near(step.from + Vector3.up * 0.15f, step.arc[0]) && Near(step.to + Vector3.up * 0.15f, step.arc[27], 0.02f));
        Assert.InRange(step.arc.Max(p => p.y), 2.5f + 0.15f + 0.5f, 2.5f + 0.15f + 0.62f);   // apex 0.5 + 0.12 x dist over the top
        Assert.InRange(jumps[4].arc.Max(p => p.y), 0.8f + 0.15f + 2.4f, 0.8f + 0.15f + 2.51f);   // a bounce rises 2.5 m
        Assert.Empty(guide.JumpsOn(new GameObject("Stub").AddComponent<BuddyPath>()));
    }

    [Fact]
    public void E53_JumpArcGuide_DrawsTheNextJumpsAheadOfTheRunnerAndFadesThem()
    {
        var path = JumpCourse();
        var guide = new GameObject("JumpArcs").AddComponent<JumpArcGuide>();
        var pip = Buddy();
        EngineLoop.Step();                                             // the jumps are found before the runner comes
        PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(new Vector3(0, 1, 5));
        Assert.True(EngineLoop.RunUntil(() => pip.CurrentState == BuddyGuide.State.Lead && guide.Showing == 2, 3f));
        var jumps = guide.JumpsOn(path);
        var lines = Enumerable.Range(0, 4).Select(i => guide.transform.Find("Arc" + i).GetComponent<LineRenderer>()).ToArray();
        var shown = lines.Where(l => l.enabled).ToList();
        Assert.Equal(2, shown.Count);                                  // the step and the gap, within 14 m; not the drop
        List<Vector3> Ends() => lines.Where(l => l.enabled).Select(l => l.GetPosition(l.positionCount - 1) - Vector3.up * 0.15f).OrderBy(v => v.z).ToList();
        Assert.True(Near(jumps[0].to, Ends()[0]) && Near(jumps[1].to, Ends()[1]));
        EngineLoop.Run(0.3f);
        Assert.Equal(1f, shown[0].startColor.a, 2);                    // faded in over 0.25 s
        Assert.Equal(new Color(0.25f, 0.85f, 1f, 1f), shown[0].startColor);
        var ring = guide.transform.Find("Landing" + System.Array.IndexOf(lines, shown[0])).GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        ring.GetPropertyBlock(block);
        Assert.Equal(1f, block.GetFloat("_Alpha"), 2);
        Assert.True(ring.enabled);

        pc.Motor.SetPosition(new Vector3(0, 0.85f, 30));               // on past the step, the gap and the drop:
        Assert.True(EngineLoop.RunUntil(() => Ends().Count == 2 && Near(jumps[3].to, Ends()[0]) && Near(jumps[4].to, Ends()[1])
            && lines.All(l => !l.enabled || l.startColor.a > 0.99f), 3f));   // onto the pad, and the bounce off it
        Assert.Contains(lines, l => l.enabled && l.startColor == new Color(1f, 0.62f, 0.18f, 1f));   // the bounce in orange
        pc.Motor.SetPosition(new Vector3(0, 0.85f, 55));               // nothing left ahead
        Assert.True(EngineLoop.RunUntil(() => guide.Showing == 0, 2f));
        Assert.DoesNotContain(lines, l => l.enabled);
    }
}
