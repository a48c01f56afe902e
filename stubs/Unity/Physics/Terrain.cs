// Stand-in for UnityEngine.Terrain, TerrainData and TerrainLayer: the terrain's size, its painted layers and
// the splat (alphamap) weights per texel, which scripts read to tell what surface a point is on.
using System;

namespace UnityEngine
{
    public partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
    }

    public partial class TerrainData : Object
    {
        int _alphaRes = 16;
        TerrainLayer[] _layers = Array.Empty<TerrainLayer>();
        float[,,] _alpha = new float[16, 16, 0];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int alphamapWidth => _alphaRes;
        public int alphamapHeight => _alphaRes;
        public int alphamapLayers => _alpha.GetLength(2);

        // Setting the layers resizes the splat map; a layer added to an empty map paints it whole.
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = value != null ? (TerrainLayer[])value.Clone() : Array.Empty<TerrainLayer>();
                var a = new float[_alphaRes, _alphaRes, _layers.Length];
                int keep = Math.Min(_layers.Length, _alpha.GetLength(2));
                for (int y = 0; y < _alphaRes; y++)
                    for (int x = 0; x < _alphaRes; x++)
                    {
                        float sum = 0f;
                        for (int l = 0; l < keep; l++) { a[y, x, l] = _alpha[y, x, l]; sum += a[y, x, l]; }
                        if (sum <= 0f && _layers.Length > 0) a[y, x, 0] = 1f;
                    }
                _alpha = a;
            }
        }

        // [y, x, layer] weights of the width x height block starting at texel (x, y).
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = _alpha.GetLength(2);
            var r = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++)
                        r[j, i, l] = _alpha[Mathf.Clamp(y + j, 0, _alphaRes - 1), Mathf.Clamp(x + i, 0, _alphaRes - 1), l];
            return r;
        }
    }

    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
