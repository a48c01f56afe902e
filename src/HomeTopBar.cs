using UnityEngine.UIElements;

/// <summary>
/// The home document's top bar: the coin and jewel balances, up over the screens
/// that show it (<see cref="UITKScreen.ShowsTopBar"/>) and down over the rest.
///
/// Suppressed, it is held still - the balances stop following the wallet and its
/// buttons stop taking presses - so a reward being revealed is not given away by
/// the count ticking up first. Released, it catches up.
/// </summary>
public class HomeTopBar
{
    private readonly UITKScreenRouter _router;
    private VisualElement _bar;
    private Label _coins;
    private Label _jewels;
    private bool _suppressed;

    public HomeTopBar(UITKScreenRouter router)
    {
        _router = router;
    }

    public void Bind(VisualElement bar)
    {
        Unbind();
        if (bar == null) return;

        _bar = bar;
        _coins = bar.Q<Label>("CoinBalance");
        _jewels = bar.Q<Label>("JewelBalance");

        Wallet.Changed += HandleWalletChanged;
        WalletService.Refreshed += ShowBalances;
        if (_router != null) _router.CurrentChanged += HandleScreenChanged;

        _bar.SetEnabled(!_suppressed);
        HandleScreenChanged(_router?.Current);
        ShowBalances();
    }

    public void Unbind()
    {
        if (_bar == null) return;

        Wallet.Changed -= HandleWalletChanged;
        WalletService.Refreshed -= ShowBalances;
        if (_router != null) _router.CurrentChanged -= HandleScreenChanged;
        _bar = null;
        _coins = null;
        _jewels = null;
    }

    public void SetSuppressed(bool suppressed)
    {
        if (_suppressed == suppressed) return;
        _suppressed = suppressed;
        _bar?.SetEnabled(!suppressed);
        if (!suppressed) ShowBalances();
    }

    private void HandleWalletChanged(CurrencyType currency, int balance) => ShowBalances();

    private void ShowBalances()
    {
        if (_suppressed) return;
        if (_coins != null) _coins.text = Wallet.Coins.ToString("N0");
        if (_jewels != null) _jewels.text = Wallet.Get(CurrencyType.Gems).ToString("N0");
    }

    private void HandleScreenChanged(UITKScreen screen)
    {
        if (_bar == null) return;
        _bar.style.display = screen != null && screen.ShowsTopBar ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
