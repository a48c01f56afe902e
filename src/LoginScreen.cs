using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The legacy uGUI login panel: guest, Google Play, Apple and Facebook sign-in
/// through <see cref="AuthFlow"/>, with its status line. When a sign-in completes
/// the panel and its forms close and <see cref="OnAuthCompleted"/> tells the home.
/// </summary>
public class LoginScreen : MonoBehaviour
{
    /// <summary>Raised once a sign-in from this panel has completed and the panel has closed.</summary>
    public static event Action OnAuthCompleted;

    [SerializeField] private Button guestButton;
    [SerializeField] private Button googleButton;
    [SerializeField] private Button appleButton;
    [SerializeField] private Button facebookButton;
    [SerializeField] private TMP_Text statusText;

    [Tooltip("The panel's sub-forms (e.g. the email form). Closed with the panel.")]
    [SerializeField] private GameObject[] authPanels;

    private void Awake()
    {
        if (guestButton != null) guestButton.onClick.AddListener(() => AuthFlow.RunAsync(AuthFlow.GuestAsync));
        WireProvider(googleButton, "google_play");
        WireProvider(appleButton, "apple");
        WireProvider(facebookButton, "facebook");
    }

    private void OnEnable()
    {
        AuthFlow.StatusChanged += SetStatus;
        AuthFlow.BusyChanged += SetBusy;
        AuthFlow.Completed += HandleCompleted;
        SetStatus(string.Empty);
        SetBusy(AuthFlow.IsBusy);
    }

    private void OnDisable()
    {
        AuthFlow.StatusChanged -= SetStatus;
        AuthFlow.BusyChanged -= SetBusy;
        AuthFlow.Completed -= HandleCompleted;
    }

    /// <summary>Closes every sub-form and clears the status line.</summary>
    public void CloseAuthPanels()
    {
        if (authPanels != null)
        {
            foreach (GameObject panel in authPanels)
            {
                if (panel != null && panel.activeSelf) panel.SetActive(false);
            }
        }
        SetStatus(string.Empty);
    }

    private void WireProvider(Button button, string providerKey)
    {
        if (button == null) return;
        button.onClick.AddListener(() =>
        {
            // Checked on each press, so a provider can become available without rewiring.
            if (!AuthFlow.IsProviderAvailable(providerKey))
            {
                SetStatus(L10n.Get("sign_in.provider_unavailable", AuthFlow.DisplayNameFor(providerKey)));
                return;
            }
            AuthFlow.RunAsync(() => AuthFlow.SocialAsync(providerKey));
        });
    }

    private void HandleCompleted()
    {
        CloseAuthPanels();
        gameObject.SetActive(false);
        OnAuthCompleted?.Invoke();
    }

    private void SetStatus(string message)
    {
        if (statusText == null) return;
        statusText.text = message ?? string.Empty;
        statusText.gameObject.SetActive(!string.IsNullOrEmpty(message));
    }

    private void SetBusy(bool busy)
    {
        foreach (Button button in new[] { guestButton, googleButton, appleButton, facebookButton })
        {
            if (button != null) button.interactable = !busy;
        }
    }
}
