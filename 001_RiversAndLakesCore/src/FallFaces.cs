using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Finds the drawn triangles that belong to a fall's drape sheet: triangles
    /// whose three vertices are on no chart, span at least
    /// <see cref="LevelSpan"/> vertically, and are all vertices of the drape of
    /// a fall that has a sheet.
    /// </summary>
    public static class FallFaces
    {
        /// <summary>Smallest vertical extent of a drape face.</summary>
        public const float LevelSpan = 0.05f;

        /// <summary>One flag per triangle, true where it is a fall's drape
        /// face, or null when there is none; <paramref name="rendered"/> then
        /// holds the remaining triangles.</summary>
        public static bool[] ToOmit(IReadOnlyList<Float3> vertices,
            IReadOnlyList<int> triangles, IReadOnlyList<int> charts,
            IReadOnlyList<PlanVolumes.FallEmitter> falls, out int[] rendered)
        {
            rendered = null;
            // With no falls, no charts, or not one chart per vertex, the result is null and
            // rendered stays null.
            if (falls == null || falls.Count == 0 || charts == null
                || charts.Count != vertices.Count) return null;
            var kept = new List<int>(triangles.Count);
            // Indexes past the last whole triple are ignored and never reach rendered.
            var flags = new bool[triangles.Count / 3];
            bool any = false;
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                if (IsFallFace(vertices, charts, a, b, c, falls))
                { flags[i / 3] = true; any = true; }
                else { kept.Add(a); kept.Add(b); kept.Add(c); }
            }
            // Finding no drape face also gives null, so null always means nothing is omitted.
            if (!any) return null;
            rendered = kept.ToArray();
            return flags;
        }

        /// <summary>Whether a drawn triangle is one of a fall's drape faces.</summary>
        public static bool IsFallFace(IReadOnlyList<Float3> vertices,
            IReadOnlyList<int> charts, int a, int b, int c,
            IReadOnlyList<PlanVolumes.FallEmitter> falls)
        {
            // Only vertices with a negative chart qualify.
            if (charts[a] >= 0 || charts[b] >= 0 || charts[c] >= 0) return false;
            var va = vertices[a];
            var vb = vertices[b];
            var vc = vertices[c];
            // The negated comparison also rejects NaN heights. Worked example: Y values of 10,
            // 10.02 and 10.04 span 0.04, which is under LevelSpan, so the triangle is not a drape
            // face.
            if (!(Math.Max(va.Y, Math.Max(vb.Y, vc.Y))
                - Math.Min(va.Y, Math.Min(vb.Y, vc.Y)) >= LevelSpan)) return false;
            for (int i = 0; i < falls.Count; i++)
            {
                var fall = falls[i];
                if (!FallSheet.HasSheet(fall)) continue;
                // All three vertices must belong to the same fall's drape.
                if (fall.IsDrapeVertex(va) && fall.IsDrapeVertex(vb)
                    && fall.IsDrapeVertex(vc)) return true;
            }
            return false;
        }
    }
}
