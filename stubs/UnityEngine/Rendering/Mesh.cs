// Stand-in for the engine: Mesh keeps its vertices, normals, tangents, colours, UV channels and sub-mesh indices.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds every vertex stream and each sub-mesh's index array in managed arrays. The public
    /// accessors copy arrays in and out. Bounds, normals and tangents are rebuilt on the CPU from
    /// those arrays.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private readonly Vector4[][] m_uvs = new Vector4[8][];
        private readonly List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Mesh()
        {
        }

        internal override Object CloneAsset()
        {
            Mesh copy = new Mesh();
            copy.m_vertices = (Vector3[])m_vertices.Clone();
            copy.m_normals = (Vector3[])m_normals.Clone();
            copy.m_tangents = (Vector4[])m_tangents.Clone();
            copy.m_colors = (Color[])m_colors.Clone();
            for (int i = 0; i < m_uvs.Length; i++) copy.m_uvs[i] = (Vector4[])m_uvs[i]?.Clone();
            copy.m_subMeshes.Clear();
            foreach (int[] s in m_subMeshes) copy.m_subMeshes.Add((int[])s.Clone());
            copy.m_bounds = m_bounds;
            copy.indexFormat = indexFormat;
            return copy;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>The vertex array itself (not a copy); every change replaces it.</summary>
        internal Vector3[] SharedVertices => m_vertices;

        /// <summary>The sub-meshes' index arrays themselves (not copies); every change replaces one.</summary>
        internal List<int[]> SharedSubMeshes => m_subMeshes;

        /// <summary>
        /// Always true here, whereas in Unity a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => m_vertices.Length;

        public Bounds bounds
        {
            get => m_bounds;
            set => m_bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone();
        }

        public Vector4[] tangents => (Vector4[])m_tangents.Clone();

        public Color[] colors => (Color[])m_colors.Clone();

        /// <summary>All sub-meshes' indices in order; setting makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in m_subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // Unity recalculates the bounds when triangles are assigned and rejects indices
                // beyond the vertex count; this setter neither checks the indices nor touches the
                // bounds.
                m_subMeshes.Clear();
                m_subMeshes.Add((int[])(value ?? new int[0]).Clone());
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
                while (m_subMeshes.Count > value && m_subMeshes.Count > 0) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
            }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_colors = new Color[0];
            for (int i = 0; i < m_uvs.Length; i++) m_uvs[i] = null;
            m_subMeshes.Clear();
            m_subMeshes.Add(new int[0]);
            m_bounds = new Bounds();
        }

        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_normals = (Vector3[])inNormals.Clone();
        public void SetTangents(List<Vector4> inTangents) => m_tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => m_tangents = (Vector4[])inTangents.Clone();
        public void SetColors(List<Color> inColors) => m_colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => m_colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors) => m_colors = inColors.ConvertAll(c => (Color)c).ToArray();
        public void SetColors(Color32[] inColors) => m_colors = Array.ConvertAll(inColors, c => (Color)c);

        public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs.ConvertAll(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => m_uvs[channel] = uvs.ConvertAll(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => m_uvs[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => m_uvs[channel] = Array.ConvertAll(uvs, v => (Vector4)v);
        public void SetUVs(int channel, Vector3[] uvs) => m_uvs[channel] = Array.ConvertAll(uvs, v => (Vector4)v);
        public void SetUVs(int channel, Vector4[] uvs) => m_uvs[channel] = (Vector4[])uvs.Clone();

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (m_uvs[channel] != null) foreach (Vector4 v in m_uvs[channel]) uvs.Add(v);
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            if (m_uvs[channel] != null) foreach (Vector4 v in m_uvs[channel]) uvs.Add(v);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_uvs[channel] != null) uvs.AddRange(m_uvs[channel]);
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_subMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();

        public uint GetIndexCount(int submesh) => (uint)m_subMeshes[submesh].Length;

        /// <summary>
        /// The topology argument is ignored and every index list is stored as triangles, while
        /// Unity keeps points, lines or quads as given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices ?? new int[0], submesh);

        /// <summary>Tangents along the U direction of UV channel 0 per vertex (w = handedness), from the triangles.</summary>
        public void RecalculateTangents()
        {
            Vector4[] uv = m_uvs[0];
            Vector3[] tan = new Vector3[m_vertices.Length];
            Vector3[] bit = new Vector3[m_vertices.Length];
            if (uv != null && uv.Length == m_vertices.Length)
            {
                foreach (int[] tris in m_subMeshes)
                {
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        float u1 = uv[b].x - uv[a].x, v1 = uv[b].y - uv[a].y;
                        float u2 = uv[c].x - uv[a].x, v2 = uv[c].y - uv[a].y;
                        float det = u1 * v2 - u2 * v1;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 t = (e1 * v2 - e2 * v1) * r;
                        Vector3 bt = (e2 * u1 - e1 * u2) * r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                        bit[a] += bt; bit[b] += bt; bit[c] += bt;
                    }
                }
            }
            Vector4[] result = new Vector4[m_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = result;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds();
                return;
            }
            Vector3 lo = m_vertices[0];
            Vector3 hi = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            m_bounds.SetMinMax(lo, hi);
        }

        /// <summary>Vertex normals from the area-weighted normals of the triangles that use each vertex.</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }
}
