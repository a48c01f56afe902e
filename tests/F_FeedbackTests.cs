// Area F — the Feedbacks library (called as a caller would), UI tweens, toggle callbacks, face expressions and the
// character's VFX.
using System.Collections;
using System.Linq;
using TELVOVIO.Feedbacks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.Cinemachine;
using Xunit;
using static LevelRig;

public class F_FeedbackTests : EngineTest
{
    /// <summary>
    /// An empty component that gives the tests something to start coroutines on and a transform to
    /// hand around.
    /// </summary>
    public class Host : MonoBehaviour { }

    [Fact]
    public void F26_JuiceChannel_MatchesByNumberOrByAsset()
    {
        // Two distinct channel assets, so the checks can tell matching by asset apart from
        // matching by number.
        var a = ScriptableObject.CreateInstance<JuiceChannel>();
        var b = ScriptableObject.CreateInstance<JuiceChannel>();
        var one = new JuiceChannelData(JuiceChannelModes.Int, 1, a);
        // In Int mode the number decides: both sides carry 1, so they match even though the assets
        // differ (a against b).
        Assert.True(JuiceChannel.Match(one, new JuiceChannelData(JuiceChannelModes.Int, 1, b)));
        // Same mode and asset but numbers 1 and 2, so no match.
        Assert.False(JuiceChannel.Match(one, new JuiceChannelData(JuiceChannelModes.Int, 2, a)));
        // A mode mismatch fails even with the same number and the same asset.
        Assert.False(JuiceChannel.Match(one, new JuiceChannelData(JuiceChannelModes.JuiceChannel, 1, a)));
        var asset = new JuiceChannelData(JuiceChannelModes.JuiceChannel, 0, a);
        // In JuiceChannel mode the asset decides: both sides use asset a, so numbers 0 and 5 don't
        // matter.
        Assert.True(JuiceChannel.Match(asset, JuiceChannelModes.JuiceChannel, 5, a));
        Assert.False(JuiceChannel.Match(asset, JuiceChannelModes.JuiceChannel, 0, b));
        // Null channel data matches anything, here Int mode with number 3 and no asset.
        Assert.True(JuiceChannel.Match(null, JuiceChannelModes.Int, 3, null));
        // Set changes the data in place and returns the same instance, so asset becomes Int mode
        // with number 4 from here on.
        Assert.Same(asset, asset.Set(JuiceChannelModes.Int, 4, null));
        // After the Set, number 4 matches and asset b is ignored, because the mode is now Int.
        Assert.True(JuiceChannel.Match(asset, JuiceChannelModes.Int, 4, b));
    }

    [Fact]
    public void F27_JuiceCoroutine_WaitsFramesScaledAndUnscaledTime()
    {
        var host = new GameObject("Host").AddComponent<Host>();
        int frames = 0; bool scaled = false, unscaled = false;
        // Yields the wait under test and then runs the callback, so the moment each wait ends is
        // recorded.
        IEnumerator After(IEnumerator wait, System.Action done) { yield return wait; done(); }
        host.StartCoroutine(After(JuiceCoroutine.WaitForFrames(3), () => frames = Time.frameCount));
        // The frame count is read after the first coroutine has started. The 3 to 4 range allows
        // for whether that starting frame is counted.
        int start = Time.frameCount;
        // At half time scale a 0.5 s scaled wait needs 1 s of unscaled time, while the unscaled
        // wait still needs 0.5 s.
        Time.timeScale = 0.5f;
        host.StartCoroutine(After(JuiceCoroutine.WaitFor(0.5f), () => scaled = true));
        host.StartCoroutine(After(JuiceCoroutine.WaitForUnscaled(0.5f), () => unscaled = true));
        // The asserts show that Run counts unscaled seconds. After 0.6 s the unscaled wait is
        // done, but only 0.6 × 0.5 = 0.3 scaled seconds have passed, which is short of 0.5.
        EngineLoop.Run(0.6f);
        Assert.InRange(frames - start, 3, 4);
        Assert.True(unscaled);
        Assert.False(scaled);
        // After a further 0.5 s, 1.1 × 0.5 = 0.55 scaled seconds have passed, so the scaled wait
        // ends.
        EngineLoop.Run(0.5f);
        Assert.True(scaled);
        Time.timeScale = 1f;
    }

