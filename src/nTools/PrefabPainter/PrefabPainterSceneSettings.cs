/*
 * A component holding one public GameObject reference for other code.
 */
using UnityEngine;

namespace nTools.PrefabPainter
{
    public class PrefabPainterSceneSettings : MonoBehaviour
    {
        public GameObject parentForPrefabs;
    }
}
