// Jobs B15–B20: tiers and the progression config, the daily-login and free-jewels popups and their service,
// run from the Home scene on the in-process backend, signed in as a guest (BTest in B_Store.cs).
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>BTest plus a press that taps an element once, as soon as it can be tapped (a popup still fading in).</summary>
public abstract class BTest2 : BTest
{
    /// <summary>Home signed in, once the landing's own reads (which carry the wallet) are in: the daily popup is up.</summary>
    protected void StartHomeSettled(System.Action<Backend.BackendSettings> configure = null)
    {
        // Signs in, then waits for the daily popup, which opens only once the landing's reads are
        // in.
        StartHome(configure: configure);
        Until(() => HomeUI.Instance.Popups.Current?.PopupName == "DailyRewards");
    }

    /// <summary>
    /// Retries the tap every frame until `UIText.Click` reports success. The `done` latch
    /// short-circuits later evaluations, so the element is tapped exactly once even if `Until`
    /// checks the predicate again.
    /// </summary>
    protected static void Press(string name)
    {
        bool done = false;
        Until(() => done || (done = UIText.Click(name)));
    }

    /// <summary>
    /// Same latch as the named overload, for an element already in hand.
    /// </summary>
    protected static void Press(VisualElement element)
    {
        bool done = false;
        Until(() => done || (done = UIText.Click(element)));
    }
}

/// <summary>
/// Tests for the tier display, progression config, daily-rewards and free-jewels popups and their
/// service. Server records are edited under `Backend.Server.State.Sync` whenever the backend may be
/// reading them.
/// </summary>
public class B_RewardsTests : BTest2
{
    /// <summary>
    /// The popup currently on top of Home's stack, or null when none is shown.
    /// </summary>
    static UITKPopup Popup => Home.Popups.Current;
    /// <summary>
    /// The texts of the Labels with the given class under "Cards", in query order, so index 0 is
    /// the first day's card.
    /// </summary>
    static string[] Cards(VisualElement root, string part) =>
        root.Q("Cards").Query<Label>(className: part).ToList().Select(l => l.text).ToArray();

    [Fact]
    public void B15_TierPresentation_RanksAndLabelsTheProfileTierFromServerConfig()
    {
        StartHome();
        // The lock guards the server's shared state while a won match worth 1600 points is added
        // to the account's history.
        lock (Backend.Server.State.Sync)
            Me.Matches.Add(new Backend.MatchEntry { MatchId = "m1", Mode = "1v1", Outcome = "win", PointsDelta = 1600, XpDelta = 100, FinishedAt = Backend.Server.State.Now });
        Open("NavProfile", "Profile");
        var profile = Screen("Profile");
        // 1600 points falls in legend's range of 1500 up to 3000. That gives `pf-tier--2`, the
        // 0-based rank in the order noob, pro, legend, titan.
        Until(() => Text(profile, "TierLabel") == "LEGEND · 1,600 RP");
        Assert.True(profile.Q("TierBadge").ClassListContains("pf-tier--2"));
        Assert.False(profile.Q("TierBadge").ClassListContains("pf-tier--0"));
        Assert.Equal(3000, TierPresentation.MinPointsFor("titan"));
        // An unknown key ranks lowest and reads as itself.
        Assert.Equal((0, "mythic", 0L), (TierPresentation.RankOf("mythic"), TierPresentation.LabelFor("mythic"), TierPresentation.MinPointsFor("mythic")));
    }

    [Fact]
    public void B16_ProgressionConfig_LeaderboardFetchesTierLadderAndLevelCurve()
    {
        // Asked for before sign-in, the config is still fetched once the player is signed in.
        StartHome(signIn: false);
        // Before sign-in the call completes without loading anything. The leaderboard opened after
        // sign-in must still load the config.
        Wait(ProgressionConfig.EnsureLoadedAsync());
        Assert.False(ProgressionConfig.IsLoaded);
        SignInAsGuest();
        Open("NavLeaderboard", "Leaderboard");
        Until(() => ProgressionConfig.IsLoaded);
        Assert.Equal(new[] { "noob", "pro", "legend", "titan" }, ProgressionConfig.Tiers.Select(t => t.Key));
        Assert.Equal(new long[] { 0, 500, 1500, 3000 }, ProgressionConfig.Tiers.Select(t => t.MinPoints));
        Assert.Equal(30, ProgressionConfig.MaxLevel);
        // The asserted values fit 50·L·(L−1); for level 30 that is 50·30·29 = 43,500. Levels
        // outside 1 to 30 give 0.
        Assert.Equal((0L, 100L, 300L, 43500L), (ProgressionConfig.XpForLevel(1), ProgressionConfig.XpForLevel(2), ProgressionConfig.XpForLevel(3), ProgressionConfig.XpForLevel(30)));
        Assert.Equal((0L, 0L), (ProgressionConfig.XpForLevel(0), ProgressionConfig.XpForLevel(31)));
        // Once loaded, later calls return an already completed task.
        Assert.True(ProgressionConfig.EnsureLoadedAsync().IsCompleted);
    }

