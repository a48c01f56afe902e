// Area I, second part: the HUD's edge glow, the camera's pollen motes, the frozen runner's ice, the dash
// aura's lightning and the platform effects of the king mushroom and the lifts, checked on what they
// compute (painted vertices, particle counts and places, material values) through the loop.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static LevelRig;
using Object = UnityEngine.Object;

public class I_VisualTests2 : EngineTest
{
    public I_VisualTests2() => LevelRig.Listen();

    // The ticket check's table outlives the engine; leave it as found (empty, as a stopped server does).
    public override void Dispose() { MirrorTicketAuthenticator.Authed.Clear(); base.Dispose(); }

    // ---------------------------------------------------------------- I28

    [Fact]
    public void I28_EdgeGlow_HudFlashPaintsTheScreenEdgesAndFades()
    {
        StartMap();
        var glow = (EdgeGlow)UIText.Roots.Select(r => r.Q("MistakeGlow")).First(e => e != null);
        EngineLoop.Step();
        Assert.Empty(UIText.Painted(glow));                            // off until a mistake
        HudScreen.Flash(new Color(1f, 0f, 0f, 0.8f), 1f, 0.5f);
        EngineLoop.Step();
        var v = UIText.Painted(glow);
        Assert.Equal(16, v.Count);                                     // four bands
        // Top band: the screen's top edge solid, fading to clear 120 px in.
        Assert.Equal(new Vector3(1920, 0, Vertex.nearZ), v[1].position);
        Assert.Equal(new Vector3(1920, 120, Vertex.nearZ), v[2].position);
        Assert.InRange(v[0].tint.a, 190, 204);                         // 0.8, easing off from the first frame
        Assert.Equal(255, v[0].tint.r);
        Assert.Equal(0, v[2].tint.a);
        Assert.Equal(new Vector3(1800, 0, Vertex.nearZ), v[12].position);   // right band, 120 px wide
        EngineLoop.Run(0.23f);                                         // half way: a quarter of the strength
        Assert.InRange(UIText.Painted(glow)[0].tint.a, 45, 58);
        EngineLoop.Run(0.3f);
        Assert.False(glow.ClassListContains("hud-mistake-glow--on"));
        HudScreen.Flash(Color.red, 0f, 1f);                             // no strength: nothing
        Assert.False(glow.ClassListContains("hud-mistake-glow--on"));
        glow.Depth = 900f;                                             // never deeper than half the short side
        HudScreen.Flash(Color.red, 1f, 1f);
        EngineLoop.Step();
        Assert.Equal(540f, UIText.Painted(glow)[2].position.y);
    }

    // ---------------------------------------------------------------- I29

