// The premium pass: how long the month has left, whether this account owns the pass, and the
// button to buy it.

using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class SeasonPassScreen : UITKScreen
{
    private const string HiddenClass = "is-hidden";
    private const string OwnedClass  = "pass--owned";

    [Tooltip("How long a message stays up, in seconds.")]
    [SerializeField] private float statusSeconds = 4f;

    private VisualElement _rootEl;
    private VisualElement _endsPill;
    private Label _ends;
    private VisualElement _testMonth;
    private Label _status;
    private Button _buy;
    private Label _buyPrice;
    private VisualElement _owned;

    private bool _busy;
    // One product lookup per opening, or every Render would ask the store again.
    private bool _askedStore;
    private IVisualElementScheduledItem _clearStatus;

    /// <summary>
    /// False once the root is detached from a panel, so late callbacks don't write to a torn-down
    /// UI.
    /// </summary>
    private bool Alive => Root != null && Root.panel != null;

    protected override void OnBind(VisualElement root)
    {
        _rootEl = root;
        _endsPill = root.Q<VisualElement>("EndsPill");
        _ends = root.Q<Label>("Ends");
        _testMonth = root.Q<VisualElement>("TestMonth");
        _status = root.Q<Label>("Status");
        _buy = root.Q<Button>("BuyPremium");
        _buyPrice = root.Q<Label>("BuyPrice");
        _owned = root.Q<VisualElement>("Owned");

        if (_buy != null) _buy.clicked += BuyPremium;
    }

    public override void OnShown()
    {
        MonthlyChallengeStatus.Updated += Render;
        PremiumPassStore.Changed += Render;

        _askedStore = false;
        Render();
        // Stale late is fine: Render repaints whenever either source announces.
        RefreshAsync();

        // Retry any purchase receipt still pending.
        PremiumPassStore.RetryPending();
    }

    public override void OnHidden()
    {
        MonthlyChallengeStatus.Updated -= Render;
        PremiumPassStore.Changed -= Render;
    }

    private async Task RefreshAsync()
    {
        await MonthlyChallengeStatus.RefreshAsync();
        if (!Alive || !IsShown) return;
        Render();
    }

    private async void BuyPremium()
    {
        // Both flags are checked because a purchase may already be running from outside this
        // screen.
        if (_busy || PremiumPassStore.IsBuying) return;

        _busy = true;
        // Render disables the buy button now that _busy is set.
        Render();

        Say(L10n.Get("pass.status.opening_store"));
        (bool ownedNow, string message) = await PremiumPassStore.BuyAsync();

        // Cleared before the Alive check so a screen that returns later is not stuck busy.
        _busy = false;
        if (!Alive) return;

        Say(message);
        Render();
        // When not yet owned the server status is reloaded; a late unlock arrives through Updated
        // and Render.
        if (!ownedNow) MonthlyChallengeStatus.RefreshAsync();
    }

    private void Render()
    {
        if (!Alive) return;

        ChallengesResponse s = MonthlyChallengeStatus.Current;
        ChallengePremiumDto premium = s?.Premium;
        bool unlocked = premium != null && premium.Unlocked;
        // Missing status or month counts as 0 days, which hides the pill.
        int daysLeft = s?.Month?.DaysLeft ?? 0;

        if (_ends != null)
            _ends.text = daysLeft == 1
                ? L10n.Get("pass.ends.one_day")
                : L10n.Get("pass.ends.days", daysLeft);
        // No days left, no pill.
        _endsPill?.EnableInClassList(HiddenClass, daysLeft <= 0);
        _testMonth?.EnableInClassList(HiddenClass, !(s?.TimeTravel?.Dev ?? false));

        _rootEl?.EnableInClassList(OwnedClass, unlocked);
        _buy?.EnableInClassList(HiddenClass, unlocked);
        // Stays disabled until the server has sent premium data, since there is no product id
        // before that.
        _buy?.SetEnabled(premium != null && !_busy && !PremiumPassStore.IsBuying);
        _owned?.EnableInClassList(HiddenClass, !unlocked);

        // The server's price label first, the store's localized price when there is none.
        if (_buyPrice != null)
            _buyPrice.text = string.IsNullOrEmpty(premium?.PriceLabel)
                ? PremiumPassStore.LocalizedPrice ?? string.Empty
                : premium.PriceLabel;

        // Ask the store for its name and price once the product is known, so the button can
        // show the real price and the purchase has a normal path waiting for the tap.
        if (premium != null && !unlocked && !_askedStore)
        {
            _askedStore = true;
            // The returned task is not awaited; the store announces results through Changed, which
            // calls Render again.
            PremiumPassStore.InitializeAsync(premium.ProductId);
        }
    }

    private void Say(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;

        // A newer message cancels the previous clear timer so it cannot wipe this one early.
        _clearStatus?.Pause();
        if (string.IsNullOrEmpty(message)) return;

        _clearStatus = _status.schedule
            .Execute(() => _status.text = string.Empty)
            .StartingIn((long)(statusSeconds * 1000f));
    }
}
