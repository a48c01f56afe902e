/*
 * Fills a title, a body and up to two buttons from a MessagePopupData given to OnShow, swaps a
 * style class on the root, and hands the pressed button's callback to Hide. OnBind wires the
 * buttons once, and each press reads the data current at that moment.
 */
using UnityEngine.UIElements;

/// <summary>
/// Generic notice with a title, a body and up to two buttons. One asset that
/// stands in for "not available yet" prompts, network errors and whatever
/// else needs the same shape, rather than one popup per message.
/// </summary>
public class MessagePopup : UITKPopup
{
    private Label _title;
    private Label _body;
    private Button _primary;
    private Button _secondary;
    /// <summary>
    /// The modifier now on the root, kept so the next OnShow can remove it first; showing "error"
    /// and then "info" would otherwise leave both classes applied.
    /// </summary>
    private string _style = string.Empty;

    protected override void OnBind(VisualElement root)
    {
        _title     = root.Q<Label>("Title");
        _body      = root.Q<Label>("Body");
        _primary   = root.Q<Button>("Primary");
        _secondary = root.Q<Button>("Secondary");

        if (_primary != null)
        {
            _primary.clicked += () => Dismiss(true);
        }
        if (_secondary != null)
        {
            _secondary.clicked += () => Dismiss(false);
        }
    }

    public override void OnShow(UITKPopupData data)
    {
        // Data of any other type changes nothing, so the text from the previous message stays up.
        if (data is not MessagePopupData message)
        {
            return;
        }

        if (_title != null)
        {
            _title.text = message.Title;
        }

        if (_body != null)
        {
            _body.text = message.Body;
        }

        if (_primary != null)
        {
            _primary.text = message.Primary;
        }

        if (_secondary != null)
        {
            _secondary.text = message.Secondary;
            _secondary.EnableInClassList("is-hidden", string.IsNullOrEmpty(message.Secondary));
        }

        if (!string.IsNullOrEmpty(_style))
        {
            Root.RemoveFromClassList("popup--" + _style);
        }

        _style = message.Style ?? string.Empty;

        if (!string.IsNullOrEmpty(_style))
        {
            Root.AddToClassList("popup--" + _style);
        }
    }

    private void Dismiss(bool primary)
    {
        // The data is read before hiding, and the action goes to Hide rather than being run here.
        var message = CurrentData as MessagePopupData;
        Hide(() =>
        {
            if (primary)
            {
                message?.OnPrimary?.Invoke();
            }
            else
            {
                message?.OnSecondary?.Invoke();
            }
        });
    }
}
