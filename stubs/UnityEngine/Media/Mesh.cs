// Stand-in for UnityEngine.Mesh: the vertex data and one submesh of indices, kept as given.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Mesh : Object
    {
        int[] m_indices = new int[0];
        MeshTopology m_topology;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get => m_topology == MeshTopology.Triangles ? (int[])m_indices.Clone() : new int[0]; set => SetIndices(value, MeshTopology.Triangles, 0); }

        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; m_indices = new int[0]; m_topology = MeshTopology.Triangles; }
        /// <summary>
        /// Indices are not checked against the vertex count, unlike Unity, which rejects indices
        /// out of range.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { m_indices = (int[])indices.Clone(); m_topology = topology; }
        public MeshTopology GetTopology(int submesh) => m_topology;
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(vertices); }
        public void GetUVs(int channel, List<Vector2> list) { list.Clear(); if (channel == 0) list.AddRange(uv); }
        public void GetTriangles(List<int> list, int submesh) { list.Clear(); list.AddRange(triangles); }
    }
}
