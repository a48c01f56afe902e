/*
 * Relays a Toggle's value changes to one inspector event for on and another for off. It also sets
 * the active state of every listed GameObject to match the toggle's value. The listener is added
 * in Awake.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class ToggleCallbackScript : MonoBehaviour
{
    [Header("Toggle Callbacks")]
    [SerializeField] private UnityEvent onToggleOn;
    [SerializeField] private UnityEvent onToggleOff;

    [Header("SetActive of Game Objects according to Toggle Callbacks")]
    [SerializeField] private GameObject[] toggleGameObjects;

    [Header("Toggle Reference")]
    [SerializeField] private Toggle toggle;

    private void Reset()
    {
        // Runs in the editor when the component is added or reset. RequireComponent guarantees a
        // Toggle is there to find.
        toggle = GetComponent<Toggle>();
    }

    private void Awake()
    {
        toggle.onValueChanged.AddListener(OnToggleChanged);
    }

    private void OnToggleChanged(bool value)
    {
        if (value == true)
        {
            onToggleOn?.Invoke();
        }
        else
        {
            onToggleOff?.Invoke();
        }
        if (toggleGameObjects.Length == 0)
        {
            return;
        }
        for (int i = 0; i < toggleGameObjects.Length; i++)
        {
            // Each object stays active exactly while the toggle is on.
            toggleGameObjects[i].SetActive(value);
        }
    }
}