    [Fact]
    public void B17_DailyRewardsPopup_OpensAfterSignInAndClaimsTodayOnce()
    {
        StartHome();
        Until(() => Popup?.PopupName == "DailyRewards" && UIText.Find(Popup.Root, "Claim") != null);
        var popup = Popup;
        var root = popup.Root;
        // Seven day cards, with the current day labelled TODAY. Only day 7 has a foot label: the
        // 60-jewel streak bonus.
        Assert.Equal(new[] { "TODAY", "DAY 2", "DAY 3", "DAY 4", "DAY 5", "DAY 6", "DAY 7" }, Cards(root, "dr-card__day"));
        Assert.Equal("60 JEWELS", Cards(root, "dr-card__amount").Last());
        Assert.Equal("STREAK BONUS", Cards(root, "dr-card__foot").Single());
        Assert.Equal("Streak: 0 days", Text(root, "Streak"));
        Assert.Equal("Miss a day and the next login pays 5 jewels.", Text(root, "Note"));
        long jewels = Me.Diamonds;
        Press("Claim");
        // A first claim pays 10 jewels and removes the Claim button, and the first card's foot
        // reads CLAIMED.
        Until(() => Me.Diamonds == jewels + 10 && UIText.Find(root, "Claim") == null);
        Assert.Equal("CLAIMED", Cards(root, "dr-card__foot").First());
        Assert.Equal("Streak: 1 days", Text(root, "Streak"));
        Assert.Equal((int)jewels + 10, Wallet.Get(CurrencyType.Diamonds));

        // Dev: the next day offers day 2, which keeps the streak going.
        Assert.False(Hidden(root.Q("Dev")));
        // DevNextDay advances the account's day, so the second card becomes TODAY and the streak
        // keeps counting.
        Press("DevNextDay");
        Until(() => Cards(root, "dr-card__day")[1] == "TODAY");
        Press("Claim");
        Until(() => Text(root, "Streak") == "Streak: 2 days");
        Assert.Equal(jewels + 20, Me.Diamonds);
        Press("Close");
        // Closing hides this popup and takes it off the top of the stack.
        Until(() => !popup.IsShown && Popup != popup);
    }

    /// <summary>Home after sign-in with the free-jewels popup opened over the daily one, as the code's API allows.</summary>
    VisualElement OpenFreeJewels(System.Action<Backend.BackendSettings> configure = null)
    {
        // Waits for the daily popup before showing free jewels on top of it. It then waits until
        // the rows are drawn, so callers get a filled root.
        StartHome(configure: configure);
        Until(() => Popup?.PopupName == "DailyRewards");
        Home.Popups.Show("FreeJewels");
        Until(() => Popup?.PopupName == "FreeJewels" && Popup.Root.Q("Rows").childCount > 0);
        return Popup.Root;
    }

    /// <summary>
    /// Retries typing until the field can take input, as `Press` does for taps.
    /// </summary>
    static void TypeCode(VisualElement root, string code) => Until(() => UIText.Type(root, "CodeField", code));

    /// <summary>
    /// Maps each row to the first of done, active or locked whose `fj-row--` class it carries.
    /// `First` throws if a row has none.
    /// </summary>
    static string[] Rows(VisualElement root) => root.Q("Rows").Children()
        .Select(r => new[] { "done", "active", "locked" }.First(c => r.ClassListContains("fj-row--" + c))).ToArray();

