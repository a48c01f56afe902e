using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Drives per-zone post grading from the camera position: each zone is an invisible box
/// with its own Volume. Inside the box the volume is at full weight; outside, the weight
/// fades to zero over blend metres. A zone with no blend is a hard cut at the box edge.
/// </summary>
[ExecuteAlways]
public class PostZones : MonoBehaviour
{
    [System.Serializable] public struct Zone
    {
        public string name;          // overworld, island, cave, temple...
        public Volume volume;        // per-zone grade
        public Bounds box;           // outside distance is measured from here
        public float blend;          // metres out from the box over which this zone fades out
    }
    public Zone[] zones = new Zone[0];

    /// <summary>
    /// Disabling in OnEnable means LateUpdate never runs in batch mode, so no volume weights are
    /// touched there.
    /// </summary>
    void OnEnable() { if (Application.isBatchMode) enabled = false; } // headless server: grading is client-only

    /// Each frame the main camera drives the weights. [ExecuteAlways] runs this in edit
    /// mode too, so the grading previews in the scene.
    void LateUpdate()
    {
        var cam = Camera.main;
        if (cam != null) UpdateFor(cam.transform.position);
    }

    /// Drive the weights from a given eye position.
    public void UpdateFor(Vector3 eye)
    {
        foreach (var t in zones)
        {
            // The copy is needed only because foreach variables are read-only; Volume is a
            // reference, so setting weight still reaches the scene object.
            var z = t;
            if (z.volume == null) continue;
            // SqrDistance is zero anywhere inside the box, so the weight is 1 throughout it.
            // Example: blend 4, eye 1 m outside gives weight 0.75; 4 m or more gives 0.
            float dist = Mathf.Sqrt(z.box.SqrDistance(eye));
            // Zero or negative blend is a hard cut: full weight inside or on the box surface, none
            // anywhere outside.
            z.volume.weight = z.blend > 0f ? 1f - Mathf.Clamp01(dist / z.blend)
                                           : (dist > 0f ? 0f : 1f);
        }
    }
}
