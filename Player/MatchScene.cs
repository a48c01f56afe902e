// Builds scene objects as the Unity player would load them; see Scenes.cs.
// "Map_2": the match map as the match flow needs it — the camera rig, the GameManager (height range), team spawn
// points, the route (BeaconNavigator + BeaconCheckpoints over a chain of NavBeacons: the start line, then two
// checkpoints that ask Save or Risk), coins along it, the summit goal (VPlatformGoal), an AreaTitle over the
// summit, the intro fly-over (MatchIntroCutscene), the server's match objects (MatchGoalArbiter, MatchLifecycle on
// one scene NetworkIdentity), the match's chat (MatchChat on a scene NetworkIdentity of its own), and the match
// overlay: MatchUI on its PanelRenderer (Assets/UI/Match.uxml) with its screens (Hud, Victory, SummitLost,
// MatchResults, Setting) and popups (Message, Pause, LeaveMatch, ReportPlayer, SaveOrRisk) as children, each from its
// own view. Its objectives and Save-or-Risk rules are Resources assets.
// Solo practice (no network running) places the runner itself at team 0's spawn, as the scene's own runner drives
// itself locally; online the network manager spawns the runners at the same points.
using Kart.Matches;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public static partial class MatchScene
{
    public const float SummitHeight = 3f;
    public static readonly Vector3 SpawnPosition = new Vector3(0f, 0f, -2f);
    public static readonly Vector3 GoalPosition = new Vector3(0f, SummitHeight, 44f);

    public static void Build()
    {
        PlayerPrefab.BuildCameraRig();
        new GameObject("Sun").AddComponent<Light>().type = LightType.Directional;

        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        gm.minimumHeight = 0f;
        gm.maximumHeight = SummitHeight;

        BuildGround();
        for (int team = 0; team < 2; team++)
            for (int slot = 0; slot < 5; slot++)
            {
                var sp = new GameObject($"Spawn T{team}:{slot}").AddComponent<TeamSpawnPoint>();
                sp.teamId = team;
                sp.slot = slot;
                sp.transform.position = SpawnPosition + new Vector3((team == 0 ? -1f : 1f) * (1.5f + slot * 1.5f), 0f, 0f);
            }

        BuildRoute();
        BuildCoins();

        var goal = new GameObject("SummitGoal");
        goal.transform.position = GoalPosition + Vector3.up;
        var goalBox = goal.AddComponent<BoxCollider>();
        goalBox.isTrigger = true;
        goalBox.size = new Vector3(8f, 2f, 4f);
        goal.AddComponent<VPlatformGoal>();

        var title = new GameObject("AreaTitle").AddComponent<AreaTitle>();
        title.title = "SUMMIT DECK";
        title.area = new Bounds(new Vector3(0f, SummitHeight + 1f, 40f), new Vector3(12f, 4f, 20f));

        var introGo = new GameObject("MatchIntro");
        var intro = introGo.AddComponent<MatchIntroCutscene>();
        var introCam = new GameObject("IntroCamera").AddComponent<Camera>();
        introCam.transform.SetParent(introGo.transform, false);
        var shots = new Transform[2];
        for (int i = 0; i < shots.Length; i++)
        {
            shots[i] = new GameObject("Shot" + i).transform;
            shots[i].SetParent(introGo.transform, false);
            shots[i].position = i == 0 ? new Vector3(0f, 12f, 50f) : new Vector3(0f, 4f, -10f);
            shots[i].LookAt(i == 0 ? GoalPosition : SpawnPosition);
        }
        Serialized.Set(intro, "introCamera", introCam);
        Serialized.Set(intro, "shots", shots);
        Serialized.Set(intro, "shotSeconds", 1.5f);
        Serialized.Set(intro, "startDelay", 0.3f);

        var authority = new GameObject("MatchAuthority");
        authority.AddComponent<NetworkIdentity>();
        authority.AddComponent<MatchGoalArbiter>();
        authority.AddComponent<MatchLifecycle>();

        new GameObject("MatchChat", typeof(NetworkIdentity)).AddComponent<MatchChat>();

        BuildMatchUI();

        // Solo: the map's own runner, driven locally (no network is running).
        if (!NetworkServer.active && !NetworkClient.active) PlayerPrefab.SpawnOffline(SpawnPosition);
    }

    static void BuildGround()
    {
        Box("Ground", new Vector3(0f, -0.5f, 8f), new Vector3(20f, 1f, 30f));
        // Steps up to the summit deck, each within the runner's step height.
        for (int i = 0; i < 10; i++)
        {
            float top = (i + 1) * SummitHeight / 10f;
            Box($"Step ({i})", new Vector3(0f, top / 2f, 23.5f + i), new Vector3(8f, top, 1f));
        }
        Box("SummitDeck", new Vector3(0f, SummitHeight / 2f, 40f), new Vector3(16f, SummitHeight, 14f));
    }

    static BoxCollider Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<MeshRenderer>();
        return box;
    }

    // The chain in order: the start line (a plain checkpoint), then two that ask Save or Risk.
    static BeaconNavigator BuildRoute()
    {
        var go = new GameObject("Route");
        var nav = go.AddComponent<BeaconNavigator>();
        var checkpoints = go.AddComponent<BeaconCheckpoints>();
        Serialized.Set(checkpoints, "respawnOffset", 1.5f);
        var points = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 16f), new Vector3(0f, SummitHeight, 36f) };
        var chain = new NavBeacon[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            var b = new GameObject($"Beacon ({(points.Length - i) * 10})").AddComponent<NavBeacon>();
            b.transform.SetParent(go.transform, false);
            b.transform.position = points[i];
            b.triggerRadius = 2.5f;
            b.offersDecision = i > 0;
            chain[i] = b;
        }
        nav.chain = chain;
        return nav;
    }

    static void BuildCoins()
    {
        var parent = new GameObject("Coins").transform;
        for (int i = 0; i < 10; i++)
        {
            float z = 3f + i * 3.5f;
            float y = z < 23f ? 0f : z < 33f ? (z - 22.5f) * SummitHeight / 10f : SummitHeight;
            var coin = new GameObject($"Coin ({i})");
            coin.transform.SetParent(parent, false);
            coin.transform.position = new Vector3(0f, y + 1f, z);
            coin.AddComponent<SphereCollider>().radius = 0.8f;
            coin.AddComponent<MapCoin>();
        }
    }

    /// <summary>The match overlay: MatchUI on the Match document, its screens and popups as children.</summary>
    public static MatchUI BuildMatchUI()
    {
        var ui = new GameObject("MatchUI");
        ui.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Match");
        var match = ui.AddComponent<MatchUI>();
        Serialized.Set(match, "objectives", Resources.Load<MatchObjectiveSet>("Map2_Objectives"));
        Serialized.Set(match, "saveOrRiskRules", Resources.Load<SaveOrRiskRules>("Map2_SaveOrRisk"));

        var hud = HomeScene.AddScreen<HudScreen>(ui, "Hud");
        var stick = new GameObject("MoveStick");
        stick.transform.SetParent(hud.transform, false);
        var moveStick = stick.AddComponent<UITKOnScreenStick>();
        Serialized.Set(moveStick, "elementName", "MoveZone");
        Serialized.Set(moveStick, "m_ControlPath", "<Gamepad>/leftStick");
        var jump = new GameObject("JumpButton");
        jump.transform.SetParent(hud.transform, false);
        var jumpButton = jump.AddComponent<UITKOnScreenButton>();
        Serialized.Set(jumpButton, "elementName", "Jump");
        Serialized.Set(jumpButton, "m_ControlPath", "<Gamepad>/buttonSouth");

        HomeScene.AddScreen<MatchOutcomeScreen>(ui, "Victory", "Outcome");
        HomeScene.AddScreen<MatchOutcomeScreen>(ui, "SummitLost", "Outcome");
        HomeScene.AddScreen<MatchResultsScreen>(ui, "MatchResults");
        HomeScene.AddScreen<SettingScreen>(ui, "Setting");

        HomeScene.AddPopup<MessagePopup>(ui, "Message");
        HomeScene.AddPopup<PausePopup>(ui, "Pause");
        HomeScene.AddPopup<LeaveMatchPopup>(ui, "LeaveMatch");
        HomeScene.AddPopup<ReportPlayerPopup>(ui, "ReportPlayer");
        HomeScene.AddPopup<SaveOrRiskPopup>(ui, "SaveOrRisk");
        return match;
    }
}
