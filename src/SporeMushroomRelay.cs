using UnityEngine;

/// <summary>
/// On the trigger COPY, never a mushroom: forwards trigger contacts to the field.
/// </summary>
public class SporeMushroomRelay : MonoBehaviour
{
    [HideInInspector] public SporeMushroomField field;
    [HideInInspector] public Transform mushroom;

    /// <summary>
    /// Enter and Stay both forward the contact; the field's cooldowns decide whether it counts.
    /// </summary>
    void OnTriggerEnter(Collider other) { if (field != null) field.Touch(mushroom, other); }
    void OnTriggerStay(Collider other) { if (field != null) field.Touch(mushroom, other); }
}
