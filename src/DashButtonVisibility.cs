using UnityEngine;

/// <summary>
/// Shows or hides the on-screen dash button (attach to its root GameObject,
/// which needs a CanvasGroup) depending on whether the local player currently
/// has the dash powerup. Uses alpha 0 + disabled interaction rather than
/// SetActive(false) so layout/animations aren't torn down every frame.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class DashButtonVisibility : MonoBehaviour
{
    [Tooltip("Optional explicit DashSystem. If left empty, DashSystem.Instance (the local player's instance) is used.")]
    public DashSystem dashSystem;

    private CanvasGroup _group;

    private void Awake()
    {
        _group = GetComponent<CanvasGroup>();
        // Hidden from the start so it does not flash visible before the first Update.
        Apply(false);
    }

    private void Update()
    {
        // Falls back to the static instance each frame, so it follows whichever DashSystem was
        // bound last.
        var ds = dashSystem != null ? dashSystem : DashSystem.Instance;
        bool visible = ds != null && ds.IsActive;
        Apply(visible);
    }

    private void Apply(bool visible)
    {
        if (_group == null) return;
        // Interaction and raycast blocking go off with the alpha so an invisible button cannot be
        // pressed.
        _group.alpha = visible ? 1f : 0f;
        _group.interactable = visible;
        _group.blocksRaycasts = visible;
    }
}
