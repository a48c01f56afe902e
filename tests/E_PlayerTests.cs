// Area E: the runner (PlayerPrefab as Player/ builds it), its camera, input and power-ups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static LevelRig;
using Object = UnityEngine.Object;

/// <summary>
/// Drives the runner's controller, camera, input and power-up parts through a simulated engine
/// loop. Each test builds a scene with level helpers and feeds named input actions through
/// InputDriver. It then advances time with EngineLoop.Run, Step or RunUntil and asserts on
/// positions, velocities, animator values, charge counts and raised events. The Hold and Tap
/// helpers give every test the same input rhythm. Networked tests get a host and a rival from
/// HostAndRival and send server commands through its connection. The older pickup tests use a plain
/// CharacterController host built by LegacyHost.
/// </summary>
public class E_PlayerTests : EngineTest
{
    // The thrower's cloud (CharacterVFX has a body-bound one of the same name).
    static ParticleSystem SmokeCloud() => Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
        .FirstOrDefault(p => p.name == "~VFX_SmokeBomb" && p.transform.parent == null);
    static Animator Anim(PlayerController pc) => pc.GetComponent<Animator>();
    /// <summary>
    /// The action stays at the given values after this returns, so a later Set, Hold or Release is
    /// what changes it; tests lean on that to keep Move held across several steps.
    /// </summary>
    static float Hold(string action, float seconds, params float[] v) { InputDriver.Set(action, v); EngineLoop.Run(seconds); return seconds; }
    /// <summary>
    /// One step pressed and one step at zero give a single press edge, and the action is already
    /// back at zero before the caller's next assertion.
    /// </summary>
    static void Tap(string action) { InputDriver.Set(action, 1); EngineLoop.Step(); InputDriver.Set(action, 0); EngineLoop.Step(); }

    [Fact]
    public void E1_PlayerController_SoloCopyBecomesLocalWithXRayLayer()
    {
        // The solo runner must register itself as PlayerController.Local and report itself as its
        // own owner.
        var pc = FloorRunner();
        Assert.Same(pc, PlayerController.Local);
        Assert.True(pc.IsLocalOwner);
        // Compared by layer index; if the named layer were missing, NameToLayer returns -1, which
        // no GameObject layer can equal, so the check fails.
        Assert.Equal(LayerMask.NameToLayer("LocalCharacterMesh"), pc.GetComponentInChildren<SkinnedMeshRenderer>().gameObject.layer);
        // Input is live for the owner here, in contrast to E8, where Dash switches Move off during
        // its activation.
        Assert.True(PlayerPrefab.Actions.FindAction("Move").enabled);
    }

    [Fact]
    public void E2_PlayerController_MoveWalksAndSprintGoesFarther()
    {
        var pc = FloorRunner();
        var p0 = pc.transform.position;
        // Two seconds at (0, 1) must cover 5 to 9 m along +Z, which is an average of 2.5 to 4.5
        // m/s including the start-up acceleration.
        Hold("Move", 2f, 0, 1);
        float walked = (pc.transform.position - p0).z;
        Assert.InRange(walked, 5f, 9f);
        Assert.True(pc.IsGrounded);
        var p1 = pc.transform.position;
        // Move is still held from the previous Hold, so this adds Sprint on top; the next 2 s must
        // beat the walked distance by over 3 m, which is at least 1.5 m/s faster on average.
        Hold("Sprint", 2f, 1);
        Assert.True(pc.IsSprinting);
        Assert.True((pc.transform.position - p1).z > walked + 3f);

        // Camera-relative: with the camera turned to face +X, "forward" walks along +X.
        InputDriver.Release("Sprint");
        ThirdPersonCameraController.Active.TurnOrbit(90f);
        // The 0.1 s settle lets the turn and the runner's heading catch up before the measured
        // window starts at p2.
        EngineLoop.Run(0.1f);
        var p2 = pc.transform.position;
        EngineLoop.Run(1.5f);
        var d = pc.transform.position - p2;
        // Over 1.5 s the runner must gain over 3 m on X while Z drift stays under half of that, so
        // the heading follows the camera rather than world +Z.
        Assert.True(d.x > 3f && Math.Abs(d.z) < d.x / 2, d.ToString());
    }

    [Fact]
    public void E3_PlayerController_SprintDrainsStaminaUntilRefused()
    {
        var pc = FloorRunner();
        bool refused = false;
        // A static event: the handler stays attached after this runner is gone, so the flag means
        // something only inside this test.
        PlayerController.OnSprintRefused += () => refused = true;
        InputDriver.Set("Move", 0, 1);
        Hold("Sprint", 1f, 1);
        Assert.InRange(pc.CurrentStamina, 86f, 90f);   // 12 %/s
        // Starting from about 88, the bar empties in about 7.3 s at 12 per second, inside the 10 s
        // limit; sprint switching off is the signal that it ran out.
        EngineLoop.RunUntil(() => !pc.IsSprinting, 10f);
        Assert.True(pc.CurrentStamina <= 0.01f);
        // Requested directly while the bar is empty, sprint must fire OnSprintRefused and stay
        // off, even though the Sprint action is still held.
        pc.RequestSprint(true);
        Assert.True(refused);
        Assert.False(pc.IsSprinting);
        InputDriver.Release("Sprint");
        EngineLoop.Run(0.9f);
        Assert.True(pc.CurrentStamina <= 0.01f);        // 1 s before regen
        // About 2.0 s have now passed since release, so roughly 1.0 s of regeneration at 8 per
        // second has run, which is about 8 and inside the 7 to 9 band.
        EngineLoop.Run(1.1f);
        Assert.InRange(pc.CurrentStamina, 7f, 9f);     // then 8 %/s
    }

    [Fact]
    public void E4_PlayerController_JumpLeavesGroundAndLands_DoubleJumpInAir()
    {
        var pc = FloorRunner();
        Tap("Jump");
        EngineLoop.Run(0.15f);
        Assert.False(pc.IsGrounded);
        float peak = 0f;
        // Records the highest Y on every frame until landing, so the peak check covers the whole
        // arc and not just where the runner ends up.
        EngineLoop.RunUntil(() => { peak = Math.Max(peak, pc.transform.position.y); return pc.IsGrounded; }, 3f);
        Assert.True(pc.IsGrounded);
        Assert.InRange(peak, 0.3f, 2f);

        // With Double Jump on, a second press in the air jumps again.
        pc.ActivatePowerUp(PowerUp.DoubleJump);
        Tap("Jump");
        // Waits until the first jump is falling, so the second press is clearly in mid-air and any
        // upward speed after it cannot be left over from the first jump.
        EngineLoop.RunUntil(() => pc.CurrentVelocity.y < 0f, 2f);
        float before = pc.transform.position.y;
        Tap("Jump");
        EngineLoop.Run(0.05f);
        // Only 0.05 s after the air jump, upward velocity must be above 2 and height above the
        // point where the second press happened.
        Assert.True(pc.CurrentVelocity.y > 2f);
        Assert.True(pc.transform.position.y > before);
    }

