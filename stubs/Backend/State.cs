// Stand-in for the servers' shared storage: every account, token, friendship, report, match and
// ticket, in memory, behind one lock. Tests reach it through Server.State for their own hooks.
using System.Security.Cryptography;
using System.Text;

namespace Backend;

public partial class BackendState
{
    public readonly object Sync = new();
    public readonly BackendSettings Settings;

    public DateTime Now => DateTime.UtcNow;

    public readonly Dictionary<long, Account> Accounts = new();
    public readonly Dictionary<string, long> Tokens = new();
    public readonly List<Friendship> Friendships = new();
    public readonly List<Report> Reports = new();
    /// <summary>Store transaction id → (account, month) it unlocked.</summary>
    public readonly Dictionary<string, (long account, string month)> Receipts = new();

    public readonly Dictionary<string, NakamaUser> NakamaUsers = new();
    public readonly Dictionary<string, MatchRecord> Matches = new();
    public readonly Dictionary<string, IssuedTicket> Tickets = new();

    long _nextId = 1;
    public long NextId() => _nextId++;

    public BackendState(BackendSettings settings) => Settings = settings ?? new BackendSettings();

    public static string RandomToken(int bytes = 24) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static string RandomDigits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("standin:" + password)));

    // ----- accounts -----

    public Account CreateAccount(string username = null)
    {
        var account = new Account
        {
            Id = NextId(),
            JoinedAt = Now,
            Coins = Settings.StartingCoins,
            Diamonds = Settings.StartingDiamonds,
            NakamaCustomId = "jd-" + RandomToken(12),
        };
        account.Username = username ?? UniqueName("Guest");
        do account.AccountCode = "JD" + RandomDigits(6); while (Accounts.Values.Any(a => a.AccountCode == account.AccountCode));
        Accounts[account.Id] = account;
        return account;
    }

    public string UniqueName(string prefix)
    {
        string name;
        do name = prefix + RandomDigits(5); while (UsernameTaken(name, 0));
        return name;
    }

    public bool UsernameTaken(string name, long exceptId) =>
        Accounts.Values.Any(a => a.Id != exceptId && string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));

    public string IssueToken(Account account)
    {
        string token = account.Id + "|" + RandomToken();
        Tokens[token] = account.Id;
        return token;
    }

    public Account ByToken(string token) =>
        token != null && Tokens.TryGetValue(token, out long id) ? Accounts.GetValueOrDefault(id) : null;

    public Account ByEmail(string email) =>
        email == null ? null : Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public Account ByName(string name) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public Account ByCode(string code) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.AccountCode, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The Laravel account behind a Nakama user id, when that user signed in with the account's custom id.</summary>
    public Account ByNakamaId(string nakamaUserId) =>
        nakamaUserId != null && NakamaUsers.TryGetValue(nakamaUserId, out var user) && user.AccountId.HasValue
            ? Accounts.GetValueOrDefault(user.AccountId.Value) : null;

    /// <summary>The ban in force, or null once a timed ban has run out.</summary>
    public Ban ActiveBan(Account account) =>
        account.Ban != null && (account.Ban.Permanent || account.Ban.Until == null || account.Ban.Until > Now) ? account.Ban : null;

    public bool IsBlockedEitherWay(Account a, Account b) => a.Blocked.Contains(b.Id) || b.Blocked.Contains(a.Id);

    // ----- test hooks (only tests call these) -----

    /// <summary>Bans an account: a strike; the PermanentAfter-th strike, or a null duration, is permanent.</summary>
    public Ban BanAccount(long accountId, string reason, TimeSpan? duration)
    {
        lock (Sync)
        {
            Account account = Accounts[accountId];
            account.Strikes++;
            var ban = new Ban { Id = NextId(), Reason = reason ?? "cheating", Strike = account.Strikes };
            ban.Permanent = duration == null || account.Strikes >= ban.PermanentAfter;
            ban.Until = ban.Permanent ? null : Now + duration.Value;
            account.Ban = ban;
            return ban;
        }
    }

    public void Unban(long accountId)
    {
        lock (Sync) Accounts[accountId].Ban = null;
    }
}
