using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The legacy uGUI stamina bar: a filled image that follows the runner's stamina.
/// </summary>
public class StaminaBarUI : MonoBehaviour
{
    /// <summary>
    /// The runner's stamina, 0 to 100, on every real change. A plain delegate rather than an
    /// event, because the runner raises it from outside this class.
    /// </summary>
    public static Action<float> OnStaminaUIChange;

    [Tooltip("UI Image in Filled mode.")]
    [SerializeField] private Image fill;
    [SerializeField] private float maxStamina = 100f;

    private void OnEnable() => OnStaminaUIChange += Show;

    private void OnDisable() => OnStaminaUIChange -= Show;

    private void Show(float stamina)
    {
        if (fill != null && maxStamina > 0f) fill.fillAmount = Mathf.Clamp01(stamina / maxStamina);
    }
}
