/*
 * Turns this object each physics step to face the main camera.
 */
using UnityEngine;

public class LookAtCamera : MonoBehaviour
{
    private void FixedUpdate()
    {
        Vector3 cameraPos = Camera.main.transform.position;
        // Points the object's forward axis at the camera position.
        transform.LookAt(cameraPos);
    }
}