    [Fact]
    public void B18_FreeJewelsPopup_WatchesAnAdAndClaimsItsJewels()
    {
        var root = OpenFreeJewels();
        Assert.Equal(new[] { "active", "locked", "locked" }, Rows(root));
        Assert.Equal(new[] { "Watch 1 ad", "Watch ad 2", "Watch ad 3" }, root.Query<Label>(className: "fj-row__text").ToList().Select(l => l.text));
        Assert.Equal(new[] { "2 JEWELS", "3 JEWELS", "5 JEWELS" }, root.Query<Label>(className: "fj-row__amount").ToList().Select(l => l.text));
        Assert.Equal("One more to unlock", root.Q<Label>(className: "fj-row__hint").text);
        // Nine ads a day, drawn as three rounds of three rows.
        Assert.Equal("Watched today: 0/9", Text(root, "Today"));
        Assert.Equal("Round 1 of 3", Text(root, "RoundsNote"));
        Assert.Equal(5, root.Q("Nodes").childCount);
        long jewels = Me.Diamonds;

        // Watching sets the status line and starts the ad at once. The reward lands when the ad
        // completes.
        Press(root.Q<Button>(className: "fj-row__watch"));
        Assert.Equal("Playing the ad…", Text(root, "Status"));
        Assert.True(RewardedAds.IsShowing);
        Until(() => Text(root, "Status") == "You earned 2 jewels!");
        Assert.Equal(jewels + 2, Me.Diamonds);
        Assert.Equal((int)jewels + 2, Wallet.Get(CurrencyType.Diamonds));
        Assert.Equal(new[] { "done", "active", "locked" }, Rows(root));
        Assert.Equal("Watched today: 1/9", Text(root, "Today"));
        // Completing the first ad marks the first progress node done, and the next row becomes
        // active.
        Assert.True(root.Q(className: "fj-node").ClassListContains("fj-node--done"));
    }

    [Fact]
    public void B19_FreeJewelsPopup_CopiesOwnCodeAndEntersAFriendsCode()
    {
        var root = OpenFreeJewels();
        Until(() => Text(root, "Code") == Me.AccountCode);
        Assert.Equal("Earn 20 jewels for each friend who joins with your code.", Text(root, "InviteBody"));
        Press("Copy");
        // Copy puts the account's own code on the system clipboard.
        Assert.Equal(Me.AccountCode, GUIUtility.systemCopyBuffer);
        Assert.Equal("Code copied.", Text(root, "Status"));

        Backend.Account friend;
        lock (Backend.Server.State.Sync) friend = Backend.Server.State.CreateAccount("Inviter");
        Assert.False(Hidden(root.Q("Enter")));
        long jewels = Me.Diamonds;
        // The friend's code is padded with spaces. Applying still works, so the input is trimmed
        // before sending.
        TypeCode(root, "  " + friend.AccountCode + " ");
        Press("Apply");
        Until(() => Text(root, "Status") == "Code applied. Invited by Inviter.");
        Assert.Equal(jewels + 20, Me.Diamonds);
        Assert.Equal(1, friend.Invited);
        // After a code is applied, the Enter section hides and the field is cleared, so a code can
        // only be entered once.
        Assert.True(Hidden(root.Q("Enter")));
        Assert.Equal("", root.Q<TextField>("CodeField").value);
    }

    [Fact]
    public void B20_FreeJewelsService_HoldsSnapshotAndPostsClaims()
    {
        // Asked before sign-in: nothing to fetch, and the refresh after sign-in still loads (the daily popup opens).
        StartHome(signIn: false);
        // Before sign-in the refresh has nothing to fetch, and a claim is refused with
        // `not_signed_in`.
        Wait(FreeJewelsService.RefreshAsync());
        Assert.Equal("not_signed_in", Wait(FreeJewelsService.ClaimDailyAsync()).Code);
        Until(() => UIText.Click("Guest"));
        Until(() => Popup?.PopupName == "DailyRewards");
        Assert.True(FreeJewelsService.DailyReady);
        Assert.Equal(Me.AccountCode, FreeJewelsService.Current.Referral.Code);

        var daily = Wait(FreeJewelsService.ClaimDailyAsync());
        Assert.True(daily.Ok);
        Assert.Equal(10, daily.Data.Claimed.Jewels);
        // The daily claim paid 10, and it is refused the second time the same day.
        Assert.False(FreeJewelsService.DailyReady);
        var again = Wait(FreeJewelsService.ClaimDailyAsync());
        Assert.Equal(("daily_claimed", "Today's reward is already claimed."), (again.Code, again.Message));

        // One ad view is paid once, however often it is sent.
        var view = new RewardedAdResult { Completed = true, ViewId = "view-1", Provider = RewardedAds.ProviderName };
        long jewels = Me.Diamonds;
        Assert.False(Wait(FreeJewelsService.ClaimAdAsync(view)).Data.Ad.Replayed);
        Assert.True(Wait(FreeJewelsService.ClaimAdAsync(view)).Data.Ad.Replayed);
        Assert.Equal(jewels + 2, Me.Diamonds);
        Assert.Equal(1, FreeJewelsService.Current.Ads.Watched);

        string today = FreeJewelsService.Current.Day;
        // DevNextDay moves to a new day string, makes the daily claim ready again and resets the
        // day's ad count.
        Assert.True(Wait(FreeJewelsService.DevNextDayAsync()).Ok);
        Assert.NotEqual(today, FreeJewelsService.Current.Day);
        Assert.True(FreeJewelsService.DailyReady);
        Assert.Equal(0, FreeJewelsService.Current.Ads.Watched);
    }

