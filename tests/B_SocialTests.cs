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
using Xunit;

public class B_SocialTests : BTest
{
    /// <summary>Another player: a guest signed in from its own device over HTTP.</summary>
    sealed class Player
    {
        public long Id;
        public string Token, Name, Code;
    }

    Player Other(string device)
    {
        var auth = Call(null, HttpMethod.Post, "/auth/guest", new JsonObject { ["device_id"] = device });
        var user = auth["user"];
        return new Player
        {
            Token = (string)auth["token"], Id = (long)user["id"], Name = (string)user["username"], Code = (string)user["account_code"],
        };
    }

    JsonNode Call(Player who, HttpMethod method, string path, JsonObject body = null)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(method, Backend.Server.RestBaseUrl + path);
        if (who != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", who.Token);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var response = http.Send(request);
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text);
    }

    void AskMe(Player from) => Call(from, HttpMethod.Post, "/friends/requests", new JsonObject { ["account_code"] = Me.AccountCode });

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
        Backend.Server.State.Friendships.Last().Accepted = true;

        Open("NavFriends", "Friends");
        var friends = Screen("Friends");
        Until(() => RowOf(friends.Q("FriendList"), friend.Name) != null && RowOf(friends.Q("Requests"), asker.Name) != null);
        Assert.Equal(friend.Code + "   NOOB", Text(RowOf(friends.Q("FriendList"), friend.Name), "Detail"));
        Assert.False(Hidden(friends.Q("Requests").parent));
        Assert.Equal("ACCEPT", Text(RowOf(friends.Q("Requests"), asker.Name), "Action"));
        Assert.True(Hidden(friends.Q("Status")));

        UIText.Type("Search", asker.Name.Substring(0, 7));
        Click("Find");
        Until(() => friends.Q("Results").childCount > 0 && Hidden(friends.Q("Status")));
        var found = friends.Q("Results").Query<VisualElement>("Row").ToList().Select(r => r.Q<Label>("Name").text).ToList();
        Assert.Contains(asker.Name, found);
        Assert.DoesNotContain(LaravelSession.Username, found);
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
        Until(() => RowOf(friends.Q("FriendList"), asker.Name) != null && Hidden(friends.Q("Requests").parent));
        Assert.True(Backend.Server.State.Friendships.Single().Accepted);

        UIText.Type("Search", stranger.Code);
        Click("Find");
        Until(() => RowOf(friends.Q("Results"), stranger.Name) != null);
        UIText.Click(RowOf(friends.Q("Results"), stranger.Name).Q("Action"));
        Until(() => Text(friends, "Status") == $"Request sent to {stranger.Name}.");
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
        Assert.Equal("No friends yet. Search for players to add.", friends.Q("FriendList").Q<Label>().text);
    }

    [Fact]
    public void B32_FriendService_ListsRequestsSearchesAddsAcceptsAndRemoves()
    {
        StartHome();
        var asker = Other("dev-asker");
        AskMe(asker);
        var incoming = Wait(FriendService.RequestsAsync()).Data.Incoming.Single();
        Assert.Equal(asker.Name, incoming.User.Username);
        Assert.True(Wait(FriendService.AcceptAsync(incoming.Id)).Ok);
        Assert.Equal(asker.Id, Wait(FriendService.ListAsync()).Data.Friends.Single().Id);

        // A request to someone who already asked is accepted at once.
        var mutual = Other("dev-mutual");
        AskMe(mutual);
        var added = Wait(FriendService.AddAsync(null, " " + mutual.Name + " "));
        Assert.Equal("accepted", added.Data.Status);
        Assert.Equal(2, Wait(FriendService.ListAsync()).Data.Friends.Count);
        Assert.Equal(mutual.Name, Wait(FriendService.SearchAsync(mutual.Code)).Data.Results.Single().Username);

        Assert.True(Wait(FriendService.RemoveAsync(added.Data.Id)).Ok);
        Assert.Equal(asker.Id, Wait(FriendService.ListAsync()).Data.Friends.Single().Id);
    }

    [Fact]
    public void B32_FriendService_RefusalsAndGuardsGetTheirOwnWording()
    {
        StartHome();
        var r = Wait(FriendService.SearchAsync(" a "));
        Assert.Equal(("query_too_short", "Type at least 2 characters."), (r.Code, r.Message));
        var add = Wait(FriendService.AddAsync(" ", null));
        Assert.Equal(("target_required", "Choose a player first."), (add.Code, add.Message));
        add = Wait(FriendService.AddAsync("JD000000x"));
        Assert.Equal(("player_not_found", "No such player."), (add.Code, add.Message));
        add = Wait(FriendService.AddAsync(Me.AccountCode));
        Assert.Equal("You cannot add yourself.", add.Message);
        var accept = Wait(FriendService.AcceptAsync(999));
        Assert.Equal("That friend request is gone.", accept.Message);

        // A blocked player can no longer be found or added.
        var other = Other("dev-other");
        Me.Blocked.Add(other.Id);
        Assert.Empty(Wait(FriendService.SearchAsync(other.Code)).Data.Results);
        Assert.Equal("No such player.", Wait(FriendService.AddAsync(other.Code)).Message);

        LaravelSession.Clear();
        Assert.Equal(("not_signed_in", "Sign in to see your friends."), (Wait(FriendService.ListAsync()).Code, Wait(FriendService.ListAsync()).Message));
        Assert.Equal("Sign in to accept requests.", Wait(FriendService.AcceptAsync(1)).Message);
    }

    [Fact]
    public void B33_BlockedPlayersScreen_ListsBlockedPlayersAndUnblocks()
    {
        StartHome();
        var pest = Other("dev-pest");
        Me.Blocked.Add(pest.Id);
        Open("NavSetting", "Setting");
        Open("BlockedPlayers", "BlockedPlayers");
        var blocked = Screen("BlockedPlayers");
        Until(() => RowOf(blocked.Q("BlockedList"), pest.Name) != null);
        var row = RowOf(blocked.Q("BlockedList"), pest.Name);
        Assert.Equal(pest.Code, Text(row, "Detail"));
        Assert.Equal("UNBLOCK", Text(row, "Action"));
        UIText.Click(row.Q("Action"));
        Until(() => blocked.Q("BlockedList").Q<Label>()?.text == "You have not blocked anyone.");
        Assert.Empty(Me.Blocked);
        Assert.True(Hidden(blocked.Q("Status")));
    }
}
