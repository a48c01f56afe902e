using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Says what a collider's object is made of, for the footstep surface lookup.
    /// </summary>
    public class SurfaceTag : MonoBehaviour
    {
        /// <summary>
        /// Read by the footstep surface lookup for this collider's object.
        /// </summary>
        public SurfaceType surface;
    }
}
