// Stand-in for UnityEngine.UIElements (UI Toolkit): generateVisualContent's MeshGenerationContext — Allocate gives
// a MeshWriteData that holds the vertices and indices written; painter2D records its path and draw operations.
// Nothing is drawn; the last context of each element is kept for inspection.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero }

    public partial struct Vertex
    {
        public static readonly float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public sealed partial class MeshWriteData
    {
        internal readonly Vertex[] Vertices;
        internal readonly ushort[] Indices;
        int _nextVertex, _nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount, Texture texture)
        {
            Vertices = new Vertex[vertexCount]; Indices = new ushort[indexCount];
        }

        public int vertexCount => Vertices.Length;

        public void SetNextVertex(Vertex vertex)
        {
            if (_nextVertex >= Vertices.Length) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices written than allocated.");
            Vertices[_nextVertex++] = vertex;
        }
        public void SetNextIndex(ushort index)
        {
            if (_nextIndex >= Indices.Length) throw new ArgumentOutOfRangeException(nameof(index), "More indices written than allocated.");
            if (index >= Vertices.Length) throw new ArgumentOutOfRangeException(nameof(index), "Index refers past the allocated vertices.");
            Indices[_nextIndex++] = index;
        }
    }

    public sealed partial class MeshGenerationContext
    {
        internal readonly List<MeshWriteData> Meshes = new List<MeshWriteData>();
        Painter2D _painter;
        internal MeshGenerationContext(VisualElement element) { }

        public Painter2D painter2D => _painter ??= new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            if (vertexCount < 0 || indexCount < 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
            if (vertexCount > ushort.MaxValue + 1) throw new ArgumentOutOfRangeException(nameof(vertexCount), "Too many vertices.");
            var m = new MeshWriteData(vertexCount, indexCount, texture);
            Meshes.Add(m);
            return m;
        }
    }

    // Records each path and the stroke/fill it was drawn with.
    public partial class Painter2D : IDisposable
    {
        internal readonly List<string> Ops = new List<string>();
        internal readonly List<Vector2> PathPoints = new List<Vector2>();
        internal int Strokes, Fills;

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        public void BeginPath() { PathPoints.Clear(); Ops.Add("begin"); }
        /// <summary>
        /// The path closes back to its first point since BeginPath, even after later MoveTo calls;
        /// Unity closes the current sub-path instead.
        /// </summary>
        public void ClosePath() { if (PathPoints.Count > 0) PathPoints.Add(PathPoints[0]); Ops.Add("close"); }
        public void MoveTo(Vector2 pos) { PathPoints.Add(pos); Ops.Add("move " + pos); }
        public void LineTo(Vector2 pos) { PathPoints.Add(pos); Ops.Add("line " + pos); }
        /// <summary>
        /// Only the arc's two end points join PathPoints; Unity's Painter2D follows the curve
        /// between them.
        /// </summary>
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a = startAngle.ToRadians(), b = endAngle.ToRadians();
            PathPoints.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
            PathPoints.Add(center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
            Ops.Add($"arc {center} {radius} {startAngle} {endAngle} {direction}");
        }
        public void Stroke() { Strokes++; Ops.Add($"stroke {strokeColor} {lineWidth}"); }
        public void Fill(FillRule fillRule = FillRule.NonZero) { Fills++; Ops.Add($"fill {fillColor} {fillRule}"); }
        public void Dispose() { }
    }
}