    [Fact]
    public void E5_PlayerController_AirControlSteersTowardCruise()
    {
        var pc = FloorRunner();
        Tap("Jump");
        EngineLoop.Run(0.1f);
        Hold("Move", 0.3f, 1, 0);   // steer right in the air
        var v = pc.CurrentVelocity;
        Assert.False(pc.IsGrounded);
        // Sideways speed must pass 5 but stay within 9.5 plus a small rounding margin, so air
        // steering reaches a cruise speed without overshooting it.
        Assert.True(v.x > 5f && v.x <= 9.5f + 0.01f, v.ToString());
    }

    [Fact]
    public void E6_PlayerController_LedgeGrabHangAndMantle()
    {
        // Starting 0.6 m along Z puts the ledge face at z=1 just ahead of the runner.
        var pc = FloorRunner(new Vector3(0, 0, 0.6f));
        Ground(new Vector3(0, 3, 3), new Vector3(6, 3, 4), "Ledge");   // face at z=1, top at y=3
        // Jump is held for 0.4 s rather than tapped; the next line releases it explicitly, because
        // Hold leaves it pressed.
        Hold("Jump", 0.4f, 1);                                        // a full charged jump
        InputDriver.Set("Jump", 0);
        EngineLoop.RunUntil(() => pc.CurrentState == PlayerController.CharacterState.LedgeHanging, 2f);
        Assert.Equal(PlayerController.CharacterState.LedgeHanging, pc.CurrentState);
        Assert.True(Anim(pc).GetBool("LedgeHang"));
        // The 0.3 s wait lets the hang settle; the lip at y=3 minus 1.55 gives the 1.45 m that the
        // band below is built around.
        EngineLoop.Run(0.3f);
        Assert.InRange(pc.transform.position.y, 1.35f, 1.55f); // hanging 1.55 m under the lip
        Tap("Jump");                                           // climb over
        EngineLoop.RunUntil(() => pc.CurrentState == PlayerController.CharacterState.Default && pc.IsGrounded, 3f);
        // After the mantle the runner must stand on top (y above 2.9) and past the face (z above
        // 1).
        Assert.True(pc.transform.position.y > 2.9f && pc.transform.position.z > 1f, pc.transform.position.ToString());
    }

