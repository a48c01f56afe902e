using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using TMPro;

public class LobbyManager : MonoBehaviour
{
    [Header("Mode")]
    [SerializeField] private GameMode mode = GameMode.OneVsOne;

    [Header("Player slots")]
    public GameObject player1;
    public GameObject player2;

    [Header("UI")]
    public TextMeshProUGUI statusText;
    [Tooltip("Optional: shows this mode's entry fee while queueing.")]
    public TextMeshProUGUI entryFeeText;

    void OnEnable()
    {
        MatchmakingService.OnStatus += HandleStatus;
        MatchmakingService.OnPlayerCount += HandlePlayerCount;
        MatchmakingService.OnLobbyClosed += HandleClosed;
        // Errors reuse the status line, so an error replaces "Searching..." until the next status
        // arrives.
        MatchmakingService.OnError += HandleStatus;

        // Until the server tells us otherwise, show us as the only one.
        HandlePlayerCount(1);
        HandleStatus("Searching for a " + mode.DisplayName() + " match...");
        if (entryFeeText != null) entryFeeText.text = string.Empty;

        // Not awaited; a failed fee check only surfaces as a lost exception.
        _ = BeginQueueAsync();
    }

    // The entry check runs before the queue request goes out; if it refuses,
    // its message replaces the "Searching..." status.
    private async Task BeginQueueAsync()
    {
        MatchFees.EntryCheck check = await MatchFees.CheckAsync(mode);
        // The await can outlive the panel; a destroyed or hidden lobby must not queue the player.
        if (this == null || !isActiveAndEnabled) return; // closed mid-check

        if (entryFeeText != null)
            entryFeeText.text = check.Fee > 0 ? $"Entry costs {check.Fee:N0} coins" : string.Empty;

        if (!check.CanQueue)
        {
            HandleStatus(check.Message);
            return;
        }

        MatchmakingService matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Queue(mode);
        else HandleStatus("Matchmaking is unavailable (network rig missing).");
    }

    void OnDisable()
    {
        // Handlers are static events; missing any removal would keep this destroyed panel
        // referenced.
        MatchmakingService.OnStatus -= HandleStatus;
        MatchmakingService.OnPlayerCount -= HandlePlayerCount;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
        MatchmakingService.OnError -= HandleStatus;
    }

    public void QuitButton()
    {
        // Leave the queue (or hang up the match connection); without a
        // matchmaker there is nothing to leave, so just hide the panel.
        MatchmakingService matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Cancel();
        else gameObject.SetActive(false);
    }

    // Resolved from the manager each call rather than cached: the rig object
    // can come and go with scene loads.
    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;

    private void HandleStatus(string s)
    {
        if (statusText != null) statusText.text = s;
    }

    private void HandlePlayerCount(int n)
    {
        if (player1 != null) player1.SetActive(n >= 1);
        // Slots are additive: a count of 2 shows both, 0 hides both.
        if (player2 != null) player2.SetActive(n >= 2);
    }

    private void HandleClosed()
    {
        gameObject.SetActive(false);
    }
}
