using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps one gear button's "xN" count label in step with <see cref="GearCharges"/>.
///
/// Counts are per gear. Several of these can sit on the same screen without
/// getting confused, because each one watches its own <see cref="PowerUp"/> and
/// ignores the others' <see cref="GearCharges.Changed"/> events.
///
/// The label is found under a child called <c>numberBar</c> when it is not
/// assigned, and the button art is tinted while no charges remain.
/// </summary>
public class GearChargeCounter : MonoBehaviour
{
    [Tooltip("Which gear this button activates.")]
    [SerializeField] private PowerUp powerUp;

    [Tooltip("The 'xN' label. Auto-found under a child called numberBar when left empty.")]
    [SerializeField] private TMP_Text countLabel;

    [Tooltip("Tint applied to the button art while no charges remain.")]
    [SerializeField] private Color emptyTint = new Color(1f, 1f, 1f, 0.35f);

    /// <summary>
    /// Cached from the Image on this object, so a button with no Image still updates its label but
    /// never tints.
    /// </summary>
    private Image _art;
    /// <summary>
    /// The Image colour as authored, captured in Awake so it can be restored once charges return
    /// after the empty tint.
    /// </summary>
    private Color _fullTint;

    private void Awake()
    {
        _art = GetComponent<Image>();
        if (_art != null)
        {
            _fullTint = _art.color;
        }

        if (countLabel == null)
        {
            // Only a direct child named numberBar is searched, and the label may sit anywhere
            // under it, even inactive.
            Transform bar = transform.Find("numberBar");
            if (bar != null)
            {
                countLabel = bar.GetComponentInChildren<TMP_Text>(includeInactive: true);
            }
        }
    }

    private void OnEnable()
    {
        // Subscribed while enabled only, so a hidden button does not repaint, and Refresh here
        // catches changes made while it was disabled.
        GearCharges.Changed += HandleChanged;
        Refresh();
    }

    private void OnDisable()
    {
        GearCharges.Changed -= HandleChanged;
    }

    /// <summary>
    /// Every gear's change arrives here; the count argument is ignored because Refresh rereads
    /// saved state.
    /// </summary>
    private void HandleChanged(PowerUp changed, int _)
    {
        if (changed == powerUp)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Repaints the label and the button tint from saved state.
    /// </summary>
    public void Refresh()
    {
        // Reading also writes the default for a gear never touched, so the first paint shows a
        // real number.
        int held = GearCharges.Get(powerUp);

        if (countLabel != null)
        {
            countLabel.text = "x" + held;
        }

        if (_art != null)
        {
            // Any positive count restores the authored colour; zero gets the empty tint.
            _art.color = held > 0 ? _fullTint : emptyTint;
        }
    }
}
