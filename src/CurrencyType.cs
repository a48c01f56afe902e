/// <summary>
/// The wallet's two currencies. Gems is another name for Diamonds (the jewels):
/// the server calls them diamonds, the store screens gems.
/// </summary>
public enum CurrencyType
{
    Coins,
    Diamonds,
    Gems = Diamonds,
}
