/*
 * Lists the player's friends and incoming requests, searches for other players, and sends, accepts
 * or blocks them through FriendService and ModerationService. LoadAsync is the refresh point: it
 * fetches friends, then requests, and each successful add, accept or block ends by awaiting it.
 * After every await, work stops if the screen was destroyed or hidden. One status label carries
 * progress and error text and hides itself when empty. All rows come from one builder and differ
 * in action label, callback and whether Block is offered.
 */
using System.Collections.Generic;
using TELVOVIO.AI;
using TELVOVIO.Progression;
using UnityEngine;
using UnityEngine.UIElements;

// Friends hub. Three moves: look for people, sort the requests that arrived,
// and see who is already your friend.
public class FriendsScreen : UITKScreen
{
    /// <summary>
    /// Expected to contain an element named Row. Without a template a bare element is used, which
    /// has no name, detail or buttons to fill.
    /// </summary>
    [SerializeField] VisualTreeAsset rowTemplate;

    VisualElement _friends;
    VisualElement _requests;
    VisualElement _results;
    TextField _search;
    Label _status;

    protected override void OnBind(VisualElement root)
    {
        _friends = root.Q<VisualElement>("FriendList");
        _requests = root.Q<VisualElement>("Requests");
        _results = root.Q<VisualElement>("Results");
        _search = root.Q<TextField>("Search");
        _status = root.Q<Label>("Status");

        var find = root.Q<Button>("Find");
        if (find != null)
        {
            find.clicked += () => SearchAsync();
        }

        if (_search != null)
        {
            _search.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Return and keypad Enter run the same search as the Find button.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    SearchAsync();
                }
            });
        }

        var refresh = root.Q<Button>("Refresh");
        if (refresh != null)
        {
            refresh.clicked += () => LoadAsync();
        }
    }

    public override void OnShown()
    {
        LoadAsync();
    }

    /// <summary>
    /// The two fetches run in order. If the friend list fails, requests are not fetched and that
    /// list keeps its old rows. The status is cleared only when both succeed.
    /// </summary>
    async System.Threading.Tasks.Task LoadAsync()
    {
        SetStatus(L10n.Get("friends.loading"));

        var friends = await FriendService.ListAsync();
        if (this == null || !IsShown) return;

        if (!friends.Ok)
        {
            SetStatus(friends.Message);
            return;
        }

        FillFriends(friends.Data?.Friends);

        var requests = await FriendService.RequestsAsync();
        if (this == null || !IsShown) return;

        if (!requests.Ok)
        {
            SetStatus(requests.Message);
            return;
        }

        FillRequests(requests.Data?.Incoming);
        SetStatus(string.Empty);
    }

    async System.Threading.Tasks.Task SearchAsync()
    {
        string query = _search != null ? _search.value?.Trim() : null;
        // Empty or whitespace-only queries get a message and send no request.
        if (string.IsNullOrWhiteSpace(query))
        {
            SetStatus(L10n.Get("friends.search_empty_query"));
            return;
        }

        SetStatus(L10n.Get("friends.searching"));

        var result = await FriendService.SearchAsync(query);
        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        var found = result.Data?.Results;
        FillResults(found);
        // An empty result still clears the old results and shows the no-results message.
        SetStatus(found == null || found.Count == 0 ? L10n.Get("friends.search_none") : string.Empty);
    }

    void FillFriends(List<FriendCardDto> friends)
    {
        if (_friends == null) return;
        _friends.Clear();

        if (friends == null || friends.Count == 0)
        {
            _friends.Add(Empty(L10n.Get("friends.empty")));
            return;
        }

        foreach (var friend in friends)
        {
            _friends.Add(Row(friend, null, null, blockable: true));
        }
    }

    void FillRequests(List<FriendRequestDto> incoming)
    {
        if (_requests == null) return;
        _requests.Clear();

        bool any = incoming != null && incoming.Count > 0;
        // Hides the requests list's parent element as a whole when nothing has arrived.
        _requests.parent?.EnableInClassList("is-hidden", !any);

        if (!any) return;

        foreach (var request in incoming)
        {
            // Request rows only get Accept; they never show Block.
            _requests.Add(Row(request.User, L10n.Get("friends.accept"), () => AcceptAsync(request.Id)));
        }
    }

    void FillResults(List<FriendCardDto> results)
    {
        if (_results == null) return;
        _results.Clear();
        if (results == null) return;

        foreach (var person in results)
        {
            // Search results offer both Add and Block.
            _results.Add(Row(person, L10n.Get("friends.add"), () => AddAsync(person), blockable: true));
        }
    }

    /// <summary>
    /// A null or empty actionLabel hides the action button, so friend rows show only Block. Block
    /// appears only when blockable is set and a person is given.
    /// </summary>
    VisualElement Row(FriendCardDto person, string actionLabel, System.Action action, bool blockable = false)
    {
        var row = rowTemplate != null ? rowTemplate.CloneTree().Q<VisualElement>("Row") : new VisualElement();

        var name = row.Q<Label>("Name");
        if (name != null) name.text = person?.Username;

        var detail = row.Q<Label>("Detail");
        if (detail != null)
        {
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(person?.AccountCode)) bits.Add(person.AccountCode);
            if (!string.IsNullOrEmpty(person?.Tier)) bits.Add(person.Tier.ToUpperInvariant());
            // Joins the account code and upper-cased tier, skipping empty ones. For example, code
            // X and tier gold give "X   GOLD".
            detail.text = string.Join("   ", bits);
        }

        var action_button = row.Q<Button>("Action");
        if (action_button != null)
        {
            action_button.EnableInClassList("is-hidden", string.IsNullOrEmpty(actionLabel));
            action_button.text = actionLabel ?? string.Empty;
            if (action != null) action_button.clicked += action;
        }

        var block = row.Q<Button>("Block");
        if (block != null)
        {
            block.EnableInClassList("is-hidden", !blockable || person == null);
            if (blockable && person != null)
            {
                block.clicked += () => ConfirmBlock(person);
            }
        }

        return row;
    }

    static VisualElement Empty(string message)
    {
        var label = new Label(message);
        label.AddToClassList("friends__empty");
        return label;
    }

    async System.Threading.Tasks.Task AddAsync(FriendCardDto person)
    {
        SetStatus(L10n.Get("friends.asking", person.Username));

        // Adds by account code when the card has one, otherwise by username.
        ApiResult<FriendRequestCreatedDto> result = string.IsNullOrEmpty(person.AccountCode)
            ? await FriendService.AddAsync(null, person.Username)
            : await FriendService.AddAsync(person.AccountCode, null);

        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Reloads before setting the final message, because LoadAsync ends by clearing the status.
        await LoadAsync();

        // An accepted status means the two players became friends at once instead of leaving a
        // pending request.
        SetStatus(result.Data?.Status == "accepted"
            ? L10n.Get("friends.now_friend", person.Username)
            : L10n.Get("friends.request_sent", person.Username));
    }

    void ConfirmBlock(FriendCardDto person)
    {
        // Without a popup host, the block runs immediately with no confirmation.
        var popups = GetComponentInParent<IUITKHost>()?.Popups;
        if (popups == null)
        {
            BlockAsync(person);
            return;
        }

        popups.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("friends.block.title"),
            Body = L10n.Get("friends.block.body", person.Username),
            Primary = L10n.Get("friends.block"),
            Secondary = L10n.Get("common.cancel"),
            OnPrimary = () => BlockAsync(person),
            Style = "danger"
        });
    }

    // Blocking goes through by user id rather than by name, since names can change hands.
    async System.Threading.Tasks.Task BlockAsync(FriendCardDto person)
    {
        SetStatus(L10n.Get("friends.blocking", person.Username));

        var result = await ModerationService.BlockByUserIdAsync(person.Id);
        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Clears search results, since they may still show the player who was just blocked.
        _results?.Clear();
        await LoadAsync();
        SetStatus(L10n.Get("friends.blocked", person.Username));
    }

    /// <summary>
    /// Takes the request's id, not a user id. There is no success message, so the reload leaves the
    /// status empty.
    /// </summary>
    async System.Threading.Tasks.Task AcceptAsync(long friendshipId)
    {
        SetStatus(L10n.Get("friends.accepting"));

        var result = await FriendService.AcceptAsync(friendshipId);
        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        await LoadAsync();
    }

    void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
