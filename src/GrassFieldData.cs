/*
 * Stores baked grass seeds as 20-byte records packed into one byte array, with each chunk naming a
 * contiguous run of records by start and count plus its bounds. Write packs one seed into a
 * caller's buffer at a record index and Read unpacks it, so both must keep the same byte offsets.
 */
using System;
using UnityEngine;

// The baked tuft seeds of one field: a byte[] (hidden from the inspector), split into chunks so
// submissions can be frustum-culled.
public class GrassFieldData : ScriptableObject
{
    [Serializable]
    public struct Chunk
    {
        public Bounds bounds;
        public int start;
        public int count;
    }

    public const int Stride = 20;

    public Chunk[] chunks = new Chunk[0];
    [HideInInspector] public byte[] tufts = new byte[0];

    public int TuftCount => tufts.Length / Stride;

    // Decode one seed: position, yaw (radians), scale, color (alpha = rank), sun exposure (0..1).
    public void Read(int i, out Vector3 position, out float yaw, out float scale, out Color color, out float sun)
    {
        int o = i * Stride;
        position = new Vector3(BitConverter.ToSingle(tufts, o), BitConverter.ToSingle(tufts, o + 4), BitConverter.ToSingle(tufts, o + 8));
        yaw = tufts[o + 12] / 255f * Mathf.PI * 2f;
        // Scale is quantised over 0.6 to 1.4, so byte 128 gives 0.6 + 0.8 × 128/255 ≈ 1.0.
        scale = Mathf.Lerp(0.6f, 1.4f, tufts[o + 13] / 255f);
        color = new Color(tufts[o + 14] / 255f, tufts[o + 15] / 255f, tufts[o + 16] / 255f, tufts[o + 17] / 255f);
        sun = tufts[o + 18] / 255f;
    }

    public static void Write(byte[] buffer, int i, Vector3 position, float yaw, float scale, Color color, float rank, float sun)
    {
        int o = i * Stride;
        Buffer.BlockCopy(BitConverter.GetBytes(position.x), 0, buffer, o, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(position.y), 0, buffer, o + 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(position.z), 0, buffer, o + 8, 4);
        // Yaw wraps into one turn first, so −π/2 becomes 3π/2, or 0.75 × 255 = 191.25, stored as
        // 191.
        buffer[o + 12] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Repeat(yaw, Mathf.PI * 2f) / (Mathf.PI * 2f) * 255f), 0, 255);
        buffer[o + 13] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.InverseLerp(0.6f, 1.4f, scale) * 255f), 0, 255);
        Color32 c = color;
        buffer[o + 14] = c.r; buffer[o + 15] = c.g; buffer[o + 16] = c.b;
        // The rank, not the colour's alpha, fills byte 17, which Read returns as color.a.
        buffer[o + 17] = (byte)Mathf.Clamp(Mathf.RoundToInt(rank * 255f), 0, 255);
        buffer[o + 18] = (byte)Mathf.Clamp(Mathf.RoundToInt(sun * 255f), 0, 255);
    }
}
