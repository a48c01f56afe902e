using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Keeps a backdrop picture framed as it was laid out while the stage camera
/// zooms or shifts its lens.
/// </summary>
/// <remarks>
/// Before the stage camera renders, its zoom relative to the reference camera
/// and the cancelling lens shift are written to the material's <c>_View</c>
/// vector as (shift x, shift y, scale, 0).
/// </remarks>
[RequireComponent(typeof(Renderer))]
public class StageBackdropView : MonoBehaviour
{
    [Tooltip("The camera the picture was laid out for. Its lens is zoom 1, no shift.")]
    [SerializeField] private CinemachineCamera reference;

    [Tooltip("The camera that renders the stage.")]
    [SerializeField] private Camera stageCamera;

    private static readonly int ViewId = Shader.PropertyToID("_View");

    private Renderer _renderer;
    private MaterialPropertyBlock _block;

    private void OnEnable()
    {
        _renderer = GetComponent<Renderer>();
        // The block is kept across disable and enable rather than reallocated.
        _block ??= new MaterialPropertyBlock();
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
    }

    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
    }

    private void OnBeginCamera(ScriptableRenderContext context, Camera cam)
    {
        // The callback fires for every camera URP renders; only the stage camera gets the
        // correction.
        if (cam != stageCamera || reference == null)
        {
            return;
        }

        // Scale by the ratio of the reference's half-angle tangent to the camera's.
        float scale = Mathf.Tan(reference.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad)
                    / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Lens shift is a fraction of the sensor; the horizontal part is turned
        // into a fraction of the screen. A sensor without height counts as 1.5.
        Vector2 shift = Vector2.zero;
        if (cam.usePhysicalProperties)
        {
            float sensorAspect = cam.sensorSize.y > 0f ? cam.sensorSize.x / cam.sensorSize.y : 1.5f;
            // Negated to cancel the camera's shift; e.g. lens shift x 0.2 with sensor aspect 1.5
            // on a 16:9 view gives −0.2·1.5/1.778 ≈ −0.169.
            shift = new Vector2(-cam.lensShift.x * sensorAspect / cam.aspect, -cam.lensShift.y);
        }

        // Reading the existing block first keeps any other properties already set on this
        // renderer.
        _renderer.GetPropertyBlock(_block);
        _block.SetVector(ViewId, new Vector4(shift.x, shift.y, scale, 0f));
        _renderer.SetPropertyBlock(_block);
    }
}
