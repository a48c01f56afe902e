// Jobs B30–B39: friends, blocked players, the leaderboard and match history from the Home scene, with other
// players signed in on the same in-process backend over its REST API as their own devices would.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UI.Image;
using Xunit;

/// <summary>
/// Every test starts the Home scene as Me and adds other players through Other. All of them share
/// the one in-process backend, so the assertions read and change Backend.Server.State directly,
/// alongside what the screens show.
/// </summary>
public class B_SocialTests : BTest
{
    /// <summary>Another player: a guest signed in from its own device over HTTP.</summary>
    sealed class Player
    {
        /// <summary>
        /// Id is compared with the backend's Friendship.From and To and with Me.Blocked entries.
        /// </summary>
        public long Id;
        /// <summary>
        /// Token is sent by Call as the bearer value. Code is the account_code that friend requests
        /// and code searches use.
        /// </summary>
        public string Token, Name, Code;
    }

    /// <summary>
    /// Signs in a guest with no bearer token, because that player has none yet. The tests give each
    /// player its own device string, so asker, friend and stranger are separate accounts.
    /// </summary>
    Player Other(string device)
    {
        var auth = Call(null, HttpMethod.Post, "/auth/guest", new JsonObject { ["device_id"] = device });
        var user = auth["user"];
        return new Player
        {
            Token = (string)auth["token"], Id = (long)user["id"], Name = (string)user["username"], Code = (string)user["account_code"],
        };
    }

