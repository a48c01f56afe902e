/*
 * Picks the dust colour a footstep leaves from whatever collider the foot touched. Terrain is
 * sampled on every call at the contact point, by its heaviest splat layer. Any other collider is
 * classified once, by keywords in its own, its parent's, its material's and its texture's names,
 * with a tint from the material as the fallback, and the result is kept per collider. Texture
 * averages have their own cache, so colliders sharing one texture read it back from the GPU only
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One answer to "what does this leave on a shoe": keyword from the collider or its
/// material, else the albedo average. Shared by every player's footsteps.
/// </summary>
public static class SurfaceDust
{
    /// <summary>Pale sand, when nothing says otherwise.</summary>
    public static readonly Color Default = new Color(0.78f, 0.72f, 0.63f);

    private static readonly Color Grass = new Color(0.66f, 0.52f, 0.36f);
    private static readonly Color Dirt = new Color(0.66f, 0.64f, 0.6f);
    private static readonly Color Metal = new Color(0.8f, 0.8f, 0.82f);
    private static readonly Color Candy = new Color(0.88f, 0.8f, 0.92f);
    private static readonly Color Stone = new Color(0.72f, 0.7f, 0.67f);

    /// <summary>
    /// Entries are only ever added, so a collider keeps the colour it first got.
    /// </summary>
    private static readonly Dictionary<Collider, Color> _byCollider = new Dictionary<Collider, Color>();
    private static readonly Dictionary<Texture, Color> _texAvg = new Dictionary<Texture, Color>();

    public static Color ColorFor(Collider col, Vector3 at)
    {
        if (col == null)
        {
            return Default;
        }
        // Terrain bypasses the cache because its colour depends on where on it the foot lands.
        var tc = col as TerrainCollider;
        if (tc != null)
        {
            return FromTerrain(tc, at);
        }
        if (_byCollider.TryGetValue(col, out var cached))
        {
            return cached;
        }
        var c = Compute(col);
        _byCollider[col] = c;
        return c;
    }

    private static Color Compute(Collider col)
    {
        // Example: a collider "Step" under a parent "Garden" with material "Lawn_Mat" builds
        // "step|garden|lawn_mat", which matches "lawn" below and returns Grass.
        string key = (col.name + "|" + (col.transform.parent != null ? col.transform.parent.name : "")).ToLower();
        // Search order is the collider itself, then its children, then its parents, so a bare
        // collider object still finds the visible mesh's material.
        Renderer rend = col.GetComponent<Renderer>();
        if (rend == null)
        {
            rend = col.GetComponentInChildren<Renderer>();
        }
        if (rend == null)
        {
            rend = col.GetComponentInParent<Renderer>();
        }
        Material m = rend != null ? rend.sharedMaterial : null;
        if (m != null)
        {
            key += "|" + m.name.ToLower() + (m.mainTexture != null ? "|" + m.mainTexture.name.ToLower() : "");
        }

        // The first match wins, so a key holding both "van" and "grass" returns Metal, and
        // "candy_van" returns Candy.
        if (Has(key, "gummy", "candy", "marble", "lollipop"))
        {
            return Candy;
        }
        if (Has(key, "steel", "metal", "beam", "container", "tyre", "tire", "car", "van", "dumpster", "barrel", "ladder", "crane"))
        {
            return Metal;
        }
        if (Has(key, "grass", "lawn", "moss", "meadow", "turf"))
        {
            return Grass;
        }
        if (Has(key, "dirt", "soil", "mud", "sand", "gravel"))
        {
            return Dirt;
        }
        if (Has(key, "concrete", "cement", "rubble", "brick", "plaster", "asphalt", "road", "street", "pave", "stone", "rock"))
        {
            return Stone;
        }

        // With no keyword hit, the tint comes from the texture average, then _BaseColor, then
        // _Color, and otherwise it is the default sand.
        Color avg;
        if (m != null && m.mainTexture != null)
        {
            avg = Average(m.mainTexture);
        }
        else if (m != null && m.HasProperty("_BaseColor"))
        {
            avg = m.GetColor("_BaseColor");
        }
        else if (m != null && m.HasProperty("_Color"))
        {
            avg = m.GetColor("_Color");
        }
        else
        {
            return Default;
        }
        return FromAlbedo(avg);
    }

    // Green reads as grass; anything else keeps its hue, washed out and lifted to a dusty brightness.
    private static Color FromAlbedo(Color a)
    {
        // Example: brick red (0.6, 0.2, 0.2) has h 0, s 0.67 and v 0.6, so s becomes 0.3 and v
        // becomes 0.6*0.6+0.42 = 0.78, a pale dusty red. Pure green has h 0.33 and s 1, so it
        // returns Grass.
        Color.RGBToHSV(a, out float h, out float s, out float v);
        if (h > 0.19f && h < 0.47f && s > 0.18f)
        {
            return Grass;
        }
        s *= 0.45f;
        // Black would give 0.42 and is lifted to 0.62; white would give 1.02 and is capped at 0.8.
        v = Mathf.Clamp(v * 0.6f + 0.42f, 0.62f, 0.8f);
        return Color.HSVToRGB(h, s, v);
    }

    // Which layer's weight is highest where the foot lands, and that layer's own texture.
    private static Color FromTerrain(TerrainCollider tc, Vector3 at)
    {
        Terrain terr = tc.GetComponent<Terrain>();
        if (terr == null || terr.terrainData == null)
        {
            return Grass;
        }
        TerrainData td = terr.terrainData;
        Vector3 p = at - terr.transform.position;
        // Example: a 1000 m terrain with a 513-wide alphamap maps p.x 500 to cell 500/1000*512 =
        // 256. The clamp keeps points just off the edge on the border cell.
        int x = Mathf.Clamp(Mathf.RoundToInt(p.x / td.size.x * (td.alphamapWidth - 1)), 0, td.alphamapWidth - 1);
        int z = Mathf.Clamp(Mathf.RoundToInt(p.z / td.size.z * (td.alphamapHeight - 1)), 0, td.alphamapHeight - 1);
        float[,,] maps = td.GetAlphamaps(x, z, 1, 1);
        int best = 0;
        float bestW = -1f;
        // Strict > keeps the lower index on ties.
        for (int i = 0; i < td.alphamapLayers; i++)
        {
            if (maps[0, 0, i] > bestW)
            {
                bestW = maps[0, 0, i];
                best = i;
            }
        }
        var layers = td.terrainLayers;
        TerrainLayer tl = layers != null && best < layers.Length ? layers[best] : null;
        if (tl == null)
        {
            return Grass;
        }
        string key = (tl.name + "|" + (tl.diffuseTexture != null ? tl.diffuseTexture.name : "")).ToLower();
        if (Has(key, "grass", "moss"))
        {
            return Grass;
        }
        if (Has(key, "dirt", "soil", "mud", "sand", "gravel"))
        {
            return Dirt;
        }
        if (Has(key, "rock", "stone", "cliff"))
        {
            return Stone;
        }
        return tl.diffuseTexture != null ? FromAlbedo(Average(tl.diffuseTexture)) : Grass;
    }

    // 8x8 box filter, since the layer textures are small and high-frequency.
    private static Color Average(Texture tex)
    {
        if (_texAvg.TryGetValue(tex, out Color avg))
        {
            return avg;
        }
        var rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Restored in finally, so a failed blit or read still leaves rendering on its previous
        // target.
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var small = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            small.Apply();
            var px = small.GetPixels();
            Color sum = Color.black;
            foreach (var p in px)
            {
                sum += p;
            }
            avg = sum / px.Length;
            Object.Destroy(small);
        }
        catch
        {
            // The fallback is cached like a real average, so a failing texture is not retried.
            avg = Default;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
        avg.a = 1f;
        _texAvg[tex] = avg;
        return avg;
    }

    /// <summary>
    /// Case-sensitive substring test: callers lower-case the key, and every keyword is lower case.
    /// </summary>
    private static bool Has(string s, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (s.Contains(k))
            {
                return true;
            }
        }
        return false;
    }
}