    [Fact]
    public void I29_AmbientLifeVFX_PollenMotesHangInFrontOfTheCamera()
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        cam.transform.SetPositionAndRotation(new Vector3(0, 2, -10), Quaternion.Euler(0, 90, 0));
        var life = LevelRig.Build<AmbientLifeVFX>("AmbientLife", Vector3.zero, l => Serialized.Set(l, "enableMotes", true));
        var motes = life.transform.Find("~Ambient_Motes").GetComponent<ParticleSystem>();
        EngineLoop.Step();
        Assert.True(Near(new Vector3(7.2f, 2, -10), motes.transform.position));   // 0.45 x 16 m ahead
        Assert.True(motes.isPlaying && motes.emission.enabled);
        Assert.InRange(motes.particleCount, 100, 200);                 // prewarmed: a cloud from the first frame
        Assert.Equal(200, motes.main.maxParticles);
        Assert.Equal(16f, motes.shape.radius);
        Assert.Equal(ParticleSystemSimulationSpace.World, motes.main.simulationSpace);
        cam.transform.SetPositionAndRotation(new Vector3(50, 5, 0), Quaternion.identity);
        EngineLoop.Step();
        Assert.True(Near(new Vector3(50, 5, 7.2f), motes.transform.position));
        EngineLoop.Run(3f);
        Assert.InRange(motes.particleCount, 190, 200);                 // about full, the cap holding it
    }

    // ---------------------------------------------------------------- I35

    [Fact]
    public void I35_FrozenIceVisual_IceGrowsRoundAFrozenRivalThenShatters()
    {
        var (_, rival, conn) = HostAndRival(new Vector3(3, 0, 0));
        // As the ticket check leaves them: the host's runner and a rival on the other team.
        MirrorTicketAuthenticator.Authed[0] = new MirrorTicketAuthenticator.AuthedPlayer { Username = "me", Team = 0 };
        MirrorTicketAuthenticator.Authed[7] = new MirrorTicketAuthenticator.AuthedPlayer { Username = "rival", Team = 1 };
        EngineLoop.Run(0.1f);
        var ice = rival.GetComponent<FrozenIceVisual>();
        Assert.False(ice.enabled);                                     // nothing until a freeze lands
        conn.SendCommand(rival.GetComponent<PlayerAvatarSync>(), "CmdSetLoadout", 0);   // its client dresses it
        EngineLoop.Step();
        var body = rival.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.sharedMesh != null);

        GearCharges.Set(PowerUp.Freeze, 1);
        PlayerController.Local.ActivatePowerUp(PowerUp.Freeze);
        Assert.True(rival.IsFrozen);
        Assert.True(ice.enabled);
        EngineLoop.Step();
        var root = rival.transform.Find("~VFX_Ice");
        Assert.True(root.gameObject.activeSelf);
        var shards = root.Find("Shards").GetComponent<MeshRenderer>();
        Assert.True(shards.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Assert.Contains(root.GetComponentsInChildren<MeshRenderer>(), r => r.name == "Crust" && r.enabled);
        Assert.True(LevelRig.Heard("freeze_hit"));
        EngineLoop.Run(0.5f);
        Assert.Equal(1f, shards.sharedMaterial.GetFloat("_Progress"), 2);   // grown in 0.4 s
        var block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block, 0);
        var baseColor = body.sharedMaterials[0].GetColor("_BaseColor");
        Assert.True(Near((Vector4)new Color(baseColor.r * 0.5f, baseColor.g * 0.72f, baseColor.b, baseColor.a), (Vector4)block.GetColor("_BaseColor")));   // tinted cold

        Assert.True(EngineLoop.RunUntil(() => !rival.IsFrozen, 11f));
        EngineLoop.Step();
        Assert.False(root.gameObject.activeSelf);
        var shatter = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single(p => p.name == "~VFX_IceShatter");
        Assert.Equal(28, shatter.particleCount);                       // the ice bursts into pieces
        Assert.True(LevelRig.Heard("ice_shatter"));
        EngineLoop.Run(0.3f);
        block.Clear();
        body.GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);                                    // thawed back to its own colours
    }

    // ---------------------------------------------------------------- I40

    [Fact]
    public void I40_LightningAura_BoltsCrackleRoundADashingRunnerWhileTheDashLasts()
    {
        var pc = FloorRunner(Vector3.zero);
        var aura = pc.GetComponent<LightningAura>();
        var root = pc.transform.Find("~LightningAura");
        Assert.False(aura.IsOn || root.gameObject.activeSelf);
        pc.ActivatePowerUp(PowerUp.Dash);
        InputDriver.Set("Dash", 1); EngineLoop.Step(); InputDriver.Set("Dash", 0); EngineLoop.Step();
        Assert.True(aura.IsOn && root.gameObject.activeSelf);
        EngineLoop.Step();
        var bolts = root.GetComponentsInChildren<LineRenderer>().Where(l => l.name.StartsWith("Bolt")).ToList();
        var branches = root.GetComponentsInChildren<LineRenderer>().Where(l => l.name.StartsWith("Branch")).ToList();
        Assert.Equal(14, bolts.Count);
        Assert.All(bolts, b => Assert.True(b.enabled && b.positionCount == 10 && !b.useWorldSpace));
        Assert.All(branches, b => Assert.Equal(5, b.positionCount));
        // Bolts start on the body (under 0.42 m out, up to 1.9 m) and reach at most an arm's length off it.
        Assert.All(bolts, b =>
        {
            var p = b.GetPosition(0);
            Assert.True(new Vector2(p.x, p.z).magnitude <= 0.43f && p.y >= 0.05f && p.y <= 1.9f, p.ToString());
            Assert.InRange(b.widthMultiplier, 0.025f, 0.07f);
        });
        var glow = root.Find("~AuraGlow").GetComponent<ParticleSystem>();
        var sparks = root.Find("~AuraSparks").GetComponent<ParticleSystem>();
        var first = bolts[0].GetPosition(0);
        EngineLoop.Run(0.2f);
        Assert.NotEqual(first, bolts[0].GetPosition(0));               // each bolt flickers to a new shape
        Assert.True(glow.isEmitting && sparks.isEmitting && sparks.particleCount > 5);
        Assert.True(LevelRig.Heard("electric_crackle"));
        Assert.True(EngineLoop.RunUntil(() => !pc.HasPowerUp(PowerUp.Dash), 11f));
        EngineLoop.Step();
        Assert.False(aura.IsOn || root.gameObject.activeSelf);         // gone with the Dash gear
        Assert.False(glow.emission.enabled || sparks.emission.enabled);
        Assert.DoesNotContain(bolts, b => b.enabled);
    }

    // ---------------------------------------------------------------- I44-I45

    [Fact]
    public void I44_PlatformVFX_KingMushroomChargesThenLaunchesInABurst()
    {
        var king = LevelRig.Build<MushroomKingLauncher>("MushroomKing", new Vector3(0, 0, 4), k =>
        {
            var b = k.GetComponent<BoxCollider>(); b.isTrigger = true; b.size = new Vector3(3, 1, 3); b.center = new Vector3(0, 0.5f, 0);
        }, typeof(BoxCollider));
        var fx = Fx();
        var (spores, ring, streaks, glitter, flash) = (Pool(fx, "~Pool_Spores"), Pool(fx, "~Pool_Ring"), Pool(fx, "~Pool_Streaks"), Pool(fx, "~Pool_Glitter"), Pool(fx, "~Pool_Flash"));
        var pc = FloorRunner(new Vector3(0, 0, 4));                         // on the cap: it charges for its 1 s
        Assert.True(streaks.particleCount > 0);
        Assert.True(Near(new Vector3(0, 1.2f, 4), streaks.transform.position));   // a column up off the cap top
        Assert.Equal(new Color(1f, 0.85f, 0.4f, 1f), glitter.main.startColor.color);
        Assert.Equal(0, spores.particleCount);
        Assert.True(EngineLoop.RunUntil(() => spores.particleCount > 0, 1.5f));
        Assert.Equal(70, spores.particleCount);                        // the launch: a big puff of spores
        Assert.Equal(1, flash.particleCount);
        Assert.True(Near(new Vector3(0, 2.5f, 4), flash.transform.position));
        Assert.True(Near(new Vector3(0, 1.1f, 4), ring.transform.position));
        Assert.True(streaks.particleCount >= 40);                      // warm streaks shooting up
        Assert.True(EngineLoop.RunUntil(() => pc.transform.position.y > 5f, 1f));   // and the runner flies
    }

    [Fact]
    public void I45_PlatformVFX_ALiftThatArrivesKicksUpDust()
    {
        var lift = LevelRig.Lift(new Vector3(0, 0, 10), new Vector3(0, 12, 10), l => { l.activationDelay = 0.3f; l.riseDuration = 2f; l.returnDelay = 5f; });
        var fx = Fx();
        var dust = Pool(fx, "~Pool_Dust");
        var ring = Pool(fx, "~Pool_Ring");
        FloorRunner(new Vector3(0, 0.05f, 10));
        Assert.True(EngineLoop.RunUntil(() => lift.transform.position.y > 11.9f && dust.particleCount > 0, 4f));   // at the stop
        int puff = dust.particleCount;
        Assert.InRange(puff, 10, 13);                                  // a slow lift: a small puff
        Assert.True(Near(new Vector3(0, 11.5f, 10), dust.transform.position));   // under the deck, where it stopped
        Assert.True(Near(new Vector3(0, 11.55f, 10), ring.transform.position));
        Assert.Equal(new Color(1f, 0.95f, 0.8f, 0.6f), ring.main.startColor.color);
        EngineLoop.Run(0.6f);                                          // less than a mote lives
        Assert.Equal(puff, dust.particleCount);                        // once per arrival
    }
}
