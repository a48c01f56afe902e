// Area C (HUD and match rules, part 2): the HUD's elements and legacy read-outs, the popups, Save or Risk,
// objectives, route progress and spawn markers on the Map_2 scene as the Player builds it.
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class C_HudTests : CMatchTest
{
    /// <summary>
    /// Searches every UI root in turn and returns the first element of type T with that name, or
    /// null when no root holds one, so a test finds an element whichever panel it sits on.
    /// </summary>
    static T Q<T>(string name) where T : VisualElement => UIText.Roots.Select(r => r.Q<T>(name)).FirstOrDefault(e => e != null);
    /// <summary>
    /// Counts the recorded paint operations of the element whose text starts with op, so "stroke"
    /// matches every stroke call; the tests step the engine loop after each change before counting.
    /// </summary>
    static int Count(VisualElement e, string op) => UIText.PaintOps(e).Count(o => o.StartsWith(op));

    /// <summary>
    /// Checks that the waypoint ring paints a closed band of opaque vertices and that its rotate
    /// style advances with time.
    /// </summary>
    [Fact]
    public void C62_WaypointRing_PaintsItsMaskedBandAndSpinsWithTime()
    {
        StartMap();
        // Half a second lets the HUD build and the ring paint before it is queried.
        EngineLoop.Run(0.5f);
        // The ring is picked by its class rather than by name; First throws when no ring carries
        // the class, so a missing ring fails the test here.
        var ring = UIText.Roots.SelectMany(r => r.Query<WaypointRing>().ToList()).First(r => r.ClassListContains("hud-waypoint__ring"));
        var painted = UIText.Painted(ring);
        Assert.Equal(130, painted.Count);                        // 65 inner/outer pairs, closing on itself
        // With 130 vertices in 65 pairs, pair 64 starts at index 128; its inner vertex lying on
        // vertex 0 shows the band ends where it began.
        Assert.True(Vector3.Distance(painted[0].position, painted[128].position) < 0.01f);
        Assert.All(painted, v => Assert.Equal(255, v.tint.a));   // opaque; the mask alone shapes it
        float a = ring.style.rotate.value.angle.ToDegrees();
        EngineLoop.Run(0.5f);
        float b = ring.style.rotate.value.angle.ToDegrees();
        // Worked example: 0.5 s at half a turn a second is a quarter turn, 90°. Mathf.Repeat maps
        // the difference into 0–360, so a read-out that wraps from 350° to 80° still gives 90
        // rather than -270. The 80–100 window allows for frame timing.
        Assert.InRange(Mathf.Repeat(b - a, 360f), 80f, 100f);    // 0.5 turns a second
    }

    /// <summary>
    /// Checks that the HUD's voice icon starts muted with its slash drawn, lets presses through to
    /// the Voice button, and loses the slash once unmuted.
    /// </summary>
    [Fact]
    public void C22_VoiceIcon_TheHudsMicIsDrawnMutedWithItsSlashUntilLive()
    {
        StartMap();
        var icon = Q<VoiceIcon>("VoiceIcon");
        Assert.True(icon.Muted);                                 // no live voice: HudScreen draws it muted
        Assert.Equal(PickingMode.Ignore, icon.pickingMode);      // the Voice button keeps the presses
        // Removing hud-square--gone shows the Voice button, and the fixed 40 by 40 size gives the
        // icon a box to paint in before the stroke count is checked.
        Q<Button>("Voice").RemoveFromClassList("hud-square--gone");
        icon.style.width = 40; icon.style.height = 40;
        EngineLoop.Step();
        Assert.Equal(1, Count(icon, "fill"));
        Assert.Equal(3, Count(icon, "stroke"));                  // cradle, stand and the slash
        icon.Muted = false;
        EngineLoop.Step();
        // Unmuting leaves one stroke fewer, the slash, while the other two strokes remain.
        Assert.Equal(2, Count(icon, "stroke"));
    }

    /// <summary>
    /// Checks that HexFrame traces a hexagon path, fills and strokes it, and draws neither once the
    /// stroke is wider than its box.
    /// </summary>
    [Fact]
    public void C61_HexFrame_DrawsAnInsetHexagonFilledAndStroked()
    {
        StartMap();
        var hex = new HexFrame { StrokeWidth = 4f };
        hex.style.position = Position.Absolute;
        hex.style.width = 100; hex.style.height = 120;
        // The frame is added to the Waypoints container so that it sits on a live panel and gets
        // painted on the next step.
        Q<VisualElement>("Waypoints").Add(hex);
        EngineLoop.Step();
        var ops = UIText.PaintOps(hex);
        // One move and five lines make the six corners of the hexagon; the path is then filled
        // once and stroked once.
        Assert.Equal(1, Count(hex, "move"));
        Assert.Equal(5, Count(hex, "line"));
        Assert.Equal(1, Count(hex, "fill"));
        Assert.Equal(1, Count(hex, "stroke"));
        // The move is expected as the second operation, and its x of 50 is half the 100 width, the
        // centre of the top edge.
        Assert.Contains("move (50.00, ", ops[1]);                // the top point, centred
        // A stroke wider than the box draws nothing.
        hex.StrokeWidth = 200f;
        EngineLoop.Step();
        // With a stroke of 200 against a 100 by 120 box, no fill or stroke is recorded at all.
        Assert.DoesNotContain(UIText.PaintOps(hex), o => o.StartsWith("stroke") || o.StartsWith("fill"));
    }

    /// <summary>
    /// Checks that the stamina ring always strokes its seven track arcs and adds fill strokes only
    /// as far as its value reaches.
    /// </summary>
    [Fact]
    public void C60_RadialFill_StaminaRingFillsSegmentsAsFarAsItsValue()
    {
        StartMap();
        // A short run lets the HUD build the ring at its starting value of 1.
        EngineLoop.Run(0.2f);
        var ring = Q<RadialFill>("StaminaRing");
        Assert.Equal(1f, ring.Value);
        Assert.Equal(14, Count(ring, "stroke"));                 // 7 track arcs and 7 fills
        ring.Value = 0.5f;
        EngineLoop.Step();
        // Worked example: 0.5 of seven segments is 3.5, so three segments fill whole and the
        // fourth fills in part, giving four fill strokes on top of the seven tracks.
        Assert.Equal(7 + 4, Count(ring, "stroke"));              // the 4th segment filled in part
        ring.Value = 0f;
        EngineLoop.Step();
        // At zero only the seven track arcs are stroked.
        Assert.Equal(7, Count(ring, "stroke"));
    }

    /// <summary>
    /// Checks that stepping onto the summit deck shows its title, that the title clears after a few
    /// seconds, and that it is not shown again on a later entry.
    /// </summary>
    [Fact]
    public void C59_AreaTitle_ToastsTheAreaNameOnceOnEntering()
    {
        StartMap();
        Put(new Vector3(5f, 3.05f, 34f));
        // The wait ends either when a toast label exists or when the title text appears anywhere
        // in the UI dump; the next line then requires the title itself.
        Until(() => Text("Toasts") != null || UIText.Dump().Contains("SUMMIT DECK"));
        Assert.Contains("SUMMIT DECK", UIText.Dump());
        EngineLoop.Run(3.5f);
        Assert.DoesNotContain("SUMMIT DECK", UIText.Dump());
        // Stepping down to the ground and back onto the deck tests the shown-once rule: a second
        // entry within a second must not bring the title back.
        Put(new Vector3(5f, 0.05f, 10f));
        EngineLoop.Run(0.5f);
        Put(new Vector3(5f, 3.05f, 34f));
        EngineLoop.Run(1f);
        Assert.DoesNotContain("SUMMIT DECK", UIText.Dump());
    }

    /// <summary>
    /// Checks the team spawn registry: lookup by team and slot, by index in team-then-slot order,
    /// and fallback to a team's lowest remaining slot.
    /// </summary>
    [Fact]
    public void C58_TeamSpawnPoint_FindsTheMapsMarkersByTeamAndSlot()
    {
        StartMap();
        // Ten markers are registered on the map.
        Assert.Equal(10, TeamSpawnPoint.All.Count);
        var t1s2 = TeamSpawnPoint.Find(1, 2);
        Assert.Equal("Spawn T1:2", t1s2.name);
        Assert.Equal("Spawn T0:0", TeamSpawnPoint.Nth(0).name);
        // Index 0 is team 0's slot 0 and index 5 is team 1's slot 0, so team 0 fills indices 0 to
        // 4.
        Assert.Equal("Spawn T1:0", TeamSpawnPoint.Nth(5).name);
        // An index past the end gives null rather than throwing.
        Assert.Null(TeamSpawnPoint.Nth(10));
        Assert.Equal("Spawn T1:0", TeamSpawnPoint.AnyForTeam(1).name);
        // A disabled marker leaves the registry; the team's lowest free slot is used instead.
        TeamSpawnPoint.Find(1, 0).gameObject.SetActive(false);
        Assert.Null(TeamSpawnPoint.Find(1, 0));
        Assert.Equal("Spawn T1:1", TeamSpawnPoint.AnyForTeam(1).name);
        // A team with no markers gives null.
        Assert.Null(TeamSpawnPoint.AnyForTeam(3));
    }

    /// <summary>
    /// Checks that HeightUI sets its bar's fill from the runner's height, full at the summit and
    /// partly filled on the steps.
    /// </summary>
    [Fact]
    public void C55_HeightUI_FillsTheBarWithTheRunnersHeight()
    {
        StartMap();
        // The component is built by hand here, with a plain Image wired straight into its
        // heightFillBar field.
        var go = new GameObject("HeightUI");
        var bar = go.AddComponent<UnityEngine.UI.Image>();
        go.AddComponent<HeightUI>().heightFillBar = bar;
        Put(new Vector3(0f, MatchScene.SummitHeight + 0.05f, 40f));
        EngineLoop.Run(0.3f);
        Assert.InRange(bar.fillAmount, 0.95f, 1.05f);
        Put(new Vector3(0f, 1.85f, 28.5f));                      // the 6th step, 1.8 m up
        EngineLoop.Run(0.3f);
        // The 0.55–0.65 window matches 1.8 m against a summit about 3 m up, the 3m the outcome
        // card reports: 1.8 / 3 = 0.6.
        Assert.InRange(bar.fillAmount, 0.55f, 0.65f);
    }

    /// <summary>
    /// Checks that CoinCounterUI shows the coin count, scales its target up on a change, runs that
    /// punch in unscaled time, and stops listening once disabled.
    /// </summary>
    [Fact]
    public void C56_CoinCounterUI_ShowsTheCountAndPunchesOnChange()
    {
        StartMap();
        var go = new GameObject("CoinCounter", typeof(RectTransform));
        // The object is kept inactive until both serialized fields are set, because Unity runs a
        // component's Awake and OnEnable only when its object becomes active, so the counter
        // starts with its references in place.
        go.SetActive(false);
        var text = go.AddComponent<TMPro.TextMeshProUGUI>();
        var ui = go.AddComponent<CoinCounterUI>();
        Serialized.Set(ui, "countText", text);
        Serialized.Set(ui, "punchTarget", go.GetComponent<RectTransform>());
        go.SetActive(true);
        // Enabling the counter writes the current count straight away.
        Assert.Equal("0", text.text);
        Put(new Vector3(0f, 0.05f, 3f));                         // onto the first coin
        Until(() => text.text == "1");
        EngineLoop.Step();
        // One step after the change, the punch has scaled the target above 1.1.
        Assert.True(go.transform.localScale.x > 1.1f);
        Time.timeScale = 0f;                                     // the punch runs in real time
        EngineLoop.Run(0.3f);
        // The punch still ends with the game clock stopped, returning the scale to 1 within three
        // decimals.
        Assert.Equal(1f, go.transform.localScale.x, 3);
        // Time scale is restored so the steps that follow do not run frozen.
        Time.timeScale = 1f;
        go.SetActive(false);
        CoinTracker.Add(1);
        Assert.Equal("1", text.text);                            // a disabled counter no longer listens
    }

    /// <summary>
    /// Checks that the checkpoint waypoint marker fades in and shows a whole-metre distance that
    /// changes as the runner moves.
    /// </summary>
    [Fact]
    public void C54_HudWaypoints_MarksTheNextCheckpointWithItsDistance()
    {
        StartMap();
        // 0.6 s gives the marker time to fade in past 0.9 opacity.
        EngineLoop.Run(0.6f);
        var marker = UIText.Roots.SelectMany(r => r.Query<VisualElement>(className: "hud-waypoint--checkpoint").ToList()).First();
        Assert.True(marker.resolvedStyle.opacity > 0.9f);
        var distance = marker.Q<Label>(className: "hud-waypoint__distance");
        Assert.Matches(@"^\d+ m$", distance.text);
        // The number before the space is parsed so it can be compared after the move; only a
        // change is required, not its direction.
        int before = int.Parse(distance.text.Split(' ')[0]);
        Put(new Vector3(0f, 0.05f, 12f));                        // past the start line: the next beacon is ahead
        EngineLoop.Run(0.5f);
        Assert.NotEqual(before, int.Parse(distance.text.Split(' ')[0]));
    }

    /// <summary>
    /// Checks that a respawn hides the body and turns off Jump while the presentation plays, shows
    /// the body again before it ends, and gives input back when it ends.
    /// </summary>
    [Fact]
    public void C53_RespawnPresentation_HidesTheBodyAndGatesInputWhileItPlays()
    {
        StartMap();
        var fx = Runner.GetComponent<RespawnPresentation>();
        var jump = PlayerPrefab.Actions.FindAction("Jump");
        // The body is every renderer on the CharacterMesh layer, including those on inactive
        // children.
        var body = Runner.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.layer == LayerMask.NameToLayer("CharacterMesh")).ToList();
        Assert.True(jump.enabled);
        Put(new Vector3(0f, -80f, 0f));                          // a fall into open air
        Until(() => fx.IsPlaying);
        Assert.False(jump.enabled);
        Assert.All(body, r => Assert.False(r.enabled));
        // The body comes back while the presentation is still playing, so input stays gated for
        // longer than the body stays hidden.
        Until(() => body.All(r => r.enabled));
        Assert.True(fx.IsPlaying);
        Until(() => !fx.IsPlaying);
        Assert.True(jump.enabled);
        // The runner has been placed back on the map and is no longer left at the fall point 80 m
        // down.
        Assert.True(Runner.transform.position.y > -1f);
    }

    /// <summary>
    /// Checks that the pause popup reads out the run's live stats and that Quit followed by Stay
    /// leads back to the pause panel, from which Resume returns to the HUD.
    /// </summary>
    [Fact]
    public void C51_PausePopup_ShowsLiveStatsAndResumes()
    {
        StartMap();
        // Standing on the first coin gives a known count of 1 for the Coins read-out.
        Put(new Vector3(0f, 0.05f, 3f));
        Until(() => MatchSession.CoinsCollected == 1);
        Assert.True(UIText.Click("Pause"));
        // The popup's labels can fill after it opens, so the wait includes the Coins label.
        Until(() => Popup == "Pause" && Text("Coins") != null);
        Assert.Equal($"1/{MatchSession.CoinsOnRoute}", Text("Coins"));
        Assert.Equal("0", Text("Falls"));
        Assert.Matches(@"^\d\d:\d\d$", Text("Time"));
        Assert.EndsWith(" FT", Text("Altitude"));
        // Until keeps trying the click until Quit is on screen and accepts it.
        Until(() => UIText.Click("Quit"));
        Until(() => Popup == "LeaveMatch");
        Until(() => UIText.Click("Stay"));                       // from the pause panel: back to it
        Until(() => Popup == "Pause");
        Until(() => UIText.Click("Resume"));
        Until(() => Popup == null);
        Assert.Equal("Hud", Current);
    }

    /// <summary>
    /// Checks that the Save-or-Risk card's timer ring drains while its countdown read-out falls,
    /// and that Risk closes the card with the risk armed.
    /// </summary>
    [Fact]
    public void C50_SaveOrRiskPopup_CountsDownAndTakesTheRisk()
    {
        StartMap();
        Put(new Vector3(0f, 0.05f, 16f));                        // the first Save-or-Risk checkpoint
        Until(() => Popup == "SaveOrRisk");
        var ring = Q<RadialFill>("TimerRing");
        float v0 = ring.Value;
        EngineLoop.Run(1.5f);
        // The ring's value after 1.5 s must be below its value on opening.
        Assert.True(ring.Value < v0);
        Assert.Equal("4", Text("TimerValue"));
        Assert.True(UIText.Click("Risk"));
        Until(() => Popup == null);
        Assert.True(SaveOrRisk.Armed);
    }

    /// <summary>
    /// Checks that a risk taken at the first checkpoint pays at least the offered 20 coins when the
    /// next checkpoint is reached, mirrored in the coin service's risk bonus.
    /// </summary>
    [Fact]
    public void C48_SaveOrRisk_RiskPaysAtTheNextCheckpoint()
    {
        StartMap();
        Put(new Vector3(0f, 0.05f, 16f));
        Until(() => Popup == "SaveOrRisk");
        Assert.Equal(20, SaveOrRisk.NextRiskCoins);
        // Choose(false) takes the risk, as the armed payout at the next checkpoint shows.
        SaveOrRisk.Choose(false);
        // This point, at summit height and z 36, is the next checkpoint.
        Put(new Vector3(0f, MatchScene.SummitHeight + 0.05f, 36f));
        Until(() => SaveOrRisk.CoinsEarned > 0);
        Assert.True(SaveOrRisk.CoinsEarned >= 20);
        Assert.Equal(SaveOrRisk.CoinsEarned, MatchCoinsService.RiskBonus);
        Assert.Equal(1, SaveOrRisk.Streak);
    }

    /// <summary>
    /// Checks that race progress is measured along the route's legs, not as a straight distance: 0
    /// at the start line, negative behind it.
    /// </summary>
    [Fact]
    public void C47_RaceProgress_MeasuresAlongTheRouteToTheGoal()
    {
        StartMap();
        Assert.Equal(-2f, RaceProgress.Of(MatchScene.SpawnPosition), 2);   // behind the start line
        // The x offset of 1 does not count, so a point 8 m past the line reads exactly 8.
        Assert.Equal(8f, RaceProgress.Of(new Vector3(1f, 0f, 8f)), 2);
        // The third leg's end is the 16 m of flat to z 16 plus the length of the climb, which
        // rises SummitHeight over 20 m to z 36.
        float third = 16f + new Vector3(0f, MatchScene.SummitHeight, 20f).magnitude;
        Assert.Equal(third, RaceProgress.Of(new Vector3(0f, MatchScene.SummitHeight, 36f)), 2);
        // Worked example: the last leg goes 1 m up and 8 m forward from the summit point, adding
        // √65 ≈ 8.06 to the third leg's total.
        Assert.Equal(third + new Vector3(0f, 1f, 8f).magnitude, RaceProgress.Of(MatchScene.GoalPosition + Vector3.up), 2);
    }

    /// <summary>
    /// Checks the map's three objectives: the coin goal completes on its eighth coin and pays 15,
    /// and finishing completes the other two for a total bonus of 60.
    /// </summary>
    [Fact]
    public void C42_MatchObjectives_JudgesTheMapsObjectivesAndTheBonus()
    {
        StartMap();
        Assert.Equal(3, MatchObjectives.Count);
        Assert.Equal("0/8", MatchObjectives.ValueOf(1));
        Assert.Equal("02:00", MatchObjectives.ValueOf(2));
        // Eight coins meet the 0/8 target.
        for (int i = 0; i < 8; i++) CoinTracker.Add(1);
        EngineLoop.Step();
        Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(1));
        Assert.Equal(15, MatchObjectives.BonusEarned);
        Assert.Equal(15, MatchCoinsService.ObjectiveBonus);
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => MatchSession.IsOver);
        EngineLoop.Step();
        Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(0));
        Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(2));
        // Worked example: 60 in total less the 15 coin bonus leaves 45 shared by the finish and
        // clock objectives.
        Assert.Equal(60, MatchObjectives.BonusEarned);
    }
    /// <summary>
    /// Checks that a fall clears an armed risk without paying it and sends the runner back to the
    /// start, and that a second risk in a row pays at the streak rate on the win.
    /// </summary>
    [Fact]
    public void C48_SaveOrRisk_AFallLosesTheArmedRiskAndTheSummitPaysItAtTheStreakRate()
    {
        StartMap();
        int lost = 0;                                            // (the card's Risk button, not the HUD's Risk read-out)
        // The RiskLost handler counts how many times the event fires.
        SaveOrRisk.RiskLost += _ => lost++;
        Put(new Vector3(0f, 0.05f, 16f));
        // Until keeps trying until the card is up and its Risk button accepts the click.
        Until(() => Popup == "SaveOrRisk" && UIText.Click(Q<Button>("Risk")));
        Put(new Vector3(0f, -80f, 0f));                          // the risk is lost to a fall
        Until(() => lost == 1);
        Assert.False(SaveOrRisk.Armed);
        Assert.Equal(0, SaveOrRisk.CoinsEarned);
        Assert.True(Runner.transform.position.z < 5f);          // back to the start line: the risked point was never saved
        // Risk twice in a row: the second pays at the summit on the win, at 1.5x.
        Put(new Vector3(0f, 0.05f, 16f));
        Until(() => Popup == "SaveOrRisk" && UIText.Click(Q<Button>("Risk")));
        Put(new Vector3(0f, MatchScene.SummitHeight + 0.05f, 36f));
        // The summit checkpoint offers the card again; taking that risk as well makes the streak.
        Until(() => Popup == "SaveOrRisk" && UIText.Click(Q<Button>("Risk")));
        // Reaching the summit pays the first risk, raising the streak to 1 and closing the card.
        Until(() => SaveOrRisk.Streak == 1 && Popup == null);
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => MatchSession.IsOver && SaveOrRisk.Streak == 2);
        Assert.True(SaveOrRisk.LastPayout.Coins >= 30);
        // Worked example: the second payout of at least 30 is 20 at 1.5×, and with the first
        // payout of at least 20 the total is at least 50.
        Assert.True(SaveOrRisk.CoinsEarned >= 50);
        Assert.Equal(SaveOrRisk.CoinsEarned, MatchCoinsService.RiskBonus);
    }

    /// <summary>
    /// Checks that with a custom objective set, the clock fails FinishWithin when it runs out, a
    /// fall fails NoFalls, and the match end fails the objective still open, so no bonus is earned.
    /// </summary>
    [Fact]
    public void C42_MatchObjectives_TheClockAFallAndTheEndFailOpenObjectives()
    {
        var set = ScriptableObject.CreateInstance<MatchObjectiveSet>();
        set.objectives = new System.Collections.Generic.List<MatchObjective>
        {
            new MatchObjective { type = MatchObjectiveType.FinishWithin, target = 1, reward = 5 },
            new MatchObjective { type = MatchObjectiveType.NoFalls, reward = 10 },
            new MatchObjective { type = MatchObjectiveType.ReachCheckpoint, target = 3, reward = 7 },
        };
        // The set is registered under Map2_Objectives before StartMap so the map loads it in place
        // of its own.
        Resources.Registered["Map2_Objectives"] = () => set;
        StartMap();
        // A FinishWithin target of 1 reads as one second on the clock.
        Assert.Equal("00:01", MatchObjectives.ValueOf(0));
        EngineLoop.Run(1.5f);
        Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(0));
        // Once failed, the clock read-out stays at zero rather than going negative.
        Assert.Equal("00:00", MatchObjectives.ValueOf(0));
        Assert.Equal(MatchObjectiveState.Open, MatchObjectives.StateOf(1));
        Put(new Vector3(0f, -80f, 0f));
        Until(() => MatchSession.Falls == 1);
        EngineLoop.Step();
        Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(1));
        // A fall leaves ReachCheckpoint open; only the end of the match can fail it.
        Assert.Equal(MatchObjectiveState.Open, MatchObjectives.StateOf(2));
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => MatchSession.IsOver);
        EngineLoop.Step();
        Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(2));
        // All three failed, so none of the rewards 5, 10 or 7 is counted.
        Assert.Equal(0, MatchObjectives.BonusEarned);
    }
    /// <summary>
    /// Checks that a checkpoint marker behind the camera is pinned inside the playfield's margins
    /// and shows its edge arrow.
    /// </summary>
    [Fact]
    public void C54_HudWaypoints_ACheckpointBehindTheCameraIsPinnedToTheEdgeWithAnArrow()
    {
        StartMap();
        EngineLoop.Run(0.6f);
        var marker = UIText.Roots.SelectMany(r => r.Query<VisualElement>(className: "hud-waypoint--checkpoint").ToList()).First();
        var arrow = marker.Q(className: "hud-waypoint__arrow");
        Put(new Vector3(0f, 2.15f, 29.5f));                      // up the steps, past the next beacon without touching it
        EngineLoop.Run(1f);
        Assert.Equal(DisplayStyle.Flex, arrow.resolvedStyle.display);
        var at = marker.style.translate.value;
        float w = marker.parent.layout.width, h = marker.parent.layout.height;
        // The bounds are 480 from the left and 350 from the right, then 260 from the top and 284
        // from the bottom, each widened by half a unit for rounding.
        Assert.InRange(at.x.value, 480f - 0.5f, w - 350f + 0.5f); // inside the playfield's margins
        Assert.InRange(at.y.value, 260f - 0.5f, h - 284f + 0.5f);
    }
}
