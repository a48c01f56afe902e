using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Draws a crowd of instanced far-background structures around the map. Every structure shares ONE mesh
// and one material per submesh, drawn with GPU instancing: a single instanced draw per occupied sector
// and submesh, for each camera.
//
// The placements list is serialized into the scene, so the skyline is identical on every run and in
// every build. Placements are bucketed into `sectors` angular bands around `centre`; a band outside
// the camera's view is skipped whole.
[ExecuteAlways]
public class DistantDistrictField : MonoBehaviour
{
    public Mesh mesh;                        // shared mesh for every structure
    public Material[] materials;             // one per submesh, normally a single shared material
    public Vector3 centre;                   // sectors are angular bands around this point (map centre)
    public List<Matrix4x4> placements = new List<Matrix4x4>();
    [Range(1f, 16f)]
    public int sectors = 8;

    List<Matrix4x4>[] _bySector;
    Bounds[] _bounds;
    int _builtCount = -1;

    void OnEnable() { RenderPipelineManager.beginCameraRendering += Draw; }
    void OnDisable() { RenderPipelineManager.beginCameraRendering -= Draw; }

    // Buckets the placements by sector, so they are rebuilt only when the list changes — never per frame.
    void BuildSectors()
    {
        _bySector = new List<Matrix4x4>[sectors];
        _bounds = new Bounds[sectors];
        var found = new bool[sectors];
        for (int s = 0; s < sectors; s++) _bySector[s] = new List<Matrix4x4>();

        foreach (var m in placements)
        {
            Vector3 p = m.GetColumn(3);
            // Atan2 gives -π..π, and adding π maps it to 0..2π. This is then split into `sectors`
            // equal bands, 45° each for 8. The clamp catches exactly 2π.
            int s = Mathf.Clamp(Mathf.FloorToInt((Mathf.Atan2(p.z - centre.z, p.x - centre.x) + Mathf.PI)
                                                 / (2f * Mathf.PI) * sectors), 0, sectors - 1);
            _bySector[s].Add(m);

            // World bounds of ONE structure under its real transform (rotation included), unioned per
            // sector.
            var b = mesh.bounds;
            // All eight corners are transformed, since a rotated box's world AABB is wider than
            // its transformed centre and extents.
            var one = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int k = 0; k < 8; k++)
                one.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1))));
            // The first structure seeds the sector bounds, so the default zero-size bounds at the
            // origin are never unioned in.
            if (!found[s]) { _bounds[s] = one; found[s] = true; }
            else _bounds[s].Encapsulate(one);
        }
        // Only a change in count triggers a rebuild in Draw.
        _builtCount = placements.Count;
    }

    void Draw(ScriptableRenderContext _, Camera cam)
    {
        // `this == null` catches a destroyed component still reached through the static pipeline
        // event.
        if (this == null || !isActiveAndEnabled || mesh == null || materials == null || placements.Count == 0) return;
        if (cam.cameraType == CameraType.Preview || cam.cameraType == CameraType.Reflection) return;

        // Also rebuilds when `sectors` was changed, so array lengths always match the loop below.
        if (_bySector == null || _builtCount != placements.Count || _bySector.Length != sectors) BuildSectors();

        // A sector whose bounds lie outside the camera's frustum is skipped whole.
        var planes = GeometryUtility.CalculateFrustumPlanes(cam);
        for (int s = 0; s < sectors; s++)
        {
            var list = _bySector[s];
            if (list.Count == 0 || !GeometryUtility.TestPlanesAABB(planes, _bounds[s])) continue;
            // Submeshes without a matching material are not drawn.
            for (int sub = 0; sub < mesh.subMeshCount && sub < materials.Length; sub++)
            {
                var mat = materials[sub];
                if (mat == null) continue;
                var rp = new RenderParams(mat)
                {
                    camera = cam,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                    worldBounds = _bounds[s],            // bounds of this sector's instances
                    layer = gameObject.layer,
                };
                Graphics.RenderMeshInstanced(ref rp, mesh, sub, list);
            }
        }
    }
}