    /// <summary>
    /// The account's current day as the server sees it: the server date shifted by the account's
    /// dev day offset, as `yyyy-MM-dd`. This is the format of `LastDailyDay` and `AdsDay`.
    /// </summary>
    string Today => Backend.Server.State.Now.Date.AddDays(Me.DayOffset).ToString("yyyy-MM-dd");

    [Fact]
    public void B17_DailyRewardsPopup_AClaimAlreadyTakenElsewhereIsRefusedAndRedrawn()
    {
        StartHome();
        Until(() => Popup?.PopupName == "DailyRewards" && UIText.Find(Popup.Root, "Claim") != null);
        var root = Popup.Root;
        long jewels = Me.Diamonds;
        // Today is marked claimed on the server while the popup still offers it, as if another
        // device had claimed it.
        lock (Backend.Server.State.Sync) { Me.LastDailyDay = Today; Me.StreakDay = 1; Me.Streak = 1; }
        Press("Claim");
        // The refusal is shown in the status line, and the popup redraws as already claimed
        // without paying anything.
        Until(() => Text(root, "Status") == "Today's reward is already claimed." && !Hidden(root.Q("Status")));
        Until(() => UIText.Find(root, "Claim") == null && Cards(root, "dr-card__foot").First() == "CLAIMED");
        Assert.Equal(jewels, Me.Diamonds);
    }

    [Fact]
    public void B18_FreeJewelsPopup_UnfinishedAdsPayNothingAndTheLadderSaysWhenAdsAreOffOrDone()
    {
        var root = OpenFreeJewels();
        long jewels = Me.Diamonds;
        Press(root.Q<Button>(className: "fj-row__watch"));
        // Closing the ad before it ends reports it as not completed. The short run lets any late
        // credit arrive, and none must.
        RewardedAds.Close();
        Until(() => Text(root, "Status") == "Watch the whole ad to earn the jewels.");
        EngineLoop.Run(0.2f);
        Assert.Equal((jewels, 0), (Me.Diamonds, Me.AdsWatched));
        Assert.True(root.Q<Button>(className: "fj-row__watch").enabledSelf);

        // Reopened on a dropped snapshot: drawn from the cached one, a stale info line would stay up.
        void Reopen()
        {
            Press("NoThanks");
            Until(() => Popup == null);
            FreeJewelsService.Invalidate();
            Home.Popups.Show("FreeJewels");
        }
        // With ads off on the server, every row is locked, no watch button is drawn and the status
        // line says why.
        Backend.Server.State.Settings.AdsEnabled = false;
        Reopen();
        Until(() => Text(root, "Status") == "Ads are not available right now.");
        Assert.Equal(new[] { "locked", "locked", "locked" }, Rows(root));
        Assert.Null(root.Q<Button>(className: "fj-row__watch"));

        Backend.Server.State.Settings.AdsEnabled = true;
        // With all nine watched today, every row is done and the round note is hidden, though its
        // text still reads round 3.
        lock (Backend.Server.State.Sync) { Me.AdsDay = Today; Me.AdsWatched = 9; }
        Reopen();
        Until(() => Text(root, "Status") == "All ads watched today. Come back tomorrow!");
        Assert.Equal(new[] { "done", "done", "done" }, Rows(root));
        Assert.Equal(("Round 3 of 3", true), (Text(root, "RoundsNote"), Hidden(root.Q("RoundsNote"))));
        Assert.Equal("Watched today: 9/9", Text(root, "Today"));
    }

    [Fact]
    public void B19_FreeJewelsPopup_RefusesOwnUnknownAndBlankCodes()
    {
        var root = OpenFreeJewels();
        Until(() => Text(root, "Code") == Me.AccountCode);
        TypeCode(root, Me.AccountCode);
        Press("Apply");
        Until(() => Text(root, "Status") == "You cannot use your own code.");
        TypeCode(root, "NOSUCHCODE");
        Press("Apply");
        Until(() => Text(root, "Status") == "That code does not exist.");
        // A blank code is not sent: the last message stays.
        TypeCode(root, "   ");
        Press("Apply");
        EngineLoop.Run(0.2f);
        Assert.Equal("That code does not exist.", Text(root, "Status"));
        Assert.Null(Me.InvitedBy);
        Assert.False(Hidden(root.Q("Enter")));
    }
}

