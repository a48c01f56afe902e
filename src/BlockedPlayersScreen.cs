/*
 * Each time the screen is shown, it loads the blocked list from ModerationService and rebuilds the
 * list element, with one row per person or an empty-state label. Each row's Action button unblocks
 * that person and then reloads the whole list, so rows are never edited in place. After every
 * await the code checks that the screen still exists and is shown before touching the UI. The
 * Status label shows progress or the returned error, and it hides itself when the message is
 * empty.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Who this player has blocked, and the way back from it.
/// </summary>
public class BlockedPlayersScreen : UITKScreen
{
    /// <summary>
    /// Optional. Without it, Row returns a bare element, and its Name, Detail and Action lookups
    /// find nothing, so that row has no text or button.
    /// </summary>
    [SerializeField] private VisualTreeAsset rowTemplate;

    private VisualElement _list;
    private Label _status;

    protected override void OnBind(VisualElement root)
    {
        _list = root.Q<VisualElement>("BlockedList");
        _status = root.Q<Label>("Status");
    }

    public override void OnShown()
    {
        // Not awaited, so the list is fetched again on every visit and the caller does not wait
        // for it.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        SetStatus(L10n.Get("blocked.loading"));
        ApiResult<System.Collections.Generic.List<FriendCardDto>> result = await ModerationService.BlockedAsync();

        // Unity's overloaded null check, which is true once the component is destroyed. A result
        // that arrives after the screen was destroyed or hidden is dropped.
        if (this == null || !IsShown)
        {
            return;
        }

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        Fill(result.Data);
        SetStatus(string.Empty);
    }

    private void Fill(System.Collections.Generic.List<FriendCardDto> blocked)
    {
        if (_list == null)
        {
            return;
        }

        // Cleared before adding, because LoadAsync runs on each show and after each unblock.
        // Without this, rows would pile up.
        _list.Clear();

        if (blocked == null || blocked.Count == 0)
        {
            Label empty = new Label(L10n.Get("blocked.empty"));
            empty.AddToClassList("friends__empty");
            _list.Add(empty);
            return;
        }

        foreach (FriendCardDto person in blocked)
        {
            _list.Add(Row(person));
        }
    }

    /// <summary>
    /// Builds a row from the template's Row element. Where a template is not
    /// assigned, a plain container is built instead.
    /// </summary>
    private VisualElement Row(FriendCardDto person)
    {
        VisualElement row = rowTemplate != null ? rowTemplate.CloneTree().Q<VisualElement>("Row") : new VisualElement();

        Label name = row.Q<Label>("Name");

        if (name != null)
        {
            name.text = person.Username;
        }

        Label detail = row.Q<Label>("Detail");

        if (detail != null)
        {
            detail.text = person.AccountCode ?? string.Empty;
        }

        Button action = row.Q<Button>("Action");

        if (action != null)
        {
            action.text = L10n.Get("blocked.unblock");
            // The lambda captures this row's person, so each button unblocks only its own entry.
            action.clicked += () => { UnblockAsync(person); };
        }

        return row;
    }

    private async Task UnblockAsync(FriendCardDto person)
    {
        SetStatus(L10n.Get("blocked.unblocking", person.Username));
        ApiResult<bool> result = await ModerationService.UnblockAsync(person.Id);

        if (this == null || !IsShown)
        {
            return;
        }

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Reload so the unblocked row goes.
        await LoadAsync();
    }

    private void SetStatus(string message)
    {
        if (_status == null)
        {
            return;
        }

        _status.text = message ?? string.Empty;
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
