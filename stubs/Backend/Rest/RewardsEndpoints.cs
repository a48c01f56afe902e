// Stand-in for the Laravel free-jewels routes: the daily login streak, rewarded ads (each view id
// paid once), referral codes and the dev next-day clock.
namespace Backend;

public partial class BackendState
{
    /// <summary>Rewarded-ad view id → the account it paid.</summary>
    public readonly Dictionary<string, long> AdViewOwners = new();
}

public static class RewardsEndpoints
{
    const int Daily = 10, Irregular = 5, WeeklyBonus = 50, CycleDays = 7;
    static readonly int[] AdSteps = { 2, 3, 5 };
    const int AdRounds = 3;
    const int ReferralJewels = 20, ReferralWindowDays = 7;

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/rewards", c => State(s, c.Me));

        r.Map(s, "POST", "/rewards/daily/claim", c =>
        {
            Account me = c.Me;
            var offer = Offer(s, me);
            if (offer.claimedToday) throw new ApiError(409, "daily_claimed", "Today's reward has already been claimed.");
            me.Streak = offer.consecutive ? me.Streak + 1 : 1;
            me.StreakDay = offer.day;
            me.LastDailyDay = Today(s, me);
            me.Diamonds += offer.jewels + offer.bonus;
            return State(s, me, claimed: new { jewels = offer.jewels, bonus = offer.bonus, streak_day = offer.day, kind = offer.kind });
        });

        r.Map(s, "POST", "/rewards/ads/claim", c =>
        {
            Account me = c.Me;
            if (!s.Settings.AdsEnabled) throw new ApiError(503, "ads_unavailable", "Rewarded ads are not available right now.");
            string view = c.Required("view_id", "view id");
            if (s.AdViewOwners.TryGetValue(view, out long owner))
            {
                if (owner != me.Id) throw new ApiError(409, "ad_view_used", "That ad view was already paid.");
                var paid = me.AdViews[view];
                return State(s, me, ad: new { slot = paid.slot, jewels = paid.jewels, replayed = true });
            }
            ResetAds(s, me);
            if (me.AdsWatched >= AdSteps.Length * AdRounds) throw new ApiError(429, "ads_exhausted", "No more rewarded ads today.");
            int jewels = AdSteps[me.AdsWatched % AdSteps.Length];
            me.AdsWatched++;
            me.Diamonds += jewels;
            me.AdViews[view] = (me.AdsWatched, jewels);
            s.AdViewOwners[view] = me.Id;
            return State(s, me, ad: new { slot = me.AdsWatched, jewels, replayed = false });
        });

        r.Map(s, "POST", "/rewards/referral", c =>
        {
            Account me = c.Me;
            Account inviter = s.ByCode(c.Required("code"));
            if (inviter == null) throw ApiError.NotFound("referral_unknown", "No player has that invite code.");
            if (inviter.Id == me.Id) throw ApiError.Invalid("code", "That is your own invite code.", "referral_self");
            if (me.InvitedBy != null) throw new ApiError(409, "referral_already", "You have already entered an invite code.");
            if (!InWindow(s, me)) throw ApiError.Invalid("code", "Invite codes can only be entered in your first week.", "referral_too_late");
            if (inviter.InvitedBy == me.Id || s.IsBlockedEitherWay(me, inviter))
                throw ApiError.Invalid("code", "That invite code cannot be used.", "referral_refused");
            me.InvitedBy = inviter.Id;
            me.Diamonds += ReferralJewels;
            inviter.Diamonds += ReferralJewels;
            inviter.Invited++;
            inviter.ReferralEarned += ReferralJewels;
            return State(s, me);
        });

        r.Map(s, "POST", "/rewards/dev/next-day", c =>
        {
            c.Dev();
            c.Me.DayOffset++;
            return State(s, c.Me);
        });
    }

    static DateTime Date(BackendState s, Account a) => s.Now.Date.AddDays(a.DayOffset);
    static string Today(BackendState s, Account a) => Date(s, a).ToString("yyyy-MM-dd");
    static bool InWindow(BackendState s, Account a) => (Date(s, a) - a.JoinedAt.Date).TotalDays < ReferralWindowDays;

    static void ResetAds(BackendState s, Account a)
    {
        if (a.AdsDay == Today(s, a)) return;
        a.AdsDay = Today(s, a);
        a.AdsWatched = 0;
    }

    /// <summary>What today's claim pays: the next day of the cycle after yesterday's claim, else day 1 (irregular after a gap).</summary>
    static (bool claimedToday, bool consecutive, int day, int jewels, int bonus, string kind) Offer(BackendState s, Account a)
    {
        string today = Today(s, a);
        if (a.LastDailyDay == today)
            return (true, true, a.StreakDay, 0, 0, "daily");
        bool consecutive = a.LastDailyDay == Date(s, a).AddDays(-1).ToString("yyyy-MM-dd");
        int day = consecutive ? a.StreakDay % CycleDays + 1 : 1;
        bool missed = !consecutive && a.LastDailyDay != null;
        int bonus = day == CycleDays ? WeeklyBonus : 0;
        return (false, consecutive, day, missed ? Irregular : Daily, bonus, missed ? "irregular" : day == CycleDays ? "weekly" : "daily");
    }

    static object State(BackendState s, Account a, object claimed = null, object ad = null)
    {
        var offer = Offer(s, a);
        int streak = offer.claimedToday || offer.consecutive ? a.Streak : 0;
        ResetAds(s, a);
        int max = AdSteps.Length * AdRounds;
        Account inviter = a.InvitedBy.HasValue ? s.Accounts.GetValueOrDefault(a.InvitedBy.Value) : null;
        return new
        {
            day = Today(s, a),
            next_reset_at = Api.Iso(s.Now.Date.AddDays(1)),
            dev = s.Settings.DevEndpoints,
            daily = new
            {
                claimed_today = offer.claimedToday,
                streak,
                streak_day = offer.day,
                today = new { jewels = offer.jewels, bonus = offer.bonus, kind = offer.kind },
                cards = Enumerable.Range(1, CycleDays).Select(d => new
                {
                    day = d,
                    jewels = d == offer.day && !offer.claimedToday ? offer.jewels : Daily,
                    bonus = d == CycleDays ? WeeklyBonus : 0,
                    state = d < offer.day || (d == offer.day && offer.claimedToday) ? "claimed" : d == offer.day ? "today" : "upcoming",
                }),
                amounts = new { daily = Daily, irregular = Irregular, weekly_bonus = WeeklyBonus },
            },
            ads = new
            {
                // The ad service is up; a day's ads all watched shows as next = null (the claim refuses more).
                available = s.Settings.AdsEnabled,
                watched = a.AdsWatched,
                max,
                steps = AdSteps,
                rounds = AdRounds,
                next = a.AdsWatched < max
                    ? new { round = a.AdsWatched / AdSteps.Length + 1, step = a.AdsWatched % AdSteps.Length + 1, jewels = AdSteps[a.AdsWatched % AdSteps.Length] }
                    : null,
            },
            referral = new
            {
                code = a.AccountCode,
                jewels = ReferralJewels,
                invited = a.Invited,
                paid = a.Invited,
                earned = a.ReferralEarned,
                invited_by = inviter?.Username,
                can_enter_code = a.InvitedBy == null && InWindow(s, a),
                window_days = ReferralWindowDays,
            },
            wallet = Views.Wallet(a),
            claimed,
            ad,
        };
    }
}
