using Mirror;
using System.Threading.Tasks;
using UnityEngine;

public class HomeManager : MonoBehaviour
{
    // Scene names, set in the Inspector
    public string gameSceneName;
    public string soloSceneName;

    [Tooltip("The main Home UI. Hidden while the login screen is up, shown once there is a session - including on a cold start that is already signed in.")]
    [SerializeField] private GameObject homePanel;

    [Header("Matchmaking panels")]
    [Tooltip("Simple two-slot 1v1 lobby panel. Same online matchmaking as the Matchmaking1v1 panel, just a plainer layout.")]
    [SerializeField] private GameObject lobbyPanel;
    [Tooltip("Panel with the MatchmakingScreen set to 1v1.")]
    [SerializeField] private GameObject matchmaking1v1Panel;
    [Tooltip("Panel with the MatchmakingScreen set to 2v2.")]
    [SerializeField] private GameObject matchmaking2v2Panel;
    [Tooltip("Panel with the MatchmakingScreen set to 5v5.")]
    [SerializeField] private GameObject matchmaking5v5Panel;
    [Tooltip("Panel with the MatchmakingScreen set to Free For All. Its screen must have 'Team less' ticked - FFA seats four individuals, not two teams.")]
    [SerializeField] private GameObject matchmakingFfaPanel;
    [Tooltip("Mode Selection Panel.")]
    [SerializeField] private GameObject modeSelectionPanel;
    [Tooltip("Scene holding the avatar customizer, referenced by name. NOTE: the value serialized in Home.unity overrides this default, so renaming the scene means changing it in the Inspector too - editing this line alone is not enough.")]
    public string avatarSceneName = "AvatarCustomization";
    [Tooltip("Panel with a LeaderboardPanel on it. Like the matchmaking panels, it loads itself when enabled - showing it is all the button does.")]
    [SerializeField] private GameObject leaderboardPanel;

    [Header("Login")]
    [Tooltip("Four-button login screen (Guest/Google Play/Apple/Facebook). Shown before the UI animates in when there is no Laravel session.")]
    [SerializeField] private GameObject loginPanel;

    [Header("Intro animation")]
    [SerializeField] private CanvasGroup buttonsAlpha;
    [SerializeField] private CanvasGroup logo;
    [SerializeField] private float startDelay;
    [SerializeField] private float duration;
    [SerializeField] private RectTransform topBar;

    void Start()
    {
        // Login screen first when there is no session, otherwise straight to Home.
        // The config is reached through the NetworkManager's matchmaking service.
        OnlineConfig cfg = Matchmaker != null ? Matchmaker.Config : null;

        if (cfg == null)
        {
            Debug.LogWarning("HomeManager: no OnlineConfig reachable via the NetworkManager, " +
                "so login state cannot be decided. Showing the login screen.", this);
        }

        // No config means no way to have a session, so it is treated as needing login.
        bool needsLogin = cfg == null || cfg.enableLaravel && !LaravelSession.IsLoggedIn;

        // With no login panel assigned, Home is shown even when login is needed.
        if (needsLogin && loginPanel != null)
        {
            if (homePanel != null)
            {
                homePanel.SetActive(false);
            }
            loginPanel.SetActive(true);
        }
        else
        {
            // Closes the login panel and its forms before Home, so none are left visible behind
            // it.
            CloseAuthPanels();
            ShowHome();

            // Cold start with a cached session: confirm it is still valid server-side.
            if (cfg != null && cfg.enableLaravel)
            {
                // Not awaited: Home shows at once and the check may later swap back to the login
                // screen.
                ValidateSessionAsync(cfg);
            }
        }
    }

    private void CloseAuthPanels()
    {
        if (loginPanel == null)
        {
            return;
        }

        // Whole panel, then its forms.
        loginPanel.SetActive(false);

        LoginScreen screen = loginPanel.GetComponent<LoginScreen>();
        if (screen != null)
        {
            screen.CloseAuthPanels();
        }
    }

    private void ShowHome()
    {
        // The top bar picks its default page after homePanel is switched on.
        if (homePanel != null && !homePanel.activeSelf)
        {
            // Activated before SelectDefault so the top bar's pages exist and are active when the
            // default is picked.
            homePanel.SetActive(true);
        }

        if (topBar != null)
        {
            TopBarNavigation nav = topBar.GetComponent<TopBarNavigation>();
            if (nav != null)
            {
                nav.SelectDefault();
            }
        }

        // Runs on every ShowHome, so a login after start animates the UI in as well.
        AnimateUI();
    }

    private void OnEnable()
    {
        // Paired with OnDisable so a destroyed Home never receives auth callbacks.
        LoginScreen.OnAuthCompleted += HandleAuthCompleted;
    }

    private void OnDisable()
    {
        LoginScreen.OnAuthCompleted -= HandleAuthCompleted;
    }

    private void HandleAuthCompleted()
    {
        // Whichever login path completed, the player is out of the login flow.
        ShowHome();
    }

    /// <summary>
    /// The NetworkManager's matchmaking service, or null when there is no
    /// NetworkManager.
    /// </summary>
    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;

