using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fills a bar with the current height between the game's minimum and maximum.
/// </summary>
public class HeightUI : MonoBehaviour
{
    public Image heightFillBar;

    /// <summary>
    /// Runs on the physics step, so the bar follows at the fixed timestep, not per rendered frame.
    /// </summary>
    private void FixedUpdate()
    {
        UpdateHeight();
    }

    private void UpdateHeight()
    {
        float current = GameManager.Instance.CurrentHeight;
        float minimum = GameManager.Instance.minimumHeight;
        float maximum = GameManager.Instance.maximumHeight;
        // Maps height to 0..1, for example min 0, max 200, current 50 gives 0.25. Equal minimum
        // and maximum divide by zero.
        heightFillBar.fillAmount = (current - minimum) / (maximum - minimum);
    }
}