    /// <summary>
    /// Uses a fresh client per request, sends it synchronously and parses the body as JSON. Any
    /// non-success status fails the test at once with the response body as the message, so callers
    /// only ever get successful replies.
    /// </summary>
    JsonNode Call(Player who, HttpMethod method, string path, JsonObject body = null)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(method, Backend.Server.RestBaseUrl + path);
        // who is null only for the guest sign-in in Other.
        if (who != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", who.Token);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // Send and GetResult both block, so the server has finished the request before the test
        // reads State or the screens.
        var response = http.Send(request);
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text);
    }

    /// <summary>
    /// Leaves a pending request with Me as its receiver, addressed by Me's account code.
    /// </summary>
    void AskMe(Player from) => Call(from, HttpMethod.Post, "/friends/requests", new JsonObject { ["account_code"] = Me.AccountCode });

    /// <summary>
    /// Returns null when no row matches, which is what the Until conditions poll for. The ?. lets a
    /// row without a Name label simply not match instead of throwing.
    /// </summary>
    static VisualElement RowOf(VisualElement list, string name) =>
        list.Query<VisualElement>("Row").ToList().FirstOrDefault(r => r.Q<Label>("Name")?.text == name);

    [Fact]
    public void B30_FriendsScreen_ListsFriendsAndRequestsAndSearchesPlayers()
    {
        StartHome();
        var asker = Other("dev-asker");
        var friend = Other("dev-friend");
        AskMe(asker);
        Call(friend, HttpMethod.Post, "/friends/requests", new JsonObject { ["account_code"] = Me.AccountCode });
        // The friend's request was added after the asker's, so Last() is the friend's. Marking it
        // accepted in state makes that player a friend without any UI step, while the asker stays
        // a pending request.
        Backend.Server.State.Friendships.Last().Accepted = true;

        Open("NavFriends", "Friends");
        var friends = Screen("Friends");
        // The screen fills both lists after the server answers, so both are awaited together
        // before any row is read.
        Until(() => RowOf(friends.Q("FriendList"), friend.Name) != null && RowOf(friends.Q("Requests"), asker.Name) != null);
        // Detail is the account code, three spaces, then the tier label this fresh account gets.
        Assert.Equal(friend.Code + "   NOOB", Text(RowOf(friends.Q("FriendList"), friend.Name), "Detail"));
        // The Requests container's parent is shown because one request is pending. With none, it
        // stays hidden, as the second B30 test checks.
        Assert.False(Hidden(friends.Q("Requests").parent));
        Assert.Equal("ACCEPT", Text(RowOf(friends.Q("Requests"), asker.Name), "Action"));
        Assert.True(Hidden(friends.Q("Status")));

        // Only a seven-character prefix is typed, so the search must match part of a name.
        // Substring would throw if the generated name were shorter.
        UIText.Type("Search", asker.Name.Substring(0, 7));
        Click("Find");
        Until(() => friends.Q("Results").childCount > 0 && Hidden(friends.Q("Status")));
        var found = friends.Q("Results").Query<VisualElement>("Row").ToList().Select(r => r.Q<Label>("Name").text).ToList();
        Assert.Contains(asker.Name, found);
        // The signed-in player never appears in its own results.
        Assert.DoesNotContain(LaravelSession.Username, found);
        // The asker has a request pending to Me, yet its search row still offers ADD rather than
        // ACCEPT.
        Assert.Equal("ADD", Text(RowOf(friends.Q("Results"), asker.Name), "Action"));
    }

    [Fact]
    public void B31_FriendsScreen_AcceptsAddsAndBlocksAfterConfirming()
    {
        StartHome();
        var asker = Other("dev-asker");
        var stranger = Other("dev-stranger");
        AskMe(asker);
        Open("NavFriends", "Friends");
        var friends = Screen("Friends");
        Until(() => RowOf(friends.Q("Requests"), asker.Name) != null);

        UIText.Click(RowOf(friends.Q("Requests"), asker.Name).Q("Action"));
        // Accepting moves the row to FriendList. The Requests section hides once it is empty.
        Until(() => RowOf(friends.Q("FriendList"), asker.Name) != null && Hidden(friends.Q("Requests").parent));
        // Single also proves that accepting changed the existing request and created no second
        // friendship.
        Assert.True(Backend.Server.State.Friendships.Single().Accepted);

        // Searches by account code rather than by name.
        UIText.Type("Search", stranger.Code);
        Click("Find");
        Until(() => RowOf(friends.Q("Results"), stranger.Name) != null);
        UIText.Click(RowOf(friends.Q("Results"), stranger.Name).Q("Action"));
        Until(() => Text(friends, "Status") == $"Request sent to {stranger.Name}.");
        // Pressing ADD on a result leaves one unaccepted request from Me to the stranger.
        Assert.Contains(Backend.Server.State.Friendships, f => f.From == Me.Id && f.To == stranger.Id && !f.Accepted);

        UIText.Click(RowOf(friends.Q("FriendList"), asker.Name).Q("Block"));
        Until(() => Home.Popups.Current?.PopupName == "Message");
        var popup = Home.Popups.Current.Root;
        Assert.Equal("BLOCK PLAYER", Text(popup, "Title"));
        Assert.Equal($"Block {asker.Name}? You won't see each other any more.", Text(popup, "Body"));
        Assert.DoesNotContain(asker.Id, Me.Blocked);
        UIText.Click(popup.Q("Primary"));
        Until(() => Text(friends, "Status") == $"{asker.Name} is blocked.");
        Assert.Contains(asker.Id, Me.Blocked);
        Assert.Null(RowOf(friends.Q("FriendList"), asker.Name));
        // With no friends left, the list falls back to a single label carrying the empty message,
        // so its first Label is read.
        Assert.Equal("No friends yet. Search for players to add.", friends.Q("FriendList").Q<Label>().text);
    }

    [Fact]
    public void B32_FriendService_ListsRequestsSearchesAddsAcceptsAndRemoves()
    {
        StartHome();
        var asker = Other("dev-asker");
        AskMe(asker);
        // Wait blocks on the task. Incoming holds requests sent to Me, and each one has its own Id
        // that AcceptAsync takes.
        var incoming = Wait(FriendService.RequestsAsync()).Data.Incoming.Single();
        Assert.Equal(asker.Name, incoming.User.Username);
        Assert.True(Wait(FriendService.AcceptAsync(incoming.Id)).Ok);
        Assert.Equal(asker.Id, Wait(FriendService.ListAsync()).Data.Friends.Single().Id);

        // A request to someone who already asked is accepted at once.
        var mutual = Other("dev-mutual");
        AskMe(mutual);
        // The name is padded with spaces and no code is given; the lookup still finds mutual.
        // Because mutual had already asked Me, the add comes back accepted and no new pending
        // request is left.
        var added = Wait(FriendService.AddAsync(null, " " + mutual.Name + " "));
        Assert.Equal("accepted", added.Data.Status);
        Assert.Equal(2, Wait(FriendService.ListAsync()).Data.Friends.Count);
        Assert.Equal(mutual.Name, Wait(FriendService.SearchAsync(mutual.Code)).Data.Results.Single().Username);

        // RemoveAsync takes the Id that AddAsync returned. Afterwards only the asker is left.
        Assert.True(Wait(FriendService.RemoveAsync(added.Data.Id)).Ok);
        Assert.Equal(asker.Id, Wait(FriendService.ListAsync()).Data.Friends.Single().Id);
    }

    [Fact]
    public void B32_FriendService_RefusalsAndGuardsGetTheirOwnWording()
    {
        StartHome();
        // " a " is three characters, but it is refused as too short, so the query is trimmed to
        // the single letter before its length is checked.
        var r = Wait(FriendService.SearchAsync(" a "));
        Assert.Equal(("query_too_short", "Type at least 2 characters."), (r.Code, r.Message));
        // A blank code and a null name both count as no target.
        var add = Wait(FriendService.AddAsync(" ", null));
        Assert.Equal(("target_required", "Choose a player first."), (add.Code, add.Message));
        add = Wait(FriendService.AddAsync("JD000000x"));
        Assert.Equal(("player_not_found", "No such player."), (add.Code, add.Message));
        add = Wait(FriendService.AddAsync(Me.AccountCode));
        Assert.Equal("You cannot add yourself.", add.Message);
        // No request has that id, so accepting reports it as gone.
        var accept = Wait(FriendService.AcceptAsync(999));
        Assert.Equal("That friend request is gone.", accept.Message);

        // A blocked player can no longer be found or added.
        var other = Other("dev-other");
        // Blocking is done straight in state. A blocked player is then missing from search and
        // reported as not found, not as blocked.
        Me.Blocked.Add(other.Id);
        Assert.Empty(Wait(FriendService.SearchAsync(other.Code)).Data.Results);
        Assert.Equal("No such player.", Wait(FriendService.AddAsync(other.Code)).Message);

        // After signing out, each call answers locally with wording for its own action. ListAsync
        // is called twice, once to read Code and once to read Message.
        LaravelSession.Clear();
        Assert.Equal(("not_signed_in", "Sign in to see your friends."), (Wait(FriendService.ListAsync()).Code, Wait(FriendService.ListAsync()).Message));
        Assert.Equal("Sign in to accept requests.", Wait(FriendService.AcceptAsync(1)).Message);
    }

    [Fact]
    public void B33_BlockedPlayersScreen_ListsBlockedPlayersAndUnblocks()
    {
        StartHome();
        var pest = Other("dev-pest");
        // Blocked straight in state, so the screen must build its list from the server.
        Me.Blocked.Add(pest.Id);
        Open("NavSetting", "Setting");
        Open("BlockedPlayers", "BlockedPlayers");
        var blocked = Screen("BlockedPlayers");
        Until(() => RowOf(blocked.Q("BlockedList"), pest.Name) != null);
        var row = RowOf(blocked.Q("BlockedList"), pest.Name);
        // Here Detail is the code alone, with no tier as in the friends list.
        Assert.Equal(pest.Code, Text(row, "Detail"));
        Assert.Equal("UNBLOCK", Text(row, "Action"));
        UIText.Click(row.Q("Action"));
        // After unblocking, the list shows only its empty-message label.
        Until(() => blocked.Q("BlockedList").Q<Label>()?.text == "You have not blocked anyone.");
        Assert.Empty(Me.Blocked);
        Assert.True(Hidden(blocked.Q("Status")));
    }

    /// <summary>Season results: each new account wins <paramref name="wins"/> matches today.</summary>
    Backend.Account Runner(int wins, Backend.Account account = null, string country = null)
    {
        // Passing an existing account without country sets that account's country to null. Each
        // call also adds wins on top of matches the account already has.
        var s = Backend.Server.State;
        account ??= s.CreateAccount();
        account.Country = country;
        for (int i = 0; i < wins; i++)
            account.Matches.Add(new Backend.MatchEntry { MatchId = "m" + s.NextId(), Mode = "1v1", Outcome = "win", PointsDelta = 30, XpDelta = 100, FinishedAt = s.Now.AddMinutes(-i - 1) });
        return account;
    }

    /// <summary>
    /// Reads the named child's text from every LeaderboardItem in hierarchy order, which is the
    /// order the tests compare with ranks.
    /// </summary>
    static string[] Rows(GameObject board, string column) =>
        board.GetComponentsInChildren<LeaderboardItem>().Select(i => i.transform.Find(column).GetComponent<TMPro.TMP_Text>().text).ToArray();

    [Fact]
    public void B34_LeaderboardPanel_ShowsRanksPagesOwnBarAndScopes()
    {
        StartHome();
        // Gives 24 accounts 1 to 24 wins, that is 30 to 720 points.
        for (int i = 1; i <= 24; i++) Runner(i);
        // Me gets 300 points. The friend (900) and the 14 accounts with 11 to 24 wins score more,
        // so Me is #16. One other account ties at 300. There are 26 ranked players in all.
        Runner(10, Me);
        var friend = Runner(30);
        // An accepted friendship is added straight into state so the friends scope has someone to
        // show.
        Backend.Server.State.Friendships.Add(new Backend.Friendship { Id = 900, From = Me.Id, To = friend.Id, Accepted = true });

        Open("NavLeaderboard", "Leaderboard");
        var board = UnityEngine.Object.FindAnyObjectByType<LeaderboardPanel>().gameObject;
        Until(() => board.GetComponentsInChildren<LeaderboardItem>().Length == 20);
        Assert.Equal("#1", Rows(board, "Rank")[0]);
        Assert.Equal(friend.Username, Rows(board, "Runner")[0]);
        // 30 wins at 30 points gives 900.
        Assert.Equal("900", Rows(board, "Points")[0]);
        Assert.Equal("Pro", Rows(board, "Tier")[0]);
        var bar = board.transform.Find("MyRank");
        Assert.True(bar.gameObject.activeSelf);
        Assert.Equal("#16", bar.Find("MyRankRank").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("300", bar.Find("MyRankPoints").GetComponent<TMPro.TMP_Text>().text);
        var more = board.transform.Find("LoadMore");
        // LoadMore shows because 26 ranked players exceed the first page of 20.
        Assert.True(more.gameObject.activeSelf);
        Assert.False(board.transform.Find("Loading").gameObject.activeSelf);

        more.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // The second page adds the remaining 6 rows, and LoadMore then hides.
        Until(() => board.GetComponentsInChildren<LeaderboardItem>().Length == 26);
        Assert.False(more.gameObject.activeSelf);
        // The You marker is active on exactly one row, Me's, which Single enforces.
        var mine = board.GetComponentsInChildren<LeaderboardItem>().Single(i => i.transform.Find("You").gameObject.activeSelf);
        Assert.Equal(Me.Username, mine.Entry.Username);
        Assert.Equal(16, mine.Entry.Rank);

        // The friends board: the two of us, and no rank bar.
        board.transform.Find("Scopes/ScopeFriends").GetComponent<UnityEngine.UI.Toggle>().isOn = true;
        Until(() => board.GetComponentsInChildren<LeaderboardItem>().Length == 2);
        Assert.Equal(new[] { friend.Username, Me.Username }, Rows(board, "Runner"));
        Assert.False(bar.gameObject.activeSelf);
    }

    [Fact]
    public void B35_LeaderboardService_FetchesAPageAndMapsItsRefusals()
    {
        StartHome();
        // 21 accounts, all with country AE. With 20 per page, page 2 holds only the 21st, so
        // HasMore is false.
        for (int i = 1; i <= 21; i++) Runner(i, country: "AE");
        var page = Wait(LeaderboardService.FetchAsync(page: 2));
        Assert.True(page.Ok);
        Assert.Equal((2, 21, false), (page.Data.Page, page.Data.Entries.Single().Rank, page.Data.HasMore));
        // Me has played nothing, so Me is not ranked.
        Assert.False(page.Data.Me.Ranked);
        // Pages below one ask for the first; the friends board is always the season's.
        Assert.Equal(1, Wait(LeaderboardService.FetchAsync(page: -3)).Data.Page);
        Assert.Equal("season", Wait(LeaderboardService.FetchAsync(LeaderboardService.ScopeFriends, LeaderboardService.WindowWeek)).Data.Window);
        // An explicit region returns a full first page of the AE accounts.
        Assert.Equal(20, Wait(LeaderboardService.FetchAsync(LeaderboardService.ScopeRegion, region: "mena")).Data.Entries.Count);

        // Without a region argument, the board falls back to Me's country, which is unset, so it
        // is refused.
        var r = Wait(LeaderboardService.FetchAsync(LeaderboardService.ScopeRegion));
        Assert.Equal(("region_unknown", "Set your country to see your region."), (r.Code, r.Message));
        r = Wait(LeaderboardService.FetchAsync(season: "2099-Q1"));
        Assert.Equal("That season does not exist.", r.Message);
        r = Wait(LeaderboardService.FetchAsync("galaxy"));
        Assert.Equal("Unknown scope.", r.Message);
        LaravelSession.Clear();
        Assert.Equal("Sign in to see the leaderboard.", Wait(LeaderboardService.FetchAsync()).Message);
    }

    [Fact]
    public void B36_LeaderboardItem_RendersRankNamePointsAvatarAndTier()
    {
        StartHome();
        // 60 wins make 1800 points, shown as "1,800" with the Legend tier. Me is the only ranked
        // player, so there is one row.
        Runner(60, Me);
        Open("NavLeaderboard", "Leaderboard");
        var board = UnityEngine.Object.FindAnyObjectByType<LeaderboardPanel>().gameObject;
        Until(() => board.GetComponentsInChildren<LeaderboardItem>().Length == 1);
        var row = board.GetComponentsInChildren<LeaderboardItem>().Single();
        string Col(string name) => row.transform.Find(name).GetComponent<TMPro.TMP_Text>().text;
        Image Img(string name) => row.transform.Find(name).GetComponent<Image>();
        Assert.Equal(("#1", Me.Username, "1,800", "Legend"), (Col("Rank"), Col("Runner"), Col("Points"), Col("Tier")));
        Assert.Equal("TierBadge2", Img("TierBadge").sprite.name);
        Assert.True(row.transform.Find("You").gameObject.activeSelf);
        string avatar = Img("Avatar").sprite.name;

        // Another row of the same player keeps the avatar; a window without points hides points and tier.
        row.Bind(new LeaderboardEntryDto { Rank = 7, UserId = Me.Id, Username = "x", Points = 5, Tier = "titan" }, false, false);
        Assert.Equal(avatar, Img("Avatar").sprite.name);
        Assert.Equal("#7", Col("Rank"));
        Assert.False(row.transform.Find("Points").gameObject.activeSelf);
        Assert.False(row.transform.Find("Tier").gameObject.activeSelf);
        Assert.False(Img("TierBadge").gameObject.activeSelf);
        Assert.False(row.transform.Find("You").gameObject.activeSelf);
        // A null entry hides the whole row.
        row.Bind(null);
        Assert.False(row.gameObject.activeSelf);
    }

    /// <summary>
    /// Matches alternate starting with a win: a win is +30 RP and +100 XP, a loss is -10 RP and 0
    /// XP. Match i finished i hours and 5 minutes ago. Only match 0 has altitude, falls, coins and
    /// MVP, and only match 1 has a Scene. For example, Played(4) gives wins at 0 and 2 and losses
    /// at 1 and 3.
    /// </summary>
    void Played(int count, string mode = "2v2")
    {
        var s = Backend.Server.State;
        for (int i = 0; i < count; i++)
            Me.Matches.Add(new Backend.MatchEntry
            {
                MatchId = "m" + s.NextId(), Mode = mode, Outcome = i % 2 == 0 ? "win" : "loss", PointsDelta = i % 2 == 0 ? 30 : -10,
                XpDelta = i % 2 == 0 ? 100 : 0, FinishedAt = s.Now.AddHours(-i).AddMinutes(-5), Scene = i == 1 ? "Map_9" : null,
                Altitude = i == 0 ? 1234 : null, Falls = i == 0 ? 2 : null, Coins = i == 0 ? 15 : null, Mvp = i == 0,
            });
    }

    [Fact]
    public void B37_MatchHistoryScreen_ShowsPagedRowsFiltersAndItsScrollRail()
    {
        StartHome();
        // 25 matches fill one page of 20 and leave 5 for the next.
        Played(25);
        Open("NavHistory", "MatchHistory");
        var history = Screen("MatchHistory");
        var rows = history.Q("Rows");
        Until(() => rows.childCount == 20);
        var first = rows[0];
        // The first row is the newest match, the win from 5 minutes ago. It has no Scene, yet it
        // shows this map name.
        Assert.Equal(("2v2", "CONSTRUCTION DISTRICT", "VICTORY"), (Text(first, "Mode"), Text(first, "Map"), Text(first, "Result")));
        // Altitude gets a thousands separator, and the parts are joined with middle dots.
        Assert.Equal("1,234 m  ·  2 falls  ·  15 coins", Text(first, "Stats"));
        Assert.Equal("+100 XP  ·  +30 RP", Text(first, "Earned"));
        Assert.Equal("5 min ago", Text(first, "When"));
        Assert.True(first.ClassListContains("mh-row--won") && first.ClassListContains("mh-row--mvp"));
        Assert.True(first.Q("Thumb").ClassListContains("mh-row__thumb--construction"));
        var second = rows[1];
        // Map_9 is shown as "MAP 9". A match 1 hour 5 minutes old reads "1 h ago".
        Assert.Equal(("MAP 9", "DEFEAT", "-10 RP", "1 h ago"), (Text(second, "Map"), Text(second, "Result"), Text(second, "Earned"), Text(second, "When")));
        Assert.True(second.ClassListContains("mh-row--no-stats"));
        Assert.True(Hidden(history.Q("Note")));

        // The rail shows beside a list that overflows; scrolling near the end loads the next page.
        var list = history.Q<ScrollView>("List");
        Until(() => !Hidden(history.Q("ScrollTrack")));
        // Scrolling to the bottom asks for the next page, which brings the rows to 25.
        list.scrollOffset = new Vector2(0, list.verticalScroller.highValue);
        Until(() => rows.childCount == 25);
        // One more frame lets layout resolve before resolvedStyle is read.
        EngineLoop.Step();
        var thumb = history.Q("ScrollThumb");
        float track = history.Q("ScrollTrack").resolvedStyle.height, h = thumb.resolvedStyle.height;
        // Thumb height is track times viewport over content. For example, a 300 track with a 600
        // viewport over 1200 of content gives a 150 thumb.
        Assert.Equal(track * list.contentViewport.resolvedStyle.height / list.contentContainer.resolvedStyle.height, h, 2);
        // Thumb top runs from 0 at offset 0 to track minus thumb height at highValue. Both checks
        // allow two decimal places.
        Assert.Equal((track - h) * list.scrollOffset.y / list.verticalScroller.highValue, thumb.resolvedStyle.top, 2);

        Click("FilterPractice");
        Assert.True(history.Q("FilterPractice").ClassListContains("is-selected"));
        // The practice filter hides the list and its rail and shows the note, because no practice
        // matches are stored.
        Assert.True(Hidden(list) && Hidden(history.Q("ScrollTrack")));
        Assert.Equal("Practice matches are not saved.", Text(history, "Note"));
        Click("FilterAll");
        Assert.False(Hidden(list));
        Assert.True(Hidden(history.Q("Note")));
    }

    [Fact]
    public void B38_MatchHistoryScreen_DevToolsSimulateAndClearFakeMatches()
    {
        StartHome();
        Played(1);
        Open("NavHistory", "MatchHistory");
        var history = Screen("MatchHistory");
        var rows = history.Q("Rows");
        // The dev panel shows under this backend's settings, and the list gets a dev class for it.
        Until(() => rows.childCount == 1 && !Hidden(history.Q("Dev")));
        Assert.True(history.Q("List").ClassListContains("mh-list--dev"));
        Click("DevSimulate");
        // Simulate adds 10 matches flagged Dev, on top of the one real match.
        Until(() => rows.childCount == 11);
        Assert.Equal(10, Me.Matches.Count(m => m.Dev));
        Click("DevClear");
        // Clear removes only Dev matches, so the real match stays.
        Until(() => rows.childCount == 1);
        Assert.Single(Me.Matches);
        Assert.True(history.Q<Button>("DevSimulate").enabledSelf);
    }

    [Fact]
    public void B39_RecentMatchesService_FetchesPagesAndRunsTheDevTools()
    {
        StartHome();
        Played(4);
        // Page 2 at 3 per page over 4 matches holds only match 3, a loss, so HasMore is false and
        // Total is 4.
        var page = Wait(RecentMatchesService.FetchAsync(2, 3));
        Assert.True(page.Ok);
        Assert.Equal((2, 3, false, 4), (page.Data.Page, page.Data.PerPage, page.Data.HasMore, page.Data.Total));
        Assert.False(page.Data.Matches.Single().Won);
        Assert.True(page.Data.Dev);
        Assert.Equal(5, Wait(RecentMatchesService.SimulateAsync(5)).Data.Added);
        // The 4 real and 5 simulated matches fit on one page of 20.
        Assert.Equal(9, Wait(RecentMatchesService.FetchAsync(1, 20)).Data.Matches.Count);
        Assert.Equal(5, Wait(RecentMatchesService.ClearSimulatedAsync()).Data.Removed);

        // Refusals: a count the server will not take, dev tools off, signed out.
        Assert.Equal("The dev tool failed.", Wait(RecentMatchesService.SimulateAsync(99)).Message);
        // With dev endpoints off, clearing gets not_found, and fetches report Dev false.
        Backend.Server.Settings.DevEndpoints = false;
        Assert.Equal(("not_found", "The dev tool failed."), (Wait(RecentMatchesService.ClearSimulatedAsync()).Code, Wait(RecentMatchesService.ClearSimulatedAsync()).Message));
        Assert.False(Wait(RecentMatchesService.FetchAsync(1, 20)).Data.Dev);
        LaravelSession.Clear();
        var r = Wait(RecentMatchesService.FetchAsync(1, 20));
        Assert.Equal(("not_signed_in", "Sign in to see your matches."), (r.Code, r.Message));
        Assert.Equal("not_signed_in", Wait(RecentMatchesService.SimulateAsync(1)).Code);
    }

    [Fact]
    public void B30_FriendsScreen_SearchRunsOnEnterAndSaysWhyNothingShows()
    {
        StartHome();
        var other = Other("dev-other");
        Open("NavFriends", "Friends");
        var friends = Screen("Friends");
        // With no friends and no requests, the list shows its empty message and Requests stays
        // hidden.
        Until(() => friends.Q("FriendList").Q<Label>()?.text == "No friends yet. Search for players to add.");
        Assert.True(Hidden(friends.Q("Requests").parent));
        Click("Find");
        // Read without Until: an empty box sets the status during the click itself.
        Assert.Equal("Type a name or code to search.", Text(friends, "Status"));
        UIText.Type("Search", "x");
        Click("Find");
        Until(() => Text(friends, "Status") == "Type at least 2 characters.");
        UIText.Type("Search", "Nobody_here");
        Click("Find");
        Until(() => Text(friends, "Status") == "No players found.");
        Assert.Equal(0, friends.Q("Results").childCount);
        UIText.Type("Search", other.Code);
        // Return in the Search field starts a search just as Find does.
        friends.Q("Search").SendEvent(KeyDownEvent.GetPooled('\n', KeyCode.Return));
        Until(() => RowOf(friends.Q("Results"), other.Name) != null);
    }

    [Fact]
    public void B34_LeaderboardPanel_SaysWhyABoardIsEmptyOrFailed()
    {
        StartHome();
        Open("NavLeaderboard", "Leaderboard");
        var board = UnityEngine.Object.FindAnyObjectByType<LeaderboardPanel>().gameObject;
        var status = board.transform.Find("LeaderboardStatus").GetComponent<TMPro.TMP_Text>();
        // With nobody ranked, the board shows its reason, the Empty object, "-" for Me's rank and
        // no LoadMore.
        Until(() => status.text == "Nobody has played this season yet.");
        Assert.True(board.transform.Find("Empty").gameObject.activeSelf);
        Assert.Equal("-", board.transform.Find("MyRank/MyRankRank").GetComponent<TMPro.TMP_Text>().text);
        Assert.False(board.transform.Find("LoadMore").gameObject.activeSelf);

        // A region board for a player with no country is refused: no rows, no rank bar, the reason.
        Runner(3, Me);
        // Scope index 1 is the region board, as the refusal wording shows. Me now has matches but
        // no country.
        board.GetComponent<LeaderboardPanel>().SetScope(1);
        Until(() => status.text == "Set your country to see your region.");
        Assert.Empty(board.GetComponentsInChildren<LeaderboardItem>());
        Assert.False(board.transform.Find("MyRank").gameObject.activeSelf);
        Assert.False(board.transform.Find("Loading").gameObject.activeSelf);
        Me.Country = "AE";
        board.GetComponent<LeaderboardPanel>().SetScope(1);
        Until(() => board.GetComponentsInChildren<LeaderboardItem>().Length == 1);
        // Once Me has a country, the region board shows Me alone and the status is blank.
        Assert.Equal("", status.text);
    }
}
