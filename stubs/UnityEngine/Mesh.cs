// Stand-in for the Unity engine's Mesh: vertices, normals, UVs, colours and triangles per submesh,
// with bounds and normals computed as plain maths.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        public Vector2[] m_uv = new Vector2[0];
        public Color[] m_colors = new Color[0];
        public List<int[]> m_submeshes = new List<int[]> { new int[0] };
        public Bounds m_bounds;
        public bool isReadable = true;
        public IndexFormat indexFormat;

        public override Object CopyAsset()
        {
            var m = (Mesh)base.CopyAsset();
            m.m_vertices = (Vector3[])m_vertices.Clone(); m.m_normals = (Vector3[])m_normals.Clone();
            m.m_uv = (Vector2[])m_uv.Clone(); m.m_colors = (Color[])m_colors.Clone();
            m.m_submeshes = m_submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(new int[0]); if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept here and other channels are ignored, while Unity stores UVs for
        /// each of its channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= m_vertices.Length)) throw new UnityException("Mesh.SetTriangles: an index is out of the vertex range.");
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_submeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)m_submeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        /// <summary>
        /// Does nothing here and the stub keeps no tangents, while Unity computes tangents from the
        /// vertices, normals, UVs and triangles.
        /// </summary>
        public void RecalculateTangents() { }
    }
}
