/// <summary>
/// How a rewarded ad ended. Only a completed view may be claimed; the view id and
/// provider are what the server checks the claim against.
/// </summary>
public class RewardedAdResult
{
    public bool Completed;
    public string ViewId;
    public string Provider;
}
