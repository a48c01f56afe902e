using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class LoadingScreenController : MonoBehaviour
{
    /// <summary>
    /// Static so the scene that opens this screen sets the target before loading it.
    /// </summary>
    public static string NextScene = "Map_2";

    [SerializeField] private Image barFilled;           // UI/Image with Filled mode
    [SerializeField] private TMP_Text percentageText;   // Percentage display

    IEnumerator Start()
    {
        SetProgress(0f);

        // Heavy work is deferred to this frame so the screen shows first.
        // Clear leftovers from the previous scene before loading the next one
        // to keep memory down on mobile.
        yield return null;
        yield return Resources.UnloadUnusedAssets();
        System.GC.Collect();

        SetProgress(0.1f);

        AsyncOperation op = SceneManager.LoadSceneAsync(NextScene);
        // Activation is held back so the bar can reach 100% first; Unity's progress stops at 0.9
        // until activation is allowed.
        op.allowSceneActivation = false;

        while (op.progress < 0.9f)
        {
            // Progress runs from 0.1 up to 1.0 as the load nears 0.9; for example op.progress 0.45
            // shows 55%.
            SetProgress(0.1f + op.progress);
            yield return null;
        }

        SetProgress(1f);
        // Show 100% for a frame before switching
        yield return null;

        op.allowSceneActivation = true;
    }

    private void SetProgress(float t)
    {
        if (barFilled != null)
        {
            barFilled.fillAmount = t;
        }

        if (percentageText != null)
        {
            // Rounded, so 0.995 already reads as 100%.
            int percentage = Mathf.RoundToInt(t * 100);
            percentageText.text = percentage + "%";
        }
    }
}
