using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Moves what a menu camera looks at across the screen, without moving the
/// camera: the shift belongs to the lens, not to the transform.
/// </summary>
/// <remarks>
/// Applied at the Finalize stage as a physical lens shift, after body and aim
/// have placed the camera.
/// </remarks>
[ExecuteAlways]
public class StageLensShift : CinemachineExtension
{
    [Tooltip("How far to move the picture, as a fraction of the screen: "
             + "x 0.35 puts what the camera looks at 0.85 of the way across.")]
    [SerializeField] private Vector2 screenShift = new Vector2(0.353f, 0f);

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcam,
        CinemachineCore.Stage stage,
        ref CameraState state,
        float deltaTime)
    {
        // Only Finalize runs late enough that body and aim cannot overwrite the lens.
        if (stage != CinemachineCore.Stage.Finalize)
        {
            return;
        }

        LensSettings lens = state.Lens;

        // Sensor aspect, counted as 1.5 when the sensor has no height.
        Vector2 sensor = lens.PhysicalProperties.SensorSize;
        float sensorAspect = sensor.y > 0f ? sensor.x / sensor.y : 1.5f;

        // The output camera's aspect, or the screen's when no brain is found.
        CinemachineBrain brain = CinemachineCore.FindPotentialTargetBrain(vcam);
        float viewAspect = brain != null && brain.OutputCamera != null
            ? brain.OutputCamera.aspect
            : (float)Screen.width / Mathf.Max(1, Screen.height);

        // Lens shift only takes effect in physical mode, so the mode is forced whatever the camera
        // was set to.
        lens.ModeOverride = LensSettings.OverrideModes.Physical;
        // Fit keeps the shift's meaning independent of the output's proportions.
        lens.PhysicalProperties.GateFit = Camera.GateFitMode.Vertical;
        lens.PhysicalProperties.LensShift = new Vector2(
            -screenShift.x * viewAspect / sensorAspect,
            -screenShift.y);

        state.Lens = lens;
    }
}
