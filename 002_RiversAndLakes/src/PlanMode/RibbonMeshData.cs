/*
 * Copies a core ribbon mesh into Unity lists: FromCore turns each vertex into a Vector3 component
 * by component and copies the triangle indices as given, while Normals stays unset (null).
 */
using System.Collections.Generic;
using UnityEngine;
using VRibbonMesh = RiversAndLakes.Core.RiverRibbon.RibbonMesh;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The solved ribbon lifted into Unity's own vertex types.</summary>
    internal struct RibbonMeshData
    {
        public List<Vector3> Vertices;
        public List<Vector3> Normals;
        public List<int> Triangles;

        /// <summary>
        /// A default struct counts as empty because its lists are null, and so does a mesh that has
        /// vertices but no triangles.
        /// </summary>
        public bool IsEmpty =>
            Vertices == null || Triangles == null || Triangles.Count == 0;

        public static RibbonMeshData FromCore(VRibbonMesh mesh)
        {
            var vertices = new List<Vector3>(mesh.Vertices.Count);
            foreach (var p in mesh.Vertices)
                vertices.Add(new Vector3(p.X, p.Y, p.Z));
            return new RibbonMeshData
            {
                Vertices = vertices,
                Triangles = new List<int>(mesh.Triangles),
            };
        }
    }
}
