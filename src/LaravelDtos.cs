/*
 * Declares the request and response shapes exchanged with the REST API. LaravelApi deserializes
 * them with a snake_case naming strategy, so a member like NakamaCustomId reads the
 * nakama_custom_id key. Nullable value types can hold null when the server omits a field or sends
 * null, while plain value types read 0 or false in that case. Reference fields left out of a
 * response stay null, so nested objects and lists need null checks before use.
 */
using System;
using System.Collections.Generic;

// Payloads of the Laravel REST API. Field names map to snake_case on the wire.

[Serializable]
public class AuthResponse
{
    /// <summary>
    /// Token and NakamaCustomId are stored by LaravelSession.Save, and the token becomes the bearer
    /// header on later requests.
    /// </summary>
    public string Token;
    public string NakamaCustomId;
    public UserDto User;
    public string DevCode;
}

[Serializable]
public class UserDto
{
    /// <summary>
    /// Id is a long, matching the UserId that LaravelSession stores; LaravelSession.UpdateUser
    /// ignores a zero Id.
    /// </summary>
    public long Id;
    public string Username;
    public string AccountCode;
    public DateTime? JoinedAt;
    public string Country;
    public string Region;
    /// <summary>
    /// Persisted by LaravelSession as "1" or "0".
    /// </summary>
    public bool IsGuest;
    public bool IsVerified;
    public string[] LinkedProviders;
    public StatsDto Stats;
    public ProgressionDto Progression;
    public BanDto Ban;
}

[Serializable]
public class ProgressionDto
{
    public string Season;
    public long Points;
    public string Tier;
    public long Xp;
    public int Level;
    /// <summary>
    /// Null when the server sends no next-level figure, so check it before computing progress
    /// toward the next level.
    /// </summary>
    public long? NextLevelXp;
    public bool Ranked;
}

[Serializable]
public class StatsDto
{
    public int Wins;
    public int Losses;
    public int CurrentStreak;
    public int BestStreak;
}

[Serializable]
public class WalletDto
{
    public long Coins;
    public long Diamonds;
}

[Serializable]
public class MeResponse
{
    /// <summary>
    /// Stats and progression can arrive both nested in User and at the top level. The two copies
    /// deserialize into separate objects.
    /// </summary>
    public UserDto User;
    public WalletDto Wallet;
    public StatsDto Stats;
    public ProgressionDto Progression;
}

[Serializable]
public class RecentMatchDto
{
    public string MatchId;
    public string Mode;
    public string Outcome;
    public int PointsDelta;
    public int XpDelta;
    public DateTime? FinishedAt;
    public string Scene;
    public int? Altitude;
    public int? Falls;
    public int? Coins;
    public bool? Mvp;

    /// <summary>
    /// Exact, case-sensitive match, so any other outcome, including null, counts as not won.
    /// </summary>
    public bool Won => Outcome == "win";
}

[Serializable]
public class RecentMatchesResponse
{
    public List<RecentMatchDto> Matches;
    public int Page;
    public int PerPage;
    public bool HasMore;
    public int Total;
    public bool Dev;
}

[Serializable]
public class SimulatedMatchesResponse
{
    public int Added;
    public int Removed;
}

[Serializable]
public class LeaderboardResponse
{
    public List<LeaderboardEntryDto> Entries;
    public int Page;
    public int PerPage;
    public bool HasMore;
    /// <summary>
    /// A separate object from Entries, and null when the server omits it.
    /// </summary>
    public MyRankDto Me;
    public string Season;
    public string Window;
    public string Scope;
    public string Region;
}

[Serializable]
public class MyRankDto
{
    /// <summary>
    /// Rank is nullable while Points is not, so a caller can show a points figure with no rank.
    /// </summary>
    public int? Rank;
    public long Points;
    public string Tier;
    public bool Ranked;
}

[Serializable]
public class LeaderboardEntryDto
{
    public int Rank;
    public long UserId;
    public string Username;
    public string Country;
    public string Region;
    public string Tier;
    public long Points;
    public int CurrentStreak;
    public int Wins;
    public int Losses;
    public float Ratio;
}

[Serializable]
public class PurchaseResponse
{
    public string Sku;
    public WalletDto Wallet;
}

[Serializable]
public class ProgressionConfigDto
{
    public SeasonDto Season;
    public List<TierDto> Tiers;
    /// <summary>
    /// Dictionary keys are kept exactly as sent, because by default the snake_case strategy renames
    /// members, not dictionary keys.
    /// </summary>
    public Dictionary<string, long> Points;
    public List<long> Levels;
    public int MaxLevel;
}

[Serializable]
public class SeasonDto
{
    public string Key;
    /// <summary>
    /// Season bounds are declared as strings, unlike the DateTime? fields elsewhere, so callers
    /// parse them if they need times.
    /// </summary>
    public string StartsAt;
    public string EndsAt;
}

[Serializable]
public class TierDto
{
    public string Key;
    public string Label;
    public long MinPoints;
}

[Serializable]
public class MatchFeesDto
{
    /// <summary>
    /// As with Points in ProgressionConfigDto, keys stay as the server sends them.
    /// </summary>
    public Dictionary<string, long> Fees;
}

[Serializable]
public class CurrencyPackDto
{
    public string Sku;
    public string Name;
    public string Currency;
    public int Amount;
    public string PriceLabel;
}

[Serializable]
public class CurrencyPacksResponse
{
    public bool GrantsEnabled;
    /// <summary>
    /// Starts as an empty list. Because null values are also ignored while deserializing, a missing
    /// or null packs key leaves it empty rather than null. The other lists here have no such
    /// default.
    /// </summary>
    public List<CurrencyPackDto> Packs = new List<CurrencyPackDto>();
}