    [Fact]
    public void E7_PlayerController_StickyGlovesClimbWallAndTopOut()
    {
        var pc = FloorRunner();
        Ground(new Vector3(0, 4, 3), new Vector3(6, 4, 2), "Wall");    // face at z=2, top at y=4
        InputDriver.Set("Move", 0, 1);
        EngineLoop.Run(1.5f);
        Assert.Equal(PlayerController.CharacterState.Default, pc.CurrentState);   // no gloves: walks into it
        // Move is still held, so once the gloves are on, the same push into the face must start a
        // climb within 1 s.
        pc.ActivatePowerUp(PowerUp.Sticky);
        EngineLoop.RunUntil(() => pc.CurrentState == PlayerController.CharacterState.WallClimbing, 1f);
        Assert.Equal(PlayerController.CharacterState.WallClimbing, pc.CurrentState);
        EngineLoop.Run(1f);
        Assert.True(pc.transform.position.y > 0.8f);            // climbing by the clip's root motion
        Assert.True(pc.CurrentStamina < 100f);                  // climbing drains
        // The climb up the 4 m face and the top-out must finish within 6 s; the final check puts
        // the runner on top and past the face at z=2.
        EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.y > 3.9f, 6f);
        Assert.True(pc.transform.position.y > 3.9f && pc.transform.position.z > 2f, pc.transform.position.ToString());
    }

    [Fact]
    public void E8_PlayerController_DashBoostsGroundSpeed()
    {
        var pc = FloorRunner();
        InputDriver.Set("Move", 0, 1);
        // The first second absorbs acceleration, so walk measures one steady-state second to
        // compare against later.
        EngineLoop.Run(1f);
        float z = pc.transform.position.z;
        EngineLoop.Run(1f);
        float walk = pc.transform.position.z - z;
        float boostTime = -1f;
        pc.OnBoostActivation += t => boostTime = t;
        pc.ActivatePowerUp(PowerUp.Dash);
        Tap("Dash");
        // Tap has already run its two steps, so the activation has reported its 1.5 s duration by
        // the time this check runs.
        Assert.Equal(1.5f, boostTime);
        Assert.False(PlayerPrefab.Actions.FindAction("Move").enabled);   // input held for the activation
        EngineLoop.RunUntil(() => pc.IsBoosting, 2f);
        // One more second lets the boosted speed settle before the measured second.
        EngineLoop.Run(1f);
        z = pc.transform.position.z;
        EngineLoop.Run(1f);
        // 1.8 times 1.25 is 2.25, the middle of the accepted 2.1 to 2.4 ratio against the plain
        // walk.
        Assert.InRange((pc.transform.position.z - z) / walk, 2.1f, 2.4f);   // root motion x1.8, clip speed x1.25
        Tap("Dash");                                           // toggles off
        // Checked straight after the tap's two steps, so switching the boost off takes effect at
        // once.
        Assert.False(pc.IsBoosting);
    }

    [Fact]
    public void E9_PlayerController_GearSpendsChargeTimesOutAndRefusesEmpty()
    {
        var pc = FloorRunner();
        var activated = new List<(PowerUp, float)>();
        var changed = new List<(PowerUp, bool)>();
        var refused = new List<PowerUp>();
        PlayerController.OnPowerUpActivated += (p, d) => activated.Add((p, d));
        PlayerController.OnPowerUpChanged += (p, on) => changed.Add((p, on));
        PlayerController.OnPowerUpRefused += p => refused.Add(p);
        Assert.Equal(10, GearCharges.Get(PowerUp.Cloak));
        pc.ActivatePowerUp(PowerUp.Cloak);
        Assert.True(pc.HasPowerUp(PowerUp.Cloak));
        Assert.Equal(9, GearCharges.Get(PowerUp.Cloak));
        // Exactly one activation with a 10 s duration; the refused second call below must not add
        // another entry.
        Assert.Equal((PowerUp.Cloak, 10f), activated.Single());
        pc.ActivatePowerUp(PowerUp.Cloak);                     // already on: refused, nothing spent
        Assert.Equal(9, GearCharges.Get(PowerUp.Cloak));
        // 9.9 s falls just short of the 10 s duration and 0.2 s more passes it, so expiry is
        // pinned between 9.9 and 10.1 s.
        EngineLoop.Run(9.9f);
        Assert.True(pc.HasPowerUp(PowerUp.Cloak));
        EngineLoop.Run(0.2f);
        Assert.False(pc.HasPowerUp(PowerUp.Cloak));
        // Expiry is reported through OnPowerUpChanged, with false as the latest change.
        Assert.Equal((PowerUp.Cloak, false), changed.Last());

        GearCharges.Set(PowerUp.Sticky, 0);
        pc.ActivatePowerUp(PowerUp.Sticky);
        Assert.False(pc.HasPowerUp(PowerUp.Sticky));
        // Refusals are recorded in order: first the Cloak that was already on, then the Sticky
        // with zero charges.
        Assert.Equal(new[] { PowerUp.Cloak, PowerUp.Sticky }, refused);

        Tap("Juice");                                          // the button strip's action
        Assert.True(pc.HasPowerUp(PowerUp.Juice));
    }

    [Fact]
    public void E10_PlayerController_CloakTurnsBodyTranslucentAndJuicePinsStamina()
    {
        var pc = FloorRunner();
        var body = pc.GetComponentInChildren<SkinnedMeshRenderer>();
        // Keeps the opaque shared material so the test can check that Cloak swaps it out and later
        // restores this same instance.
        var opaque = body.sharedMaterial;
        pc.ActivatePowerUp(PowerUp.Cloak);
        Assert.NotSame(opaque, body.sharedMaterial);
        // Alpha 0.5 to three decimals, together with the transparent surface keyword on the next
        // line, marks the swapped-in material as see-through.
        Assert.Equal(0.5f, body.sharedMaterial.GetColor("_BaseColor").a, 3);
        Assert.True(body.sharedMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));
        Assert.True(body.enabled);                              // the owner still sees themself
        // 10.1 s is past the 10 s Cloak duration seen in E9.
        EngineLoop.Run(10.1f);
        Assert.Same(opaque, body.sharedMaterial);

        pc.ActivatePowerUp(PowerUp.Juice);
        InputDriver.Set("Move", 0, 1);
        Hold("Sprint", 3f, 1);
        // Three seconds of sprint would cost 36 at 12 per second, so an exact 100 shows Juice
        // keeps stamina full.
        Assert.Equal(100f, pc.CurrentStamina);
    }

    [Fact]
    public void E11_PlayerController_SmokeAimThrowSpendsChargeOnRelease()
    {
        var pc = FloorRunner();
        // Only one charge, so the second aim at the end has nothing left to spend.
        GearCharges.Set(PowerUp.Smoke, 1);
        var thrower = pc.GetComponent<SmokeBombThrower>();
        pc.BeginSmokeAim();
        Assert.True(thrower.IsAiming);
        EngineLoop.Run(0.5f);
        Assert.Equal(1, GearCharges.Get(PowerUp.Smoke));       // aiming spends nothing
        // The charge is spent on release, and Smoke then counts as a held power-up.
        pc.ReleaseSmokeAim();
        Assert.Equal(0, GearCharges.Get(PowerUp.Smoke));
        Assert.True(pc.HasPowerUp(PowerUp.Smoke));
        EngineLoop.Run(0.3f);
        // 0.3 s after release, the UpperBody layer must be in its Throw state.
        Assert.True(Anim(pc).GetCurrentAnimatorStateInfo(Anim(pc).GetLayerIndex("UpperBody")).IsName("Throw"));
        // Waits up to 4 s for a root-level cloud that covers its own centre with no margin; the
        // pattern match keeps the lambda null-safe while the cloud does not exist yet.
        Assert.True(EngineLoop.RunUntil(() => SmokeCloud() is { } c && thrower.CloudCovers(c.transform.position, 0f), 4f));
        Assert.True(SmokeCloud().isPlaying);
        // A point 10.5 m forward of the centre must lie outside the cover, which bounds the
        // cloud's reach.
        Assert.False(thrower.CloudCovers(SmokeCloud().transform.position + Vector3.forward * 10.5f, 0f));
        pc.BeginSmokeAim();                                     // none left
        Assert.False(thrower.IsAiming);
    }

    [Fact]
    public void E13_PlayerController_KnockbackCarriesHitAndHoldsSteering()
    {
        var pc = FloorRunner();
        InputDriver.Set("Move", 0, 1);
        // Half a second of forward walking first, so the hit has to override an existing +Z
        // velocity.
        EngineLoop.Run(0.5f);
        // Knockback returns true when it accepts the hit: 8 to the side and 5 up, for 0.5 s.
        Assert.True(pc.Knockback(new Vector3(-8f, 5f, 0f), 0.5f));
        EngineLoop.Run(0.1f);
        Assert.True(pc.IsKnockedBack);
        // X below -7 shows most of the -8 carried over, and Z below 1 shows the forward walk was
        // cancelled.
        Assert.True(pc.CurrentVelocity.x < -7f && pc.CurrentVelocity.z < 1f, pc.CurrentVelocity.ToString());
        // Either the current or the next state may be Knockback, because after 0.1 s the
        // transition may still be blending.
        Assert.True(Anim(pc).GetCurrentAnimatorStateInfo(0).IsName("Knockback") || Anim(pc).GetNextAnimatorStateInfo(0).IsName("Knockback"));
        EngineLoop.RunUntil(() => !pc.IsKnockedBack, 1f);
        // Move has stayed held throughout, so 1.2 s after knockback ends, forward speed must be
        // back above 2.
        EngineLoop.Run(1.2f);
        Assert.True(pc.CurrentVelocity.z > 2f);               // stick back in control, walking again
    }

    [Fact]
    public void E14_PlayerController_ScriptedMotionOwnsLocomotionUntilReleased()
    {
        var pc = FloorRunner();
        // A 0.2 s warning and a 1.2 s trap keep the whole sequence inside the 1 s waits used
        // below.
        LevelRig.Build<SnapBloomTrap>("Bloom", Vector3.zero, t => { t.warningTime = 0.2f; t.trapTime = 1.2f; });
        Assert.True(EngineLoop.RunUntil(() => pc.IsScripted, 1f));          // the flower took him over
        Assert.False(pc.BeginScriptedMotion(LevelRig.Build<SnapBloomTrap>("Other", new Vector3(50, 0, 0))));   // one sequence at a time
        InputDriver.Set("Move", 1, 0);
        EngineLoop.Run(0.5f);
        Assert.True(pc.IsScripted);
        Assert.InRange(pc.transform.position.x, -0.01f, 0.01f);   // the stick does nothing
        pc.ActivatePowerUp(PowerUp.Cloak);
        // Power-ups are refused while a scripted sequence owns the runner.
        Assert.False(pc.HasPowerUp(PowerUp.Cloak));
        InputDriver.Release("Move");
        Assert.True(EngineLoop.RunUntil(() => !pc.IsScripted, 1f));
        Assert.True(pc.CurrentVelocity.y > 3f);                   // flies off with the release velocity
    }

    [Fact]
    public void E15_PlayerController_ImpulseAndLaunchFromPads()
    {
        var pc = FloorRunner();
        // A trigger box that belongs to no runner, used to show that AddImpulse rejects it.
        var trigger = Ground(Vector3.up, Vector3.one, "Pad");
        trigger.isTrigger = true;
        Assert.True(PlayerImpulse.AddImpulse(pc.GetComponent<Collider>(), new Vector3(0, 12, 0)));
        Assert.False(PlayerImpulse.AddImpulse(trigger, Vector3.up));
        EngineLoop.Run(0.1f);
        Assert.False(pc.IsGrounded);
        // 12 up at the start and still above 8 after 0.1 s, leaving room for gravity over that
        // interval.
        Assert.True(pc.CurrentVelocity.y > 8f);
        EngineLoop.RunUntil(() => pc.IsGrounded, 3f);
        pc.LaunchWithVelocity(new Vector3(10, 6, 0));
        EngineLoop.Run(0.1f);
        // A (10, 6, 0) launch must still show over 9 on X and over 3 upward after 0.1 s.
        Assert.True(pc.CurrentVelocity.x > 9f && pc.CurrentVelocity.y > 3f, pc.CurrentVelocity.ToString());
        // A launch also sets the OnJump animator flag.
        Assert.True(Anim(pc).GetBool("OnJump"));
    }

    [Fact]
    public void E16_PlayerController_MushroomPadHopsToChosenPad()
    {
        Ground(Vector3.zero);
        var a = Ground(Vector3.up, new Vector3(2, 1, 2), "PadA").gameObject.AddComponent<MushroomPad>();
        // PadB's top is at y=2 around z=6, which gives the landing bands checked below.
        var b = Ground(new Vector3(0, 2, 6), new Vector3(2, 1, 2), "PadB").gameObject.AddComponent<MushroomPad>();
        PlayerPrefab.BuildCameraRig();
        // Spawned 0.5 m off PadA's centre, so the glide to within 0.2 m on X shows the runner was
        // centred on the cap.
        var pc = PlayerPrefab.SpawnOffline(new Vector3(0.5f, 2f, 0.5f));
        EngineLoop.RunUntil(() => pc.CurrentState == PlayerController.CharacterState.MushroomTraversal, 2f);
        // 0.6 s into the traversal, the runner has reached the cap's centre.
        EngineLoop.Run(0.6f);
        Assert.InRange(pc.transform.position.x, -0.2f, 0.2f);   // glided to the cap's centre
        Hold("Move", 0.2f, 0, 1);                              // choose north: PadB
        InputDriver.Release("Move");
        EngineLoop.RunUntil(() => pc.IsGrounded && pc.transform.position.z > 5f, 4f);
        Assert.InRange(pc.transform.position.z, 5.5f, 6.5f);
        Assert.InRange(pc.transform.position.y, 1.9f, 2.1f);
        Assert.Equal(PlayerController.CharacterState.MushroomTraversal, pc.CurrentState);   // chained
    }

    [Fact]
    public void E17_PlayerController_FallsIntoDeepWaterAndSwims()
    {
        // The pool floor's top sits at y=-4, far enough below the water for floating and standing
        // to be told apart.
        Ground(new Vector3(0, -4, 0), new Vector3(40, 1, 40), "PoolFloor");
        var water = Ground(Vector3.zero, new Vector3(20, 4, 20), "Water");
        water.isTrigger = true;
        water.gameObject.AddComponent<SwimmableWater>();
        PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(new Vector3(0, 2f, 0));
        Assert.True(EngineLoop.RunUntil(() => pc.IsSwimming, 3f));
        // Two seconds for the body to settle; the -1.8 to -0.5 band lies between the water's top
        // at 0 and the floor at -4.
        EngineLoop.Run(2f);
        Assert.InRange(pc.transform.position.y, -1.8f, -0.5f);   // floating at swim depth, not on the floor
        float z = pc.transform.position.z;
        Hold("Move", 1.5f, 0, 1);
        // 1.5 s of forward input must move the runner over 2 m while it is still swimming.
        Assert.True(pc.transform.position.z - z > 2f);
        Assert.True(pc.IsSwimming);
    }

    [Fact]
    public void E18_PlayerController_WalkingOffLedgeFallsAndLandsHard()
    {
        Ground(new Vector3(0, 12, 0), new Vector3(4, 1, 4), "Roof");        // top at y=12
        Ground(Vector3.zero, new Vector3(100, 1, 100));
        PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(new Vector3(0, 12f, 0));
        // The runner settles on the roof before the handlers are attached, so the landing after
        // spawn is not recorded.
        EngineLoop.Run(0.3f);
        var events = new List<string>();
        PlayerController.FallStarted += p => events.Add("start");
        PlayerController.FallEnded += p => events.Add("end");
        PlayerController.HardLanded += (p, h) => events.Add("hard");
        PlayerController.AirStateReset += p => events.Add("reset");
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => !pc.IsGrounded, 2f));
        Assert.True(EngineLoop.RunUntil(() => pc.IsGrounded, 3f));
        // Ending near y=0 means the runner reached the large floor after a 12 m drop.
        Assert.InRange(pc.transform.position.y, -0.05f, 0.05f);
        Assert.Contains("start", events);
        Assert.Contains("hard", events);
        pc.ResetAirState(true);
        // ResetAirState raises AirStateReset synchronously, so it is the last event when this
        // check runs.
        Assert.Equal("reset", events.Last());
    }

    [Fact]
    public void E19_PlayerController_IdleVariationCrouchAndDive()
    {
        var pc = FloorRunner();
        var anim = Anim(pc);
        // Waits up to 8 s of idling for a non-zero IdleID, then requires it to be between 1 and 3.
        EngineLoop.RunUntil(() => anim.GetFloat("IdleID") != 0f, 8f);
        Assert.InRange(anim.GetFloat("IdleID"), 1f, 3f);
        InputDriver.Set("Crouch", 1);
        // Crouch follows the held value on the very next step, both when pressed and when
        // released.
        EngineLoop.Step();
        Assert.True(anim.GetBool("IsCrouch"));
        InputDriver.Set("Crouch", 0);
        EngineLoop.Step();
        Assert.False(anim.GetBool("IsCrouch"));
        InputDriver.Set("Dive", 1);
        // Dive is held rather than tapped and must reach the Dive state on layer 0 within 0.5 s.
        Assert.True(EngineLoop.RunUntil(() => anim.GetCurrentAnimatorStateInfo(0).IsName("Dive"), 0.5f));
    }

    [Fact]
    public void E20_PlayerInputController_StoresMoveVector()
    {
        var pc = FloorRunner();
        var input = pc.GetComponent<PlayerInputController>();
        InputDriver.Set("Move", 0.5f, -1f);
        EngineLoop.Step();
        // The vector is stored as given, (0.5, -1), without normalising, and clears to zero once
        // Move is released.
        Assert.Equal(new Vector2(0.5f, -1f), input.MovementInputVector);
        InputDriver.Release("Move");
        EngineLoop.Step();
        Assert.Equal(Vector2.zero, input.MovementInputVector);
    }

    [Fact]
    public void E12_PlayerController_FreezeStopsTheNearestRacer()
    {
        var (host, other, conn) = HostAndRival(new Vector3(3, 0, 0));
        Assert.False(other.IsLocalOwner);
        // A runner copy not owned here has its KinematicCharacterMotor switched off.
        Assert.False(other.GetComponent<KinematicCharacterController.KinematicCharacterMotor>().enabled);
        host.ActivatePowerUp(PowerUp.Freeze);                  // no charge: a world-found gear
        Assert.False(host.HasPowerUp(PowerUp.Freeze));
        GearCharges.Set(PowerUp.Freeze, 1);
        host.ActivatePowerUp(PowerUp.Freeze);
        Assert.True(other.IsFrozen);
        Assert.InRange(other.FrozenRemaining, 9.5f, 10.01f);   // (Time.time + 10) - Time.time rounds in float
        Assert.False(host.IsFrozen);

        // The other racer freezes us: the runner stops and gears are refused while frozen.
        conn.SendCommand(other.GetComponent<PlayerPowerUpSync>(), "CmdFreezeNearest", 3f);
        Assert.True(host.IsFrozen);
        InputDriver.Set("Move", 0, 1);
        EngineLoop.Run(1f);
        // A full second with Move held leaves Z within 5 cm of the start, and the animator speed
        // is held at zero.
        Assert.InRange(host.transform.position.z, -0.05f, 0.05f);
        Assert.Equal(0f, Anim(host).speed);
        host.ActivatePowerUp(PowerUp.Cloak);
        Assert.False(host.HasPowerUp(PowerUp.Cloak));
        EngineLoop.RunUntil(() => !host.IsFrozen, 3f);
        EngineLoop.Run(1.5f);
        // Move is still held, so 1.5 s after the 3 s freeze ends, the runner must be past z=2.
        Assert.True(host.transform.position.z > 2f);
    }

    [Fact]
    public void E32_PlayerPowerUpSync_SwapTradesPlacesWithRacerAhead()
    {
        Ground(new Vector3(6, 3, 0), new Vector3(2, 1, 2), "Step");
        // The rival stands on the step's top at (6, 3, 0), the spot the host must swap into.
        var (host, other, conn) = HostAndRival(new Vector3(6, 3f, 0));  // higher up: ahead without a route
        GearCharges.Set(PowerUp.Swap, 1);
        var notices = new List<(PowerUp, bool, string)>();
        PlayerPowerUpSync.PowerNotice += (p, me, who) => notices.Add((p, me, who));
        host.ActivatePowerUp(PowerUp.Swap);
        // The host ends up within 5 cm of the rival's former spot.
        Assert.InRange((host.transform.position - new Vector3(6, 3, 0)).magnitude, 0f, 0.05f);
        // One notice with the flag false and the name A PLAYER; no Authed entry is set in this
        // test.
        Assert.Equal((PowerUp.Swap, false, "A PLAYER"), notices.Single());
        Assert.Contains(conn.Sent, m => m.GetType().Name.Contains("Rpc"));   // the other's warp goes to its client
        // 2.1 s later Swap is no longer held.
        EngineLoop.Run(2.1f);
        Assert.False(host.HasPowerUp(PowerUp.Swap));
    }

    [Fact]
    public void E30_PlayerPowerUpSync_ReplicatesGearAndHeldFlags()
    {
        var (host, other, conn) = HostAndRival(new Vector3(3, 0, 0));
        var body = other.GetComponentInChildren<SkinnedMeshRenderer>();
        conn.SendCommand(other.GetComponent<PlayerPowerUpSync>(), "CmdSetPowerUp", (int)PowerUp.Cloak, true);
        EngineLoop.Step();                                     // SyncVars go out after LateUpdate
        Assert.True(other.HasPowerUp(PowerUp.Cloak));
        Assert.False(body.enabled);                            // a cloaked rival is hidden here
        conn.SendCommand(other.GetComponent<PlayerPowerUpSync>(), "CmdSetPowerUp", (int)PowerUp.Cloak, false);
        EngineLoop.Step();
        Assert.True(body.enabled);
        // The raw value 30, sent through the same command, must leave the rival reporting
        // IsScripted.
        conn.SendCommand(other.GetComponent<PlayerPowerUpSync>(), "CmdSetPowerUp", 30, true);
        EngineLoop.Step();
        Assert.True(other.IsScripted);

        var changes = new List<(PowerUp, bool)>();
        PlayerController.OnPowerUpChanged += (p, on) => changes.Add((p, on));
        host.ActivatePowerUp(PowerUp.Juice);                   // the owner pushes its own flag
        // The change event fires once and synchronously; the sync message is only checked after
        // the next step.
        Assert.Equal((PowerUp.Juice, true), changes.Single());
        EngineLoop.Step();
        Assert.Contains(conn.Sent, m => m is Mirror.SyncVarMessage);   // and the other client hears of it
    }

    [Fact]
    public void E31_PlayerPowerUpSync_FreezeSkipsTeammatesAndPicksNearest()
    {
        var (host, near, conn) = HostAndRival(new Vector3(2, 0, 0));
        var conn2 = new Mirror.NetworkConnectionToClient(8, "127.0.0.8");
        // A second remote client with connection id 8 joins by sending Ready and then AddPlayer,
        // which gives it a runner.
        Mirror.NetworkServer.ConnectRemote(conn2);
        conn2.Receive(new Mirror.ReadyMessage());
        conn2.Receive(new Mirror.AddPlayerMessage());
        var far = conn2.identity.GetComponent<PlayerController>();
        far.transform.position = new Vector3(8, 0, 0);
        MirrorTicketAuthenticator.Authed[0] = new MirrorTicketAuthenticator.AuthedPlayer { Username = "me", Team = 0 };
        MirrorTicketAuthenticator.Authed[7] = new MirrorTicketAuthenticator.AuthedPlayer { Username = "mate", Team = 0 };
        // The host and the entry keyed 7 share team 0, while the entry keyed 8 is team 1; the near
        // runner being skipped below follows from that.
        MirrorTicketAuthenticator.Authed[8] = new MirrorTicketAuthenticator.AuthedPlayer { Username = "rival", Team = 1 };
        var notices = new List<(PowerUp, bool, string)>();
        PlayerPowerUpSync.PowerNotice += (p, me, who) => notices.Add((p, me, who));
        GearCharges.Set(PowerUp.Freeze, 1);
        host.ActivatePowerUp(PowerUp.Freeze);
        Assert.False(near.IsFrozen);                           // same team
        Assert.True(far.IsFrozen);
        // One notice, naming the far runner by its Authed username.
        Assert.Equal((PowerUp.Freeze, false, "rival"), notices.Single());
        conn.SendCommand(near.GetComponent<PlayerPowerUpSync>(), "CmdFreezeNearest", 99f);   // capped at 15 s
        // The near runner's nearest non-teammate is the far one; 99 was requested, so the 14.5 to
        // 15.01 band shows the cap applied, and the host, a teammate, stays unfrozen.
        Assert.InRange(far.FrozenRemaining, 14.5f, 15.01f);
        Assert.False(host.IsFrozen);
    }

    [Fact]
    public void E33_PlayerPowerUpSync_SmokeReplicatesAndLonelyFreezeRefunds()
    {
        var (host, other, conn) = HostAndRival(new Vector3(3, 0, 0));
        var sync = other.GetComponent<PlayerPowerUpSync>();
        // A throw from (3, 1.6, 0), the rival's side, with a launch velocity of (0, 5, 8).
        conn.SendCommand(sync, "CmdThrowSmoke", new Vector3(3, 1.6f, 0), new Vector3(0, 5, 8), 1f);
        Assert.True(EngineLoop.RunUntil(() => SmokeCloud() != null && SmokeCloud().isPlaying, 2f));
        // The cloud must settle 7 to 9 m along Z from that throw.
        Assert.InRange(SmokeCloud().transform.position.z, 7f, 9f);
        var cloudAt = SmokeCloud().transform.position;
        conn.SendCommand(sync, "CmdThrowSmoke", new Vector3(30, 1.6f, 0), new Vector3(0, 5, 8), 1f);   // too far from the thrower
        EngineLoop.Run(1.5f);
        // After 1.5 s the cloud is still exactly where it was, so the far throw changed nothing.
        Assert.Equal(cloudAt, SmokeCloud().transform.position);

        Mirror.NetworkServer.DestroyPlayerForConnection(conn);   // alone now
        GearCharges.Set(PowerUp.Freeze, 1);
        var fizzled = new List<PowerUp>();
        PlayerPowerUpSync.PowerFizzled += p => fizzled.Add(p);
        host.ActivatePowerUp(PowerUp.Freeze);
        // With no other racer left, Freeze raises PowerFizzled once.
        Assert.Equal(new[] { PowerUp.Freeze }, fizzled);
        Assert.Equal(1, GearCharges.Get(PowerUp.Freeze));      // refunded
    }

    [Fact]
    public void E34_PlayerImpulse_FindsRunnerBehindAnyChildCollider()
    {
        var pc = FloorRunner();
        var hand = new GameObject("Hand");
        hand.transform.SetParent(pc.transform, false);
        // A bare sphere collider on a child that has no runner component of its own.
        var handCol = hand.AddComponent<SphereCollider>();
        Assert.True(PlayerImpulse.IsPlayer(handCol));
        Assert.False(PlayerImpulse.IsPlayer(Ground(new Vector3(9, 0.5f, 9), Vector3.one)));
        // A null collider returns false rather than throwing.
        Assert.False(PlayerImpulse.IsPlayer(null));
        InputDriver.Set("Move", 0, 1);
        EngineLoop.Run(1f);
        // The runner's velocity is read through the child collider, and after a second of walking
        // it must be above 2 along +Z.
        Assert.True(PlayerImpulse.TryGetVelocity(handCol, out var v));
        Assert.True(v.z > 2f);
        Assert.True(PlayerImpulse.AddImpulse(handCol, new Vector3(0, 10, 0)));
        EngineLoop.Run(0.1f);
        // The impulse sent through the child reaches the runner: it is airborne 0.1 s later.
        Assert.False(pc.IsGrounded);
    }

    [Fact]
    public void E44_GearChargeCounter_ShowsCountAndTintsWhenEmpty()
    {
        var button = new GameObject("DashButton");
        var art = button.AddComponent<UnityEngine.UI.Image>();
        art.color = Color.white;
        var bar = new GameObject("numberBar");
        bar.transform.SetParent(button.transform, false);
        var label = new GameObject("Label");
        label.transform.SetParent(bar.transform, false);
        // The tinted Image sits on the button, and a TextMeshProUGUI sits two levels down under
        // numberBar and Label.
        var text = label.AddComponent<TMPro.TextMeshProUGUI>();
        var counter = button.AddComponent<GearChargeCounter>();
        Serialized.Set(counter, "powerUp", PowerUp.Dash);
        // Serialized.Set writes the private powerUp field; toggling enabled afterwards runs
        // OnEnable again so the counter reads the new value.
        counter.enabled = false; counter.enabled = true;
        // An untouched Dash starts at 10, shown with an x in front.
        Assert.Equal("x10", text.text);
        GearCharges.Set(PowerUp.Dash, 0);
        Assert.Equal("x0", text.text);
        // An empty count dims the art to alpha 0.35, and a refill below brings back plain white.
        Assert.Equal(0.35f, art.color.a, 3);
        GearCharges.Add(PowerUp.Dash, 2);
        Assert.Equal("x2", text.text);
        Assert.Equal(Color.white, art.color);
        GearCharges.Set(PowerUp.Cloak, 0);                     // another gear: untouched
        Assert.Equal("x2", text.text);
    }

    [Fact]
    public void E45_GearCharges_DefaultsSpendAndWorldFoundCap()
    {
        Assert.Equal(10, GearCharges.Get(PowerUp.Juice));
        // Swap starts at zero, so TrySpend on the next line refuses it.
        Assert.Equal(0, GearCharges.Get(PowerUp.Swap));
        Assert.False(GearCharges.TrySpend(PowerUp.Swap));
        Assert.True(GearCharges.TrySpend(PowerUp.Juice));
        // Spending is written to PlayerPrefs at once under GearCharge_ plus the gear name: 10
        // becomes 9.
        Assert.Equal(9, PlayerPrefs.GetInt("GearCharge_Juice"));
        GearCharges.Set(PowerUp.Juice, -3);
        // A negative value is clamped to zero.
        Assert.Equal(0, GearCharges.Get(PowerUp.Juice));
        GearCharges.Add(PowerUp.Smoke, 1);
        Assert.True(GearCharges.CanPickUpWorldFound());
        GearCharges.Add(PowerUp.Freeze, 1);
        // Holding one Smoke still allows another pickup, but adding a Freeze reaches the cap.
        Assert.False(GearCharges.CanPickUpWorldFound());
        GearCharges.ClearWorldFound();
        // ClearWorldFound brings the held count back to zero.
        Assert.Equal(0, GearCharges.WorldFoundHeld());
    }

    [Fact]
    public void E46_PowerUpChargePickup_GrantsChargesToLocalRunnerAndRespawns()
    {
        var pc = FloorRunner();
        // The orb sits 3 m ahead on the walking line, at body height.
        var orb = Ground(new Vector3(0, 1.5f, 3), Vector3.one, "SmokeOrb");
        orb.isTrigger = true;
        var pickup = orb.gameObject.AddComponent<PowerUpChargePickup>();
        pickup.charges = 1;
        InputDriver.Set("Move", 0, 1);
        Assert.True(EngineLoop.RunUntil(() => GearCharges.Get(PowerUp.Smoke) == 1, 2f));
        // The collider switches off on pickup, so a further second of walking through the spot
        // grants nothing more.
        Assert.False(orb.GetComponent<Collider>().enabled);
        EngineLoop.Run(1f);
        Assert.Equal(1, GearCharges.Get(PowerUp.Smoke));
        // 20.5 s after pickup in total, the collider must be back on.
        EngineLoop.Run(19.5f);
        Assert.True(orb.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void E51_LookAtCamera_FacesMainCamera()
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        cam.transform.position = new Vector3(10, 0, 0);
        var sign = new GameObject("Sign").AddComponent<LookAtCamera>();
        EngineLoop.Run(0.05f);
        // The camera sits on +X, so facing it means forward points along +X: a dot product above
        // 0.99.
        Assert.True(Vector3.Dot(sign.transform.forward, Vector3.right) > 0.99f);
    }

    // The legacy character the orbs were made for: a CharacterController tagged Player with a body mesh.
    static CharacterController LegacyHost()
    {
        Ground(Vector3.zero, new Vector3(100, 1, 100));
        var go = new GameObject("LegacyPlayer") { tag = "Player" };
        var cc = go.AddComponent<CharacterController>();
        // With the default 2 m height, a centre at y=1 puts the capsule's bottom at the floor.
        cc.center = new Vector3(0, 1, 0);
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(go.transform, false);
        // The child named Mesh holds the renderer that invisibility hides and that E43 finds by
        // name.
        mesh.AddComponent<MeshRenderer>();
        return cc;
    }

    static T Orb<T>(Vector3 at) where T : Component
    {
        // The trigger box is raised half a unit and named after the pickup type.
        var orb = Ground(at + Vector3.up * 0.5f, Vector3.one, typeof(T).Name);
        orb.isTrigger = true;
        // Gives each pickup a renderer, which the tests check to see whether the orb is showing.
        orb.gameObject.AddComponent<MeshRenderer>();
        return orb.gameObject.AddComponent<T>();
    }

    [Fact]
    public void E35_DashPickup_GivesDashAndIsConsumed()
    {
        var cc = LegacyHost();
        var orb = Orb<DashPickup>(new Vector3(0, 1, 0));
        // A 2 s respawn, so the later 2 s run is enough for the orb to reappear.
        orb.respawnSeconds = 2f;
        EngineLoop.Run(0.1f);
        var dash = cc.GetComponent<DashSystem>();
        Assert.NotNull(dash);                                  // added to a host without one
        // After 0.1 s the granted 10 s has barely started counting down.
        Assert.InRange(dash.Remaining, 9.8f, 10f);
        Assert.False(orb.GetComponent<MeshRenderer>().enabled);
        cc.transform.position = new Vector3(10, 0, 10);        // walked on
        EngineLoop.Run(2f);
        Assert.True(orb.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void E36_DashSystem_KeyFLungesForwardWhileActive()
    {
        var cc = LegacyHost();
        var dash = cc.gameObject.AddComponent<DashSystem>();
        EngineLoop.Run(0.1f);
        // F is pressed and released over two steps while no dash is active.
        InputDriver.SetKey(KeyCode.F, true); EngineLoop.Step(); InputDriver.SetKey(KeyCode.F, false); EngineLoop.Step();
        Assert.InRange(cc.transform.position.z, -0.01f, 0.01f);   // inactive: nothing
        dash.Activate(5f);
        InputDriver.SetKey(KeyCode.F, true); EngineLoop.Step(); InputDriver.SetKey(KeyCode.F, false); EngineLoop.Step();
        // A single lunge moves exactly 1 m along +Z.
        Assert.InRange(cc.transform.position.z, 0.99f, 1.01f);
        Assert.False(dash.TryDash());                          // cooldown
        EngineLoop.Run(0.5f);
        // The cooldown is over within 0.5 s.
        Assert.True(dash.TryDash());
        dash.Activate(1f);                                     // a shorter pickup never cuts it short
        // Remaining above 4 shows the 5 s activation was kept over the 1 s one.
        Assert.True(dash.Remaining > 4f);
    }

    [Fact]
    public void E37_DashButtonVisibility_ShowsWhileDashActive()
    {
        var cc = LegacyHost();
        var dash = cc.gameObject.AddComponent<DashSystem>();
        var button = new GameObject("DashButton").AddComponent<CanvasGroup>();
        button.gameObject.AddComponent<DashButtonVisibility>();
        EngineLoop.Step();
        Assert.Equal(0f, button.alpha);
        // While hidden, the button also stops catching raycasts.
        Assert.False(button.blocksRaycasts);
        dash.Activate(1f);
        EngineLoop.Step();
        Assert.Equal(1f, button.alpha);
        Assert.True(button.interactable);
        EngineLoop.Run(1.1f);
        // The 1 s activation has lapsed after 1.1 s, and the button hides again.
        Assert.Equal(0f, button.alpha);
    }

    [Fact]
    public void E38_DoubleJumpPickup_GivesAirJumps()
    {
        var cc = LegacyHost();
        var orb = Orb<DoubleJumpPickup>(new Vector3(0, 1, 0));
        EngineLoop.Run(0.1f);
        var sys = cc.GetComponent<DoubleJumpSystem>();
        Assert.True(sys.IsActive);
        // The orb's collider switches off once it has been picked up.
        Assert.False(orb.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void E39_DoubleJumpSystem_OneAirJumpPerLeapUntilExpiry()
    {
        var cc = LegacyHost();
        var sys = cc.gameObject.AddComponent<DoubleJumpSystem>();
        // An inactive system grants no air jump.
        Assert.False(sys.ConsumeAirJump());
        sys.Activate(2f);
        Assert.True(sys.ConsumeAirJump());
        // Only one air jump per leap: the second call in the same leap is refused.
        Assert.False(sys.ConsumeAirJump());
        cc.Move(Vector3.down * 0.1f);                          // touches the ground: charges back
        EngineLoop.Step();
        Assert.True(sys.ConsumeAirJump());
        EngineLoop.Run(2.1f);
        // After the 2 s activation runs out, no more air jumps are granted.
        Assert.False(sys.ConsumeAirJump());
    }

    [Fact]
    public void E40_WallClimbPickup_AddsClimbingToTheRunner()
    {
        var pc = FloorRunner();
        pc.gameObject.AddComponent<PlayerTraversalController>();
        // The controller's climbable mask starts at zero, so any bits present afterwards came from
        // the pickup.
        Serialized.Set(pc, "climbableMask", (LayerMask)0);
        Orb<WallClimbPickup>(new Vector3(0, 1, 0));
        EngineLoop.Run(0.1f);
        Assert.True(pc.GetComponent<WallClimbSystem>().IsActive);
        // The traversal controller's climbable layer becomes ~0, which is every layer.
        Assert.Equal(~0, pc.GetComponent<PlayerTraversalController>().climbableLayer.value);
    }

    [Fact]
    public void E41_WallClimbSystem_WidensClimbableLayersForItsTime()
    {
        var pc = FloorRunner();
        var ptc = pc.gameObject.AddComponent<PlayerTraversalController>();
        ptc.climbableLayer = 1 << 9;
        var sys = pc.gameObject.AddComponent<WallClimbSystem>();
        sys.climbableWhileActive = 1 << 3;
        sys.Activate(1f);
        // Bit 9 OR bit 3 is 512 + 8 = 520, the original layer widened by the system's own.
        Assert.Equal((1 << 9) | (1 << 3), ptc.climbableLayer.value);
        sys.Activate(0.5f);
        EngineLoop.Run(1.1f);
        // After 1.1 s both activations have lapsed, and only the bit the system added is removed,
        // leaving the original bit 9.
        Assert.Equal(1 << 9, ptc.climbableLayer.value);
    }

    [Fact]
    public void E42_InvisibilityPickup_HidesTheCharacter()
    {
        var cc = LegacyHost();
        Orb<InvisibilityPickup>(new Vector3(0, 1, 0));
        EngineLoop.Run(0.1f);
        Assert.True(cc.GetComponent<InvisibilitySystem>().IsActive);
        Assert.False(cc.GetComponentInChildren<MeshRenderer>().enabled);
    }

    [Fact]
    public void E43_InvisibilitySystem_HidesThenRestoresOnlyWhatItHid()
    {
        var cc = LegacyHost();
        var off = new GameObject("OffAlready");
        off.transform.SetParent(cc.transform, false);
        var offRenderer = off.AddComponent<MeshRenderer>();
        // A child renderer that is already off before the system starts.
        offRenderer.enabled = false;
        var sys = cc.gameObject.AddComponent<InvisibilitySystem>();
        sys.Activate(1f);
        var body = cc.transform.Find("Mesh").GetComponent<MeshRenderer>();
        Assert.False(body.enabled);
        EngineLoop.Run(1.1f);
        Assert.True(body.enabled);
        // The renderer that was off beforehand stays off: only what the system hid is switched
        // back on.
        Assert.False(offRenderer.enabled);
    }

    [Fact]
    public void E28_ThirdPersonCameraController_TurnOrbitChangesViewYaw()
    {
        var pc = FloorRunner();
        var cam = ThirdPersonCameraController.Active;
        float yaw = cam.ViewYaw;
        cam.TurnOrbit(90f);
        EngineLoop.Step();
        // Both sides go through DeltaAngle and are compared to one decimal, so 0 and 360 count as
        // the same angle.
        Assert.Equal(Mathf.DeltaAngle(0f, yaw + 90f), Mathf.DeltaAngle(0f, cam.ViewYaw), 1);
        cam.TurnOrbit(180f);                                   // wraps around
        EngineLoop.Step();
        // Another 180 gives yaw + 270, which DeltaAngle folds to yaw - 90.
        Assert.Equal(Mathf.DeltaAngle(0f, yaw - 90f), Mathf.DeltaAngle(0f, cam.ViewYaw), 1);
    }

    [Fact]
    public void E29_LocalPlayerCameraBinder_CameraFollowsTheLocalRunner()
    {
        var pc = FloorRunner();
        var vcam = Object.FindAnyObjectByType<Unity.Cinemachine.CinemachineCamera>();
        Assert.Same(pc.playerCamLookTransform, vcam.Follow);
        // The virtual camera both follows and looks at the runner's playerCamLookTransform.
        Assert.Same(pc.playerCamLookTransform, vcam.LookAt);
        Hold("Move", 2f, 0, 1);
        EngineLoop.Run(1f);
        var main = Camera.main.transform.position;
        Assert.InRange((main - pc.playerCamLookTransform.position).magnitude, 4f, 8f);
        // After 2 s of walking and 1 s of settling, the main camera must be 4 to 8 m from the look
        // target and past z=3.
        Assert.True(main.z > 3f);
        Object.Destroy(pc.gameObject);
        // Destroy takes effect at the end of the frame, hence the run before checking.
        EngineLoop.Run(0.1f);
        // Unity's overloaded == treats a destroyed object as null, which a plain reference null
        // check would not.
        Assert.True(vcam.Follow == null);                      // nothing live to follow
    }
}