    private async Task ValidateSessionAsync(OnlineConfig config)
    {
        // The API must be configured before the first request.
        LaravelApi.Configure(config);

        try
        {
            MeResponse me = await LaravelApi.GetAsync<MeResponse>("/me");
            // A successful check refreshes the cached user and wallet from the server's answer.
            LaravelSession.UpdateUser(me.User);
            WalletService.Apply(me.Wallet);
        }
        catch (LaravelApiException e) when (e.StatusCode == 401)
        {
            // Recover in place: if this session IS a guest, fetch a fresh one and
            // carry on. A real account, or a failed guest re-login, goes to login.
            if (LaravelSession.IsGuest)
            {
                try
                {
                    string deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
                    AuthResponse fresh = await LaravelApi.PostAsync<object, AuthResponse>(
                        "/auth/guest", new { device_id = deviceId });
                    LaravelSession.Save(fresh);
                    await WalletService.RefreshAsync();
                    // A successful guest re-login stays on Home without showing the login screen.
                    return;
                }
                catch (System.Exception inner)
                {
                    Debug.LogWarning("HomeManager: guest re-login failed (" + inner.Message + ").");
                }
            }

            // Reached for a real account or a failed guest re-login; the stale session is dropped
            // first.
            LaravelSession.Clear();

            // Home may be the active panel by now - close it before bringing the
            // login screen up, or both are visible.
            if (homePanel != null)
            {
                // Home was already shown by Start, so it must be hidden here or both panels show.
                homePanel.SetActive(false);
            }

            if (loginPanel != null)
            {
                loginPanel.SetActive(true);
            }
        }
        catch (System.Exception e)
        {
            // Network trouble: keep the cached session and let failures surface
            // where the player actually uses the API.
            Debug.LogWarning("HomeManager: /me validation failed (" + e.Message + "); keeping cached session.");
        }
    }

    public void Play1v1Button()
    {
        OpenMatchmaking(GameMode.OneVsOne, matchmaking1v1Panel);
    }

    public void Play2v2Button()
    {
        OpenMatchmaking(GameMode.TwoVsTwo, matchmaking2v2Panel);
    }

    public void Play5v5Button()
    {
        OpenMatchmaking(GameMode.FiveVsFive, matchmaking5v5Panel);
    }

    public void PlayFfaButton()
    {
        OpenMatchmaking(GameMode.FreeForAll, matchmakingFfaPanel);
    }

    public void PlayButton()
    {
        GoToModeSelection();
    }

    /// <summary>
    /// Shows the mode picker.
    /// </summary>
    private void GoToModeSelection()
    {
        // Unlike the other panels this is not null-checked, so an unassigned picker throws here.
        modeSelectionPanel.SetActive(true);
    }

    // Records which mode was picked and opens that mode's own panel.
    private void OpenMatchmaking(GameMode mode, GameObject panel)
    {
        // The mode is recorded even when the panel is missing and the call returns early.
        GlobalScript.CurrentGameMode = mode;

        if (panel == null)
        {
            Debug.LogError("HomeManager: no matchmaking panel assigned for " + mode.DisplayName() + ".", this);
            return;
        }

        // Only one matchmaking panel is ever open at a time - opening 1v1 must close
        // whichever panel was already showing, not stack a second queue on top of it.
        CloseAllPanels();
        panel.SetActive(true);
    }

    private void CloseAllPanels()
    {
        // Each panel is optional; unassigned ones are skipped.
        if (lobbyPanel != null) lobbyPanel.SetActive(false);
        if (matchmaking1v1Panel != null) matchmaking1v1Panel.SetActive(false);
        if (matchmaking2v2Panel != null) matchmaking2v2Panel.SetActive(false);
        if (matchmaking5v5Panel != null) matchmaking5v5Panel.SetActive(false);
        if (matchmakingFfaPanel != null) matchmakingFfaPanel.SetActive(false);

        if (modeSelectionPanel != null) modeSelectionPanel.SetActive(false);
    }

    public void SoloPracticeButton()
    {
        GlobalScript.CurrentGameMode = GameMode.Solo;

        // Without a LoadingOverlay instance the button does nothing, though the mode is already
        // set to Solo.
        LoadingOverlay.Instance?.LoadScene(soloSceneName, LoadingOverlay.Reason.Solo);
    }

    public void AvatarButton()
    {
        if (string.IsNullOrEmpty(avatarSceneName))
        {
            Debug.LogError("HomeManager: avatarSceneName is empty, so the Avatar button has nowhere to go.", this);
            return;
        }

        // Same as solo: no LoadingOverlay instance means no scene load.
        LoadingOverlay.Instance?.LoadScene(avatarSceneName, LoadingOverlay.Reason.Avatar);
    }

    /// <summary>
    /// Opens the online leaderboard.
    ///
    /// Showing the panel is all it does - <see cref="LeaderboardPanel"/> loads
    /// itself when enabled.
    /// </summary>
    public void LeaderboardButton()
    {
        if (leaderboardPanel == null)
        {
            Debug.LogError("HomeManager: leaderboardPanel is not assigned, so the Leaderboard button has nothing to show.", this);
            return;
        }

        leaderboardPanel.SetActive(true);
    }

    public void StoreButton()
    {
    }

    private void AnimateUI()
    {
        PrimeTween.Tween.Alpha(buttonsAlpha, 1f, duration, startDelay: startDelay)
            .OnComplete(this, _ => buttonsAlpha.interactable = true);

        PrimeTween.Tween.Alpha(logo, 1f, duration, startDelay: startDelay);
        // The top bar slides to anchored Y zero, so its authored position is the start of the
        // slide.
        PrimeTween.Tween.UIAnchoredPositionY(topBar, 0f, duration, startDelay: startDelay);
    }
}
