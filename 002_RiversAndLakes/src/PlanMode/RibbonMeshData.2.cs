/*
 * Turns a core ribbon mesh into Unity vectors and a copied triangle list. FromCore leaves Normals
 * unset, and IsEmpty treats a missing list or zero triangles as nothing to draw.
 */
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    internal struct RibbonMeshData
    {
        public List<Vector3> Vertices;
        public List<Vector3> Normals;
        public List<int> Triangles;

        public bool IsEmpty
        {
            get { return Vertices == null || Triangles == null || Triangles.Count == 0; }
        }

        public static RibbonMeshData FromCore(RiverRibbon.RibbonMesh mesh)
        {
            // Capacity is set to the source count, and each Float3 maps component for component.
            List<Vector3> vertices = new List<Vector3>(mesh.Vertices.Count);
            foreach (Float3 v in mesh.Vertices)
            {
                vertices.Add(new Vector3(v.X, v.Y, v.Z));
            }
            return new RibbonMeshData
            {
                Vertices = vertices,
                Triangles = new List<int>(mesh.Triangles)
            };
        }
    }
}