    [Fact]
    public void F28_JuiceEvent_RangeCentreEventReachesListenersUntilUnregistered()
    {
        var host = new GameObject("Host").AddComponent<Host>();
        Transform centre = null;
        // The delegate is kept in a variable so that the same instance can later be passed to
        // Unregister.
        JuiceSetFeedbackRangeCenterEvent.Delegate cb = t => centre = t;
        JuiceSetFeedbackRangeCenterEvent.Register(cb);
        JuiceSetFeedbackRangeCenterEvent.Trigger(host.transform);
        Assert.Same(host.transform, centre);
        JuiceSetFeedbackRangeCenterEvent.Unregister(cb);
        // Once unregistered, a null trigger must not reach the callback, so centre keeps the
        // host's transform rather than becoming null.
        JuiceSetFeedbackRangeCenterEvent.Trigger(null);
        Assert.Same(host.transform, centre);
    }

    [Fact]
    public void F44_TweenAnchorPositioning_SlidesInAndOut()
    {
        TweenAnchorPositioning slide;
        RectTransform rt;
        // All setup happens inside one Batch scope, and no frame is stepped until it closes.
        using (EngineLoop.Batch())
        {
            var go = new GameObject("Drawer", typeof(RectTransform));
            rt = (RectTransform)go.transform;
            slide = go.AddComponent<TweenAnchorPositioning>();
            // Serialized.Set writes a field of the component by its name.
            Serialized.Set(slide, "rectTransform", rt);
            // minPos is the slid-out position 400 units to the left. maxPos is the slid-in
            // position at the anchor.
            Serialized.Set(slide, "minPos", new Vector3(-400, 0, 0));
            Serialized.Set(slide, "maxPos", new Vector3(0, 0, 0));
        }
        // The tween starts at minPos: one frame in, x is still negative, and by 0.4 s it sits
        // exactly at zero.
        slide.PositionIn();
        EngineLoop.Step();
        Assert.True(rt.anchoredPosition.x < 0f);
        EngineLoop.Run(0.4f);
        Assert.Equal(Vector2.zero, rt.anchoredPosition);
        // Sliding out returns to minPos. Its Vector3 value is compared as the Vector2
        // anchoredPosition.
        slide.PositionOut();
        EngineLoop.Run(0.4f);
        Assert.Equal(new Vector2(-400, 0), rt.anchoredPosition);
    }

    [Fact]
    public void F45_TweenScaling_ScalesUpOnEnableAndDown()
    {
        TweenScaling pop;
        using (EngineLoop.Batch())
        {
            pop = new GameObject("Badge").AddComponent<TweenScaling>();
            Serialized.Set(pop, "scaleUpOnEnable", true);
        }
        // One frame after enabling, the scale is still below 1, so the pop grows from a smaller
        // scale and reaches one within 0.4 s.
        EngineLoop.Step();
        Assert.True(pop.transform.localScale.x < 1f);
        EngineLoop.Run(0.4f);
        Assert.Equal(Vector3.one, pop.transform.localScale);
        // Scaling down ends at zero scale, not at the smaller starting scale.
        pop.ScaleDown();
        EngineLoop.Run(0.4f);
        Assert.Equal(Vector3.zero, pop.transform.localScale);
    }

    [Fact]
    public void F46_ToggleCallbackScript_RunsOnOffEventsAndShowsObjects()
    {
        Toggle toggle; GameObject extra;
        int on = 0, off = 0;
        using (EngineLoop.Batch())
        {
            // The Toggle is a UI component, so the object is created with a RectTransform.
            var go = new GameObject("Notifications", typeof(RectTransform));
            toggle = go.AddComponent<Toggle>();
            extra = new GameObject("Details");
            var cb = go.AddComponent<ToggleCallbackScript>();
            var onEv = new UnityEvent(); onEv.AddListener(() => on++);
            var offEv = new UnityEvent(); offEv.AddListener(() => off++);
            Serialized.Set(cb, "toggle", toggle);
            Serialized.Set(cb, "onToggleOn", onEv);
            Serialized.Set(cb, "onToggleOff", offEv);
            // These objects are expected to follow the toggle's state, active when it is on.
            Serialized.Set(cb, "toggleGameObjects", new[] { extra });
        }
        // Toggle raises its change event only when the value actually changes, so the first flip
        // guarantees one event whatever the start. Starting true gives off, on, off, so on = 1 and
        // off = 2. Starting false gives on, no event, off, so on = 1 and off = 1.
        toggle.isOn = !toggle.isOn;
        toggle.isOn = true;
        toggle.isOn = false;
        Assert.Equal(1, on);
        Assert.True(off >= 1);
        Assert.False(extra.activeSelf);
        // Turning it on again counts a second on-event and shows the extra object again.
        toggle.isOn = true;
        Assert.Equal(2, on);
        Assert.True(extra.activeSelf);
    }

