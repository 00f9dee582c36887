/*
 * Keeps a list of placed water meshes, each tagged with a plan Guid, and a grid over the X/Z plane
 * that maps each cell to the triangles whose bounding boxes reach it. Add copies the mesh and
 * writes grid entries; Remove deletes them and leaves the list slot null so every other handle
 * keeps its position. Every point query goes through TryLocate, which finds a triangle containing
 * the point and its barycentric weights. Rest height, rest gate and displacement then blend
 * per-vertex data with those weights, or, on surfaces with a FlowTexture, build a vertex at the
 * point from the raster. Where surfaces overlap, an optional y picks the sheet whose rest height
 * is nearest.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The placed water surfaces, and point queries of their rest height, rest gate and wave displacement.
    ///
    /// Triangles are found through a plan-view grid: a point needs a handful of overlap tests against the
    /// triangles covering its cell, with no fixed cap, so a large surface loses no point.
    /// </summary>
    public sealed class WaveSurfaceIndex
    {
        /// <summary>
        /// A private copy of one registered mesh. Vertices, Triangles and Channels are arrays owned
        /// here, so later changes to the caller's lists cannot shift the cell ranges that Remove
        /// recomputes.
        /// </summary>
        private sealed class Surface
        {
            public Guid PlanId;
            public Float3[] Vertices;
            public int[] Triangles;
            public WaveVertex[] Channels;
            public FlowTexture Raster;
            public float TessEdge;
        }

        /// <summary>
        /// Indexed by handle. A removed surface leaves a null slot, so Count can be smaller than
        /// surfaces.Count.
        /// </summary>
        private readonly List<Surface> surfaces = new List<Surface>();

        /// <summary>cell -> (surface << 32 | triangle) entries.</summary>
        private readonly Dictionary<long, List<long>> cells = new Dictionary<long, List<long>>();

        /// <summary>
        /// Side of a grid cell in world units; Cell floors x / 4, so 7.9 falls in cell 1 and -0.5
        /// in cell -1.
        /// </summary>
        public const float CellSize = 4f;

        /// <summary>Live surfaces registered.</summary>
        public int Count { get; private set; }

        /// <summary>
        /// Registers a rest surface. channels[i] is the classified channel of vertices[i]; one entry per
        /// vertex. Returns the handle to remove it with.
        /// </summary>
        public int Add(Guid planId, IReadOnlyList<Float3> vertices, IReadOnlyList<int> triangles,
            WaveVertex[] channels, FlowTexture raster = null, float tessEdge = 0f)
        {
            if (vertices == null) throw new ArgumentNullException("vertices");
            if (triangles == null) throw new ArgumentNullException("triangles");
            if (channels == null) throw new ArgumentNullException("channels");
            // Channels beyond the vertex count are accepted but not copied.
            if (channels.Length < vertices.Count) throw new ArgumentException("one WaveVertex per vertex required", "channels");
            if (triangles.Count % 3 != 0) throw new ArgumentException("triangle list length must be a multiple of 3", "triangles");
            // Because a tessellated surface always has a raster, RestGate can call PointVertex,
            // which reads the raster, whenever TessEdge is above 0.
            if (tessEdge > 0f && raster == null) throw new ArgumentException("a tessellated surface needs its raster", "tessEdge");

            // A TessEdge at or below 0 is stored as 0, and 0 marks the surface as not tessellated.
            var surface = new Surface {
                PlanId = planId,
                Vertices = new Float3[vertices.Count],
                Triangles = new int[triangles.Count],
                Channels = new WaveVertex[vertices.Count],
                Raster = raster,
                TessEdge = tessEdge > 0f ? tessEdge : 0f,
            };
            for (int v = 0; v < vertices.Count; v++)
            {
                surface.Vertices[v] = vertices[v];
                surface.Channels[v] = channels[v];
            }
            for (int t = 0; t < triangles.Count; t++) surface.Triangles[t] = triangles[t];

            // Handles are list positions and only grow; a removed slot is not handed out again
            // before Clear.
            int handle = surfaces.Count;
            surfaces.Add(surface);
            Count++;

            int tri = surface.Triangles.Length / 3;
            // Each triangle is entered in every cell its plan-view bounding box touches, which can
            // include cells it does not cover; TryLocate's exact test sorts those out. A triangle
            // spanning x 0 to 9 and z 0 to 3 lands in cells x 0 to 2 at z 0, which makes three
            // entries.
            for (int t = 0; t < tri; t++)
            {
                int minX, maxX, minZ, maxZ;
                Bounds(surface, t, out minX, out maxX, out minZ, out maxZ);
                // The handle fills the upper 32 bits and the triangle index the lower 32. The uint
                // cast keeps sign extension out of the handle bits, and TryLocate and Remove split
                // the entry the same way.
                long entry = (((long)handle) << 32) | (uint)t;
                for (int cx = minX; cx <= maxX; cx++)
                {
                    for (int cz = minZ; cz <= maxZ; cz++)
                    {
                        long key = Key(cx, cz);
                        List<long> list;
                        if (!cells.TryGetValue(key, out list)) { list = new List<long>(); cells.Add(key, list); }
                        list.Add(entry);
                    }
                }
            }
            return handle;
        }

        /// <summary>Replaces a surface's raster, keeping its handle and mesh. Only a surface that already has a raster takes one.</summary>
        public bool SetRaster(int handle, FlowTexture raster)
        {
            if (raster == null) throw new ArgumentNullException("raster");
            // Returns false for a bad or removed handle and for a surface added without a raster,
            // so whether a surface reads a raster is fixed at Add. The null check above means
            // Raster never becomes null here.
            if (handle < 0 || handle >= surfaces.Count || surfaces[handle] == null || surfaces[handle].Raster == null) return false;
            surfaces[handle].Raster = raster;
            return true;
        }

        /// <summary>Removes a surface and its grid entries. The handle stays unused.</summary>
        public void Remove(int handle)
        {
            if (handle < 0 || handle >= surfaces.Count || surfaces[handle] == null) return;
            Surface surface = surfaces[handle];
            // Recomputes the same cell ranges as Add from the stored vertices. The set collapses
            // cells shared by several triangles, so each list is filtered once.
            int tri = surface.Triangles.Length / 3;
            var touched = new HashSet<long>();
            for (int t = 0; t < tri; t++)
            {
                int minX, maxX, minZ, maxZ;
                Bounds(surface, t, out minX, out maxX, out minZ, out maxZ);
                for (int cx = minX; cx <= maxX; cx++) for (int cz = minZ; cz <= maxZ; cz++) touched.Add(Key(cx, cz));
            }
            foreach (long key in touched)
            {
                List<long> list;
                if (cells.TryGetValue(key, out list))
                {
                    // Matches on the upper 32 bits only, so every triangle of this surface is
                    // removed and entries of other surfaces in the cell stay. Emptied cells are
                    // dropped from the dictionary.
                    list.RemoveAll(e => (int)(e >> 32) == handle);
                    if (list.Count == 0) cells.Remove(key);
                }
            }
            // Setting the slot to null, rather than removing it, keeps the positions and thus the
            // handles of later surfaces. A second Remove of the same handle returns at once.
            surfaces[handle] = null;
            Count--;
        }

        public void Clear()
        {
            // Empties the list, so handles count from 0 again, and a handle from before the Clear
            // names whichever surface next fills that slot.
            surfaces.Clear();
            cells.Clear();
            Count = 0;
        }

        /// <summary>The rest height at a point, over the first surface found containing it.</summary>
        public bool TryGetRestHeight(Guid planId, float x, float z, out float height)
        {
            // A NaN y makes TryLocate take the first containing triangle in the cell, in the order
            // surfaces and triangles were added.
            return TryGetRestHeight(planId, x, float.NaN, z, out height);
        }

        /// <summary>
        /// The rest height at a point, over the surface whose rest height there is nearest to y. Surfaces
        /// may overlap, so pass y to pick the sheet a point is on. NaN y answers over any surface.
        /// </summary>
        public bool TryGetRestHeight(Guid planId, float x, float y, float z, out float height)
        {
            height = 0f;
            Surface surface; int triangle; double w0, w1, w2;
            if (!TryLocate(planId, x, z, y, out surface, out triangle, out w0, out w1, out w2)) return false;
            // w0, w1 and w2 weight the triangle's first, second and third vertex. At the centroid
            // each is one third, and the height is the mean of the three Y values.
            height = (float)(surface.Vertices[surface.Triangles[triangle * 3]].Y * w0 +
                             surface.Vertices[surface.Triangles[triangle * 3 + 1]].Y * w1 +
                             surface.Vertices[surface.Triangles[triangle * 3 + 2]].Y * w2);
            return true;
        }

        public bool TryGetRestGate(Guid planId, float x, float z, out float gate)
        {
            return TryGetRestGate(planId, x, float.NaN, z, out gate);
        }

        public bool TryGetRestGate(Guid planId, float x, float y, float z, out float gate)
        {
            gate = 0f;
            Surface surface; int triangle; double w0, w1, w2;
            if (!TryLocate(planId, x, z, y, out surface, out triangle, out w0, out w1, out w2)) return false;
            gate = RestGate(surface, triangle, w0, w1, w2, x, z);
            return true;
        }

        /// <summary>
        /// A tessellated surface gates the vertex built at the point from the raster; otherwise the
        /// gate of each vertex is blended. The two results differ because CalmGate clamps, so a
        /// blend of gates is not the gate of blended values.
        /// </summary>
        private static float RestGate(Surface surface, int t, double w0, double w1, double w2, float x, float z)
        {
            if (surface.TessEdge > 0f)
            {
                WaveVertex v = PointVertex(surface, t, w0, w1, w2, x, z);
                return CalmGate(v.RestNormalY, v.Fall);
            }
            return (float)(CalmGate(in surface.Channels[surface.Triangles[t * 3]]) * w0 +
                           CalmGate(in surface.Channels[surface.Triangles[t * 3 + 1]]) * w1 +
                           CalmGate(in surface.Channels[surface.Triangles[t * 3 + 2]]) * w2);
        }

        /// <summary>The placed calmness a rest-state field exports: flatness times the fall's free-sheet gate.</summary>
        public static float CalmGate(float restNormalY, float fall01)
        {
            // Maps the rest normal's Y linearly: 0.75 or below gives 0, 0.95 or above gives 1, and
            // 0.85 gives 0.5. That value is then multiplied by the fall gate.
            float flat = (restNormalY - 0.75f) / 0.2f;
            flat = flat < 0f ? 0f : flat > 1f ? 1f : flat;
            return flat * WaveFunction.FallGate(fall01);
        }

        public static float CalmGate(in WaveVertex vertex)
        {
            return CalmGate(vertex.RestNormalY, vertex.Fall);
        }

        private bool TryLocate(Guid planId, float x, float z, float level, out Surface found,
            out int triangle, out double w0, out double w1, out double w2)
        {
            found = null; triangle = -1; w0 = w1 = w2 = 0;
            List<long> list;
            // Only the one cell holding the point is searched. Add enters each triangle in every
            // cell of its bounding box, so any triangle covering the point is listed here.
            if (!cells.TryGetValue(Key(Cell(x), Cell(z)), out list)) return false;
            // With a level given, the triangle whose rest height is nearest to it wins; without one, the first hit.
            double bestGap = double.PositiveInfinity;
            for (int i = 0; i < list.Count; i++)
            {
                long entry = list[i];
                Surface s = surfaces[(int)(entry >> 32)];
                if (s == null || s.PlanId != planId) continue;
                int tri = (int)(entry & 0xffffffff);
                Float3 a = s.Vertices[s.Triangles[tri * 3]];
                Float3 b = s.Vertices[s.Triangles[tri * 3 + 1]];
                Float3 c = s.Vertices[s.Triangles[tri * 3 + 2]];
                // Twice the signed plan-view area. A value near zero means the triangle is edge-on
                // in plan, such as a vertical wall, and gives no usable weights.
                double denom = Cross(a.X, a.Z, b.X, b.Z, c.X, c.Z);
                if (Math.Abs(denom) < 1e-12) continue;
                // wa is b's weight and wb is c's, each the area of a sub-triangle over the full
                // area, and wc = 1 - wa - wb is a's. For a (0,0), b (4,0), c (0,4) and the point
                // (1,1): denom is 16, wa is 4/16 = 0.25, wb is 0.25 and wc is 0.5.
                double wa = Cross(a.X, a.Z, x, z, c.X, c.Z) / denom;
                double wb = Cross(a.X, a.Z, b.X, b.Z, x, z) / denom;
                // The small tolerances keep points on shared edges and corners inside, so a point
                // on a seam between triangles still finds one.
                if (wa < -1e-7 || wb < -1e-7 || wa + wb > 1.0000001) continue;
                double wc = 1d - wa - wb;
                // The gap is the distance from level to the interpolated rest height. With sheets
                // at 10 and 2 and level 3 the gaps are 7 and 1, so the lower sheet wins; on a tie
                // the earlier entry stays.
                double gap = float.IsNaN(level) ? 0d : Math.Abs(a.Y * wc + b.Y * wa + c.Y * wb - level);
                if (gap >= bestGap) continue;
                bestGap = gap;
                found = s; triangle = tri; w1 = wa; w2 = wb; w0 = wc;
                // Without a level the gap is 0, so the first hit is returned without scanning the
                // rest.
                if (float.IsNaN(level)) return true;
            }
            return found != null;
        }

        private static double Cross(double ax, double az, double bx, double bz, double cx, double cz)
        {
            // The Z component of (b - a) x (c - a) in the X/Z plane. Its sign depends on winding
            // but cancels in the weights, so either winding works.
            return (bx - ax) * (cz - az) - (bz - az) * (cx - ax);
        }

        private static void Bounds(Surface surface, int t, out int minX, out int maxX, out int minZ, out int maxZ)
        {
            Float3 a = surface.Vertices[surface.Triangles[t * 3]];
            Float3 b = surface.Vertices[surface.Triangles[t * 3 + 1]];
            Float3 c = surface.Vertices[surface.Triangles[t * 3 + 2]];
            minX = Cell(Math.Min(a.X, Math.Min(b.X, c.X)));
            maxX = Cell(Math.Max(a.X, Math.Max(b.X, c.X)));
            minZ = Cell(Math.Min(a.Z, Math.Min(b.Z, c.Z)));
            maxZ = Cell(Math.Max(a.Z, Math.Max(b.Z, c.Z)));
        }

        private static int Cell(float value)
        {
            return (int)Math.Floor(value / CellSize);
        }

        private static long Key(int cx, int cz)
        {
            // Uses the same split as a triangle entry: cx in the upper 32 bits and cz as unsigned
            // in the lower. Each (cx, cz) pair, negatives included, gets its own key, so (-1, 2)
            // and (2, -1) differ.
            return (((long)cx) << 32) ^ (uint)cz;
        }

        /// <summary>
        /// The wave displacement dy at a point, over the surface whose rest height there is nearest to y.
        /// On a surface with a raster the point's data is read from the raster, plus its set-up.
        /// </summary>
        public bool TryGetDisplacement(Guid planId, float x, float y, float z, in WaveFrame frame,
            WaveUniforms uniforms, out float dy)
        {
            dy = 0f;
            if (uniforms == null) throw new ArgumentNullException("uniforms");
            Surface surface; int triangle; double w0, w1, w2;
            // The y passed picks among overlapping sheets, as in TryGetRestHeight.
            if (!TryLocate(planId, x, z, y, out surface, out triangle, out w0, out w1, out w2)) return false;
            dy = Displacement(surface, triangle, w0, w1, w2, x, z, in frame, uniforms);
            return true;
        }

        public bool TryGetDisplacement(Guid planId, float x, float z, in WaveFrame frame,
            WaveUniforms uniforms, out float dy)
        {
            dy = 0f;
            if (uniforms == null) throw new ArgumentNullException("uniforms");
            Surface surface; int triangle; double w0, w1, w2;
            // Without y, the first containing triangle is used even where sheets overlap.
            if (!TryLocate(planId, x, z, float.NaN, out surface, out triangle, out w0, out w1, out w2)) return false;
            dy = Displacement(surface, triangle, w0, w1, w2, x, z, in frame, uniforms);
            return true;
        }

        /// <summary>The raster-interpolated vertex at a point; false where the surface found has no raster.</summary>
        public bool TryGetPointVertex(Guid planId, float x, float y, float z, out WaveVertex vertex)
        {
            vertex = default(WaveVertex);
            Surface surface; int triangle; double w0, w1, w2;
            // A surface without a raster answers false even when the point lies on it.
            if (!TryLocate(planId, x, z, y, out surface, out triangle, out w0, out w1, out w2) || surface.Raster == null) return false;
            vertex = PointVertex(surface, triangle, w0, w1, w2, x, z);
            return true;
        }

        private static float Displacement(Surface surface, int t, double w0, double w1, double w2,
            float x, float z, in WaveFrame frame, WaveUniforms uniforms)
        {
            // A raster surface evaluates the waves once at the point and adds the raster's set-up.
            // A mesh-only surface evaluates its three corners and blends their Dy with the
            // weights.
            if (surface.Raster != null)
            {
                WaveVertex at = PointVertex(surface, t, w0, w1, w2, x, z);
                return WaveFunction.Evaluate(in at, in frame, uniforms).Dy + SetUpAt(surface.Raster, in at);
            }
            float d0 = WaveFunction.Evaluate(in surface.Channels[surface.Triangles[t * 3]], in frame, uniforms).Dy;
            float d1 = WaveFunction.Evaluate(in surface.Channels[surface.Triangles[t * 3 + 1]], in frame, uniforms).Dy;
            float d2 = WaveFunction.Evaluate(in surface.Channels[surface.Triangles[t * 3 + 2]], in frame, uniforms).Dy;
            return (float)(d0 * w0 + d1 * w1 + d2 * w2);
        }

        /// <summary>The raster's set-up at a point's slice, scaled by the free-sheet gate.</summary>
        public static float SetUpAt(FlowTexture raster, in WaveVertex point)
        {
            // The cast truncates the slice toward zero to pick a raster slice.
            int slice = (int)point.Slice;
            // Fall, clamped to 0..1, fades the set-up out; at 1, nothing is sampled and the result
            // is 0.
            float gate = point.Fall < 0 ? 0f : point.Fall > 1 ? 1f : point.Fall;
            if (gate >= 1f) return 0f;
            float setUp;
            float height;
            Float2 gradient;
            // Both samples must succeed or the set-up is 0. Of the height sample, only its success
            // is used here.
            if (!raster.SampleHeight(slice, point.X, point.Z, out height, out gradient) ||
                !raster.SampleSetUp(slice, point.X, point.Z, out setUp, out gradient)) return 0f;
            // A set-up of 0.2 at Fall 0.25 gives 0.2 x 0.75 = 0.15.
            return setUp * (1f - gate);
        }

        /// <summary>Channels interpolated, raster values at the point.</summary>
        private static WaveVertex PointVertex(Surface surface, int t, double w0, double w1, double w2,
            float x, float z)
        {
            // Every caller reaches this with a raster set: RestGate through TessEdge, which Add
            // ties to a raster, and the others by checking Raster first.
            WaveVertex v0 = surface.Channels[surface.Triangles[t * 3]];
            WaveVertex v1 = surface.Channels[surface.Triangles[t * 3 + 1]];
            WaveVertex v2 = surface.Channels[surface.Triangles[t * 3 + 2]];
            float restY = (float)(v0.RestNormalY * w0 + v1.RestNormalY * w1 + v2.RestNormalY * w2);
            float fall = (float)(v0.Fall * w0 + v1.Fall * w1 + v2.Fall * w2);
            float tau = (float)(v0.TauStep * w0 + v1.TauStep * w1 + v2.TauStep * w2);
            // The slice is blended like the other channels, then WaveVertex.RasterSlice turns it
            // into an int using the raster's slice count.
            int slice = WaveVertex.RasterSlice((float)(v0.Slice * w0 + v1.Slice * w1 + v2.Slice * w2), surface.Raster.SliceCount);
            // A TessEdge above 0 selects the tessellated raster build and passes the edge length
            // along.
            return surface.TessEdge > 0f
                ? WaveVertex.FromRasterTessellated(surface.Raster, slice, x, z, restY, fall, tau, surface.TessEdge)
                : WaveVertex.FromRaster(surface.Raster, slice, x, z, restY, fall, tau);
        }

        /// <summary>The parameter object's equivalent; uniforms are built from it each call.</summary>
        public bool TryGetDisplacement(Guid planId, float x, float z, in WaveFrame frame,
            WaveParams p, out float dy)
        {
            // Builds a fresh WaveUniforms from p on every call. For many queries with the same
            // parameters, building the uniforms once and using the overload that takes them avoids
            // repeating that work. This overload takes no y, so the first containing triangle is
            // used.
            if (p == null) throw new ArgumentNullException("p");
            return TryGetDisplacement(planId, x, z, in frame, p.ToShaderVectors(), out dy);
        }
    }
}
