using UnityEngine;

/// <summary>
/// The far side seen through a RiftPortal. A hidden camera stands at the destination where the
/// viewer would stand relative to the doorway, and renders only the doorway's patch of screen
/// into a texture the portal's surface material shows (<c>_ViewTex</c>, placed by
/// <c>_ViewRect</c>; <c>_HasView</c> turns it on). It renders only while the doorway is open,
/// on screen and has somewhere to lead.
/// </summary>
public class RiftPortalView : System.IDisposable
{
    static readonly int ViewTexId  = Shader.PropertyToID("_ViewTex");
    static readonly int ViewRectId = Shader.PropertyToID("_ViewRect");
    static readonly int HasViewId  = Shader.PropertyToID("_HasView");

    // The viewer looks into the doorway, so the destination is entered facing away from it.
    static readonly Quaternion Flip = Quaternion.Euler(0f, 180f, 0f);

    readonly Material _surface;
    Camera _cam;
    RenderTexture _rt;

    public RiftPortalView(Material surface)
    {
        _surface = surface;
        if (_surface != null) _surface.SetFloat(HasViewId, 0f);
    }

    /// <summary>
    /// Places the view camera for this frame, or turns it off when there is nothing to show.
    /// </summary>
    public void Update(Camera cam, Transform portal, float radius, bool visible, bool hasDestination,
                       Vector3 destPos, Quaternion destRot)
    {
        if (_surface == null || cam == null || portal == null || !visible || !hasDestination || radius <= 0f
            || !ScreenPatch(cam, portal.position, radius, out Rect patch))
        {
            Hide();
            return;
        }

        Ensure(cam);
        _cam.CopyFrom(cam);
        // CopyFrom takes the main camera's target and rect, so both are set again after it.
        _cam.targetTexture = _rt;
        _cam.rect = patch;
        _cam.depth = cam.depth - 1f;

        // The viewer's pose relative to the doorway, carried to the destination.
        Quaternion toDest = destRot * Flip * Quaternion.Inverse(portal.rotation);
        Vector3 offset = cam.transform.position - portal.position;
        _cam.transform.SetPositionAndRotation(destPos + toDest * offset, toDest * cam.transform.rotation);
        // Nothing between the viewer's stand-in and the destination point is drawn.
        _cam.nearClipPlane = Mathf.Max(cam.nearClipPlane, offset.magnitude - radius);
        _cam.enabled = true;

        _surface.SetVector(ViewRectId, new Vector4(patch.x, patch.y, patch.width, patch.height));
        _surface.SetFloat(HasViewId, 1f);
    }

    /// <summary>Stops rendering and frees the texture; the next Update builds it again.</summary>
    public void Release()
    {
        Hide();
        if (_rt != null)
        {
            _rt.Release();
            Object.Destroy(_rt);
            _rt = null;
        }
    }

    public void Dispose()
    {
        Release();
        if (_cam != null) Object.Destroy(_cam.gameObject);
        _cam = null;
    }

    void Hide()
    {
        if (_cam != null) _cam.enabled = false;
        if (_surface != null) _surface.SetFloat(HasViewId, 0f);
    }

    void Ensure(Camera main)
    {
        if (_cam == null)
        {
            var go = new GameObject("RiftPortalView") { hideFlags = HideFlags.HideAndDontSave };
            _cam = go.AddComponent<Camera>();
            _cam.enabled = false;
        }
        // Half the screen's resolution: the view sits behind the surface's own glow.
        int w = Mathf.Max(64, main.pixelWidth / 2), h = Mathf.Max(64, main.pixelHeight / 2);
        if (_rt != null && (_rt.width != w || _rt.height != h)) Release();
        if (_rt == null)
        {
            _rt = new RenderTexture(w, h, 24) { name = "RiftPortalView", hideFlags = HideFlags.HideAndDontSave };
            _rt.Create();
            _surface.SetTexture(ViewTexId, _rt);
        }
    }

    // The viewport rectangle the doorway's disc covers, clamped to the screen; false when it is
    // behind the camera or off screen.
    static bool ScreenPatch(Camera cam, Vector3 center, float radius, out Rect patch)
    {
        patch = default;
        Vector3 c = cam.WorldToViewportPoint(center);
        if (c.z <= 0f) return false;
        Vector3 right = cam.WorldToViewportPoint(center + cam.transform.right * radius);
        Vector3 up = cam.WorldToViewportPoint(center + cam.transform.up * radius);
        float rx = Mathf.Abs(right.x - c.x), ry = Mathf.Abs(up.y - c.y);
        float xMin = Mathf.Max(0f, c.x - rx), xMax = Mathf.Min(1f, c.x + rx);
        float yMin = Mathf.Max(0f, c.y - ry), yMax = Mathf.Min(1f, c.y + ry);
        if (xMax <= xMin || yMax <= yMin) return false;
        patch = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        return true;
    }
}