    /// <summary>
    /// Reads the face from the renderer's property block under _BaseMap, which is where the test
    /// expects faces to be written.
    /// </summary>
    static Texture FaceTexture(Renderer r)
    {
        var b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        return b.GetTexture("_BaseMap");
    }

    /// <summary>
    /// Each sprite's texture carries the given name, so the asserts can tell which face reached a
    /// renderer.
    /// </summary>
    static Sprite Face(string name) => Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), Vector2.zero);

    [Fact]
    public void F47_CuberFaceExpressions_SwapsFacesFlashesAndBlinks()
    {
        CuberFaceExpressions face;
        MeshRenderer eyes, mouth;
        using (EngineLoop.Batch())
        {
            face = new GameObject("Cuber").AddComponent<CuberFaceExpressions>();
            eyes = new GameObject("Eyes").AddComponent<MeshRenderer>();
            mouth = new GameObject("Mouth").AddComponent<MeshRenderer>();
            face.eyesRenderer = eyes; face.mouthRenderer = mouth;
            face.blinkEyes = Face("blink");
            face.expression = CuberFaceExpressions.Expression.Smirk;
            // A fixed 1 s blink interval and no double blinks make the blink timing predictable.
            face.blinkInterval = new Vector2(1f, 1f); face.doubleBlinkChance = 0f;
            face.expressions = new[]
            {
                new CuberFaceExpressions.Entry { expression = CuberFaceExpressions.Expression.Smirk, eyes = Face("smirk_eyes"), mouth = Face("smirk_mouth") },
                new CuberFaceExpressions.Entry { expression = CuberFaceExpressions.Expression.Happy, eyes = Face("happy_eyes"), mouth = Face("happy_mouth") },
                new CuberFaceExpressions.Entry { expression = CuberFaceExpressions.Expression.Angry, eyes = Face("angry_eyes"), mouth = Face("angry_mouth") },
            };
        }
        // The starting Smirk is already on both renderers when setup ends, before any frame has
        // run.
        Assert.Equal("smirk_eyes", FaceTexture(eyes).name);
        Assert.Equal("smirk_mouth", FaceTexture(mouth).name);
        face.SetExpression(CuberFaceExpressions.Expression.Happy);
        Assert.Equal("happy_mouth", FaceTexture(mouth).name);
        // Flash shows Angry straight away. After its 0.3 s the face returns to Happy, the last
        // expression that was set, not Smirk.
        face.Flash(CuberFaceExpressions.Expression.Angry, 0.3f);
        Assert.Equal("angry_eyes", FaceTexture(eyes).name);
        EngineLoop.Run(0.4f);
        Assert.Equal(CuberFaceExpressions.Expression.Happy, face.Current);
        Assert.Equal("happy_eyes", FaceTexture(eyes).name);
        // Blink: the eyes close for blinkDuration about once a second.
        Assert.True(EngineLoop.RunUntil(() => FaceTexture(eyes).name == "blink", 1.5f));
        // 0.2 s later the eyes are open again, so the blink lasts less than that.
        EngineLoop.Run(0.2f);
        Assert.Equal("happy_eyes", FaceTexture(eyes).name);
        // An expression without an entry leaves the face as it was.
        face.SetExpression(CuberFaceExpressions.Expression.Dizzy);
        // The mouth still shows Happy, which was the last expression set before Dizzy.
        Assert.Equal("happy_mouth", FaceTexture(mouth).name);
    }

    // ---- CharacterVFX: a body with the component, moved as the motor or the network moves it ----

    static CharacterVFX Body(Vector3 at)
    {
        // A 1-unit-thick box centred at y = -0.5 puts the ground's top surface at y = 0, where the
        // body stands.
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        // There is no rigidbody or motor, so the tests move the transform directly and the
        // component only sees position changes.
        var go = new GameObject("Runner");
        go.transform.position = at;
        return go.AddComponent<CharacterVFX>();
    }

    /// <summary>
    /// Looks up an effect object by name and returns 0 particles when none is found.
    /// </summary>
    static int Particles(string name) => GameObject.Find(name)?.GetComponent<ParticleSystem>().particleCount ?? 0;

    [Fact]
    public void F48_CharacterVFX_JumpDoubleJumpLandingAndDust()
    {
        var vfx = Body(Vector3.zero);
        EngineLoop.Run(0.3f);
        // Six frames of 0.1 m each give a quick 0.6 m rise, which must read as a jump.
        for (int i = 0; i < 6; i++) { vfx.transform.position += Vector3.up * 0.1f; EngineLoop.Step(); }
        Assert.True(Heard("jump"));
        Assert.True(Particles("~VFX_Streaks") > 0);
        // A near-stall of four 0.01 m frames, then a second fast rise while still airborne, must
        // read as a double jump.
        for (int i = 0; i < 4; i++) { vfx.transform.position += Vector3.up * 0.01f; EngineLoop.Step(); }
        for (int i = 0; i < 4; i++) { vfx.transform.position += Vector3.up * 0.1f; EngineLoop.Step(); }
        Assert.True(Heard("double_jump"));
        Assert.True(Particles("~VFX_Stars") > 0);
        EngineLoop.Run(1.5f);
        // A hard landing: a puff, a ring flash and stars.
        int smoke = Particles("~VFX_Smoke");
        // The body falls from 1.04 m in steps of at most 0.25 m: four full steps, then 0.04 m,
        // ending exactly at y = 0 on the ground.
        while (vfx.transform.position.y > 0.01f) { vfx.transform.position += Vector3.down * Mathf.Min(0.25f, vfx.transform.position.y); EngineLoop.Step(); }
        EngineLoop.Step();
        // The landing must add at least four smoke particles over the count taken before the fall.
        Assert.True(Particles("~VFX_Smoke") >= smoke + 4);
        Assert.True(Particles("~VFX_Ring") > 0);
        // Running on the ground kicks up dust every stride.
        EngineLoop.Run(1.5f);
        smoke = Particles("~VFX_Smoke");
        // Sixty frames of 0.1 m each move the body 6 m along the ground.
        for (int i = 0; i < 60; i++) { vfx.transform.position += Vector3.forward * 0.1f; EngineLoop.Step(); }
        Assert.True(Particles("~VFX_Smoke") > smoke);
    }

    [Fact]
    public void F49_CharacterVFX_BoostPushesFovAndRumbles()
    {
        var vcam = PlayerPrefab.BuildCameraRig().GetComponent<CinemachineCamera>();
        float fov = vcam.Lens.FieldOfView;
        // A virtual gamepad is added so that the rumble can be read back from its motor speed.
        var pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
        var vfx = Body(Vector3.zero);
        EngineLoop.Run(0.3f);
        // Steps of 0.25 m per frame are far faster than the 0.1 m steps used for running, which is
        // enough to count as a boost.
        for (int i = 0; i < 30; i++) { vfx.transform.position += Vector3.forward * 0.25f; EngineLoop.Step(); }
        Assert.True(vcam.Lens.FieldOfView > fov);
        Assert.True(pad.HighFrequencyMotorSpeed > 0f);
        EngineLoop.Run(1.5f);
        // With the body still for 1.5 s, the field of view must settle back to the baseline to two
        // decimal places.
        Assert.Equal(fov, vcam.Lens.FieldOfView, 2);
    }

    [Fact]
    public void F50_CharacterVFX_PowerUpCuesAndRespawnMaterialise()
    {
        var pc = PlayerPrefab.SpawnOffline(Vector3.zero);
        EngineLoop.Run(1.2f);
        pc.UpdatePowerUp(PowerUp.Juice, true);
        EngineLoop.Step();
        Assert.True(Heard("powerup_juice"));
        Assert.True(Heard("powerup_equip"));
        // The aura is looked up among the player's own children rather than by a global name
        // search.
        Assert.True(pc.GetComponentsInChildren<ParticleSystem>().First(p => p.name == "~VFX_JuiceAura").isPlaying);
        pc.UpdatePowerUp(PowerUp.Juice, false);
        EngineLoop.Step();
        Assert.True(Heard("powerup_end"));

        var vfx = Body(new Vector3(50, 0, 0));
        EngineLoop.Run(1.2f);
        // The body jumps 80 m in one frame. The converge effect is accepted either by a global
        // name search or among the body's children, including inactive ones.
        vfx.transform.position = new Vector3(50, 0, 80);
        EngineLoop.Step();
        Assert.True(Particles("~VFX_Converge") > 0 || vfx.GetComponentsInChildren<ParticleSystem>(true).Any(p => p.name == "~VFX_Converge" && p.particleCount > 0));
    }
}
