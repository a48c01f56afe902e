/*
 * Maps a raycast hit to a SurfaceType by trying sources in a fixed order and returning the first
 * one that yields a non-Default answer. Resolve walks that chain; FromName is the shared keyword
 * matcher applied to material, terrain layer, texture, shader and object names;
 * DominantTerrainLayer samples the splat map under the hit point. ZoneOverride is shared static
 * state a level can assign to classify positions before any name matching.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Decides which SurfaceType sits under a raycast hit.
    /// Priority: explicit SurfaceTag > zone override > named physics material > dominant terrain layer > name heuristic.
    /// </summary>
    public static class SurfaceResolver
    {
        /// <summary>Optional: zone-based override supplied by the level (return Default to defer).</summary>
        public static System.Func<Vector3, SurfaceType> ZoneOverride;

        /// <summary>
        /// Callers pass a hit from their own raycast; the result depends only on the hit's
        /// collider, point and the current ZoneOverride.
        /// </summary>
        public static SurfaceType Resolve(RaycastHit hit)
        {
            // A hit with no collider, such as a default RaycastHit from a missed cast, resolves to
            // Default.
            if (hit.collider == null) return SurfaceType.Default;

            // 1) Explicit tag — most reliable.
            SurfaceTag tag = hit.collider.GetComponentInParent<SurfaceTag>();
            // The tag wins even when its surface is Default, so a tag can force Default and skip
            // every later step.
            if (tag != null) return tag.surface;

            // 2) Zone override (e.g. forest region of a shared level terrain).
            if (ZoneOverride != null)
            {
                SurfaceType zone = ZoneOverride(hit.point);
                // Returning Default from the override defers to the later steps rather than
                // forcing Default.
                if (zone != SurfaceType.Default) return zone;
            }

            // 3) Physics material name.
            PhysicsMaterial mat = hit.collider.sharedMaterial;
            if (mat != null)
            {
                // This is the collider's physics material, checked before any renderer material.
                SurfaceType fromMat = FromName(mat.name);
                if (fromMat != SurfaceType.Default) return fromMat;
            }

            // 4) Terrain: dominant splat layer at the hit point.
            Terrain terrain = hit.collider.GetComponent<Terrain>();
            // A terrain always ends here: if no layer name matches, the result is Grass, so steps
            // 5 and 6 never run for terrain hits.
            if (terrain != null)
            {
                TerrainLayer layer = DominantTerrainLayer(terrain, hit.point);
                if (layer != null)
                {
                    SurfaceType fromLayer = FromName(layer.name);
                    if (fromLayer == SurfaceType.Default)
                    {
                        // Path layer names read as Sand.
                        if (layer.name.ToLowerInvariant().Contains("path")) fromLayer = SurfaceType.Sand;
                    }
                    if (fromLayer != SurfaceType.Default) return fromLayer;
                }
                return SurfaceType.Grass;
            }

            // 5) Renderer material / texture name.
            Renderer rend = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInChildren<Renderer>();
            // Only the first shared material is checked, in the order material name, main texture
            // name, shader name, each falling through on Default.
            if (rend != null && rend.sharedMaterial != null)
            {
                SurfaceType fromMat = FromName(rend.sharedMaterial.name);
                if (fromMat != SurfaceType.Default) return fromMat;
                if (rend.sharedMaterial.mainTexture != null)
                {
                    fromMat = FromName(rend.sharedMaterial.mainTexture.name);
                    if (fromMat != SurfaceType.Default) return fromMat;
                }
                if (rend.sharedMaterial.shader != null)
                {
                    fromMat = FromName(rend.sharedMaterial.shader.name);
                    if (fromMat != SurfaceType.Default) return fromMat;
                }
            }

            // 6) Last resort: collider/object name.
            return FromName(hit.collider.name);
        }

        /// <summary>Keyword heuristic shared by materials, textures, objects.</summary>
        public static SurfaceType FromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return SurfaceType.Default;
            // Lowercasing makes every keyword match case-insensitive; matching is by substring, so
            // a keyword anywhere in the name counts.
            string n = name.ToLowerInvariant();

            // Vegetation first: a "grass ... bridge" still tells us the ground is grass.
            if (n.Contains("grass") || n.Contains("leaf") || n.Contains("foliage") || n.Contains("moss") || n.Contains("bush") || n.Contains("plant"))
                return SurfaceType.Grass;
            // Group order decides ties: "mossyRock" is Grass because vegetation is checked first,
            // and "mudBrick" is Mud, not Stone.
            if (n.Contains("mud") || n.Contains("swamp"))
                return SurfaceType.Mud;
            if (n.Contains("asphalt") || n.Contains("highway") || n.Contains("tarmac"))
                return SurfaceType.Asphalt;
            // Hard props — before the generic stone/wood groups so "metalCrate" reads as metal.
            if (n.Contains("metal") || n.Contains("steel") || n.Contains("iron") || n.Contains("beam")
                || n.Contains("pipe") || n.Contains("crane") || n.Contains("container")
                || n.Contains("car") || n.Contains("vehicle")
                || n.Contains("slide") || n.Contains("escalator") || n.Contains("lift"))
                return SurfaceType.Metal;
            // Metal is checked before this group, so "metalCrate" reads as Metal while "woodCrate"
            // and "crate" read as Wood.
            if (n.Contains("wood") || n.Contains("bridge") || n.Contains("plank") || n.Contains("crate")
                || n.Contains("log") || n.Contains("bark") || n.Contains("tree"))
                return SurfaceType.Wood;
            // Game-world theme — candy lollipop towers, mushrooms, plastic platforms, board-game bits.
            if (n.Contains("candy") || n.Contains("gummy") || n.Contains("jelly")
                || n.Contains("mushroom") || n.Contains("shroom") || n.Contains("marble")
                || n.Contains("lego") || n.Contains("plastic"))
                return SurfaceType.Candy;
            // Earlier groups take precedence, so "mushroomPuddle" reads as Candy rather than
            // Water.
            if (n.Contains("water") || n.Contains("puddle"))
                return SurfaceType.Water;
            if (n.Contains("sand") || n.Contains("beach") || n.Contains("dirt") || n.Contains("soil") || n.Contains("gravel"))
                return SurfaceType.Sand;
            if (n.Contains("stone") || n.Contains("rock") || n.Contains("concrete") || n.Contains("brick")
                || n.Contains("asphalt") || n.Contains("road") || n.Contains("roof") || n.Contains("floor")
                || n.Contains("wall") || n.Contains("tile"))
                return SurfaceType.Stone;

            // Default tells Resolve to keep trying the next source.
            return SurfaceType.Default;
        }

        /// <summary>
        /// Returns null only when the terrain has no data or no layers, or when the winning
        /// alphamap index has no matching TerrainLayer.
        /// </summary>
        private static TerrainLayer DominantTerrainLayer(Terrain terrain, Vector3 worldPos)
        {
            TerrainData data = terrain.terrainData;
            if (data == null || data.terrainLayers == null || data.terrainLayers.Length == 0) return null;

            // The terrain origin is its corner, so subtracting its position gives offsets from 0
            // to size along X and Z.
            Vector3 local = worldPos - terrain.transform.position;
            // Example: size.x 100, alphamapWidth 513, local.x 50 gives 50 / 100 * 512 = 256;
            // clamping keeps hits just past the edge on the border texel.
            int mapX = Mathf.Clamp(Mathf.RoundToInt(local.x / data.size.x * (data.alphamapWidth - 1)), 0, data.alphamapWidth - 1);
            int mapZ = Mathf.Clamp(Mathf.RoundToInt(local.z / data.size.z * (data.alphamapHeight - 1)), 0, data.alphamapHeight - 1);

            // Reads a single texel, so the weights are indexed [0, 0, layer].
            float[,,] maps = data.GetAlphamaps(mapX, mapZ, 1, 1);
            int bestIdx = 0;
            // Starting at 0 with index 0 means a texel with all weights zero picks the first
            // layer, and equal weights keep the lower index.
            float best = 0f;
            for (int i = 0; i < data.alphamapLayers; i++)
            {
                if (maps[0, 0, i] > best)
                {
                    best = maps[0, 0, i];
                    bestIdx = i;
                }
            }
            // Guards against alphamapLayers exceeding the terrainLayers array.
            return bestIdx < data.terrainLayers.Length ? data.terrainLayers[bestIdx] : null;
        }
    }
}