[Serializable]
public class CurrencyGrantResponse
{
    public string Sku;
    public string Currency;
    public int Amount;
    public WalletDto Wallet;
}

[Serializable]
public class MatchCoinsResponse
{
    public int CoinsAwarded;
    public int BonusAwarded;
    public int RiskBonusAwarded;
    public bool Clamped;
    public WalletDto Wallet;
}

[Serializable]
public class LinkResponse
{
    public UserDto User;
    public string[] LinkedProviders;
    public string DevCode;
}

[Serializable]
public class OkResponse
{
    public bool Ok;
    public UserDto User;
    public string DevCode;
}

[Serializable]
public class SocialCredential
{
    public string Provider;
    public string Token;
}

[Serializable]
public class FriendCardDto
{
    public long Id;
    public string Username;
    public string AccountCode;
    public string Country;
    public string Region;
    public string Tier;
    public long Points;
    public int Level;
}

[Serializable]
public class FriendsResponse
{
    public List<FriendCardDto> Friends;
}

[Serializable]
public class FriendRequestDto
{
    public long Id;
    public FriendCardDto User;
    public string RequestedAt;
}

[Serializable]
public class FriendRequestsResponse
{
    public List<FriendRequestDto> Incoming;
    public List<FriendRequestDto> Outgoing;
}

[Serializable]
public class FriendSearchResponse
{
    public List<FriendCardDto> Results;
}

[Serializable]
public class FriendRequestCreatedDto
{
    public long Id;
    public string Status;
    public FriendCardDto User;
}

[Serializable]
public class BanDto
{
    public long Id;
    public string Reason;
    /// <summary>
    /// Until and Permanent are read independently, and nothing in this type ties one to the other.
    /// </summary>
    public DateTime? Until;
    public bool Permanent;
    public int Strike;
    public int PermanentAfter;
    public BanAppealDto Appeal;
}

[Serializable]
public class BanAppealDto
{
    public string Status;
    public DateTime? SubmittedAt;
    public string ResolutionNote;
    public bool Automatic;
}

[Serializable]
public class BanResponse
{
    public BanDto Ban;
}

[Serializable]
public class AppealResponse
{
    public BanAppealDto Appeal;
}

[Serializable]
public class ReportReasonDto
{
    public string Key;
    public string Label;
}

[Serializable]
public class ReportReasonsResponse
{
    public List<ReportReasonDto> Reasons;
}

[Serializable]
public class ReportCreatedDto
{
    public long Id;
    public string Status;
    public bool Blocked;
}

[Serializable]
public class BlockedPlayersResponse
{
    public List<FriendCardDto> Blocked;
}

[Serializable]
public class BlockCreatedDto
{
    public bool Ok;
    public FriendCardDto User;
}

[Serializable]
public class ShopItemDto
{
    public string Sku;
    public string Name;
    public long PriceDiamonds;
    /// <summary>
    /// PriceCoins is nullable while PriceDiamonds is not. An item can therefore omit a coin price
    /// but always reads a diamond price, 0 if absent.
    /// </summary>
    public long? PriceCoins;
    public bool Consumable;
}

[Serializable]
public class ShopItemsResponse
{
    public List<ShopItemDto> Items;
}

[Serializable]
public class ChallengeMonthDto
{
    public string Key;
    public string EndsAt;
    public int DaysLeft;
}

[Serializable]
public class ChallengeDto
{
    public string Key;
    public string Zone;
    public string Name;
    public string Objective;
    public string Scene;
}

[Serializable]
public class ChallengeCompletionDto
{
    public string State;

    /// <summary>
    /// Any state other than exactly "verified", including null, reads false.
    /// </summary>
    public bool IsVerified => State == "verified";
}

[Serializable]
public class ChallengeRewardDto
{
    public string State;
    public bool Premium;
    public int? Picked;
    public int? Coins;
    public List<int> Faces;
    public bool ToppedUp;

    /// <summary>
    /// Both compare State case-sensitively, so a state that is neither ready nor claimed makes both
    /// false.
    /// </summary>
    public bool IsReady => State == "ready";
    public bool IsClaimed => State == "claimed";
}

[Serializable]
public class ChallengeCarryoverDto
{
    public string Month;
    public string ChallengeKey;
}

[Serializable]
public class ChallengePremiumDto
{
    public string ProductId;
    public string PriceLabel;
    public bool Unlocked;
}

[Serializable]
public class ChallengeTimeTravelDto
{
    public bool Enabled;
    public string RealMonth;
    public bool Dev;
}

[Serializable]
public class ChallengesResponse
{
    public ChallengeMonthDto Month;
    public ChallengeDto Challenge;
    public ChallengeCompletionDto Completion;
    public ChallengeRewardDto Reward;
    public ChallengeCarryoverDto Carryover;
    public ChallengePremiumDto Premium;
    public ChallengeTimeTravelDto TimeTravel;
}

[Serializable]
public class ChallengeRewardPickResponse
{
    public string Month;
    public int Picked;
    /// <summary>
    /// Unlike in ChallengeRewardDto, Picked and Coins are plain ints here, so a missing value reads
    /// 0.
    /// </summary>
    public int Coins;
    public List<int> Faces;
    public bool Premium;
    public WalletDto Wallet;
}

[Serializable]
public class PremiumRedeemResponse
{
    public string Month;
    public bool Replayed;
    public ChallengePremiumDto Premium;
}
