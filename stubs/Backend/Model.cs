// Stand-in for the servers' database rows (Laravel's users, wallets, bans, friendships, reports,
// match history, rewards and challenge progress; Nakama's users and matches), held in memory.
namespace Backend;

public partial class Account
{
    public long Id;
    public string Username;
    public string AccountCode;
    public DateTime JoinedAt;
    public string Country;
    public bool IsGuest = true;
    public bool IsVerified;
    public string DeviceId;
    public string Email;
    public string PasswordHash;
    public string VerifyCode;
    public string ResetCode;
    /// <summary>Provider key → the provider's player id ("email" maps to the address).</summary>
    public Dictionary<string, string> Linked = new();
    public string NakamaCustomId;
    public long Coins;
    public long Diamonds;
    public Ban Ban;
    public int Strikes;
    public HashSet<long> Blocked = new();
    public List<MatchEntry> Matches = new();
    public Dictionary<long, Report> ReportsByTarget = new();

    // rewards
    public int DayOffset;
    public string LastDailyDay;
    public int Streak;
    public int StreakDay;
    public string AdsDay;
    public int AdsWatched;
    public Dictionary<string, (int slot, int jewels)> AdViews = new();
    public long? InvitedBy;
    public int Invited;
    public int ReferralEarned;

    // monthly challenges, keyed "yyyy-MM"
    public Dictionary<string, MonthProgress> Months = new();

    // idempotency: run ids, match ids and purchase keys already answered
    public Dictionary<string, object> Replies = new();
}

public partial class MonthProgress
{
    public string CompletedMatchId;
    public int? Picked;
    public int? Coins;
    public bool PickedWithPremium;
    public bool ToppedUp;
    public bool Premium;
    public string Receipt;
}

public partial class Ban
{
    public long Id;
    public string Reason;
    public DateTime? Until;
    public bool Permanent;
    public int Strike;
    public int PermanentAfter = 3;
    public Appeal Appeal;
}

public partial class Appeal
{
    public string Status = "pending";
    public DateTime SubmittedAt;
    public string Message;
    public string ResolutionNote;
    public bool Automatic;
}

public partial class MatchEntry
{
    public string MatchId;
    public string Mode;
    public string Outcome;
    public int PointsDelta;
    public int XpDelta;
    public DateTime FinishedAt;
    public string Scene;
    public int? Altitude;
    public int? Falls;
    public int? Coins;
    public bool? Mvp;
    public bool Dev;
}

public partial class Friendship
{
    public long Id;
    public long From;
    public long To;
    public bool Accepted;
    public DateTime RequestedAt;
}

public partial class Report
{
    public long Id;
    public long Reporter;
    public long Target;
    public string Reason;
    public string Note;
    public string MatchId;
    public string Status = "received";
    public DateTime At;
}

/// <summary>A Nakama account; linked to a Laravel account when its custom id is the one the REST side issued.</summary>
public partial class NakamaUser
{
    public string Id;
    public string Username;
    public string DeviceId;
    public string CustomId;
    public long? AccountId;
    public DateTime CreatedAt;
}

/// <summary>A match the matchmaker formed: who is in it and what each was assigned.</summary>
public partial class MatchRecord
{
    public string Id;
    public string Mode;
    public string Scene;
    public DateTime CreatedAt;
    public DateTime JoinDeadline;
    public List<MatchSeat> Seats = new();
    public bool Assigned;
    public string CancelReason;
    public bool Over => Assigned || CancelReason != null;
}

public partial class MatchSeat
{
    public string UserId;
    public string SessionId;
    public string Username;
    public long? AccountId;
    public int Team;
    public int Slot;
    public double Mmr;
    public bool Joined;
    public string Ticket;
}

/// <summary>A game-server ticket handed out in an assignment; the game server may redeem it once.</summary>
public partial class IssuedTicket
{
    public string Ticket;
    public string MatchId;
    public MatchSeat Seat;
    public string Mode;
    public string Scene;
    public bool Used;
    public string ServerId;
}
