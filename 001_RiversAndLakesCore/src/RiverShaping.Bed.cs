/*
 * Keeps shaped river channels off the world's keep-out discs, except where a river attaches to the
 * body that owns a disc. Every query asks w.KeepOutsIn for indices in a box and then reads
 * w.KeepOuts. The shaping field holds the river in progress: MarkKeepOuts and
 * CorridorHalfForKeepOuts waive discs against it, while KeepOutsNear and CoversKeepOut take the
 * river as an argument. Discs are marked on a raster, gathered as carve discs, tested against a
 * channel, or turned into a corridor half width.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        private sealed partial class BasinJob
        {
            /// <summary>
            /// The river being shaped. MarkKeepOuts and CorridorHalfForKeepOuts waive discs only
            /// for this river, and a null here waives none.
            /// </summary>
            private ShapedRiver shaping;
            private readonly RiverShaping.World w;
            private readonly ShapedBasin basin;
            private readonly System.Collections.Generic.List<ShapedLake> lakes;
            private readonly System.Collections.Generic.List<ShapedRiver> rivers;
            private string meanderNote;
            private bool cutShort;
            private float reachedTo;

            /// <summary>
            /// A disc is waived only if it has a body (Body not negative) and the river's source or
            /// end attaches to that same body no farther from the disc centre than radius plus
            /// water plus one grid cell. Example: radius 5, water 2 and cell 1 give a reach of 8.
            /// </summary>
            private bool Waived(RiverShaping.KeepOut keep, ShapedRiver river)
            {
                if (river == null || keep.Body < 0)
                {
                    return false;
                }
                float reach = keep.Radius + keep.Water + w.Grid.CellSize;
                Float2 point = new Float2(keep.X, keep.Z);
                return (river.EndExisting == keep.Body && Float2.Distance(point, river.EndExistingAt) <= reach) || (river.SourceExisting == keep.Body && Float2.Distance(point, river.SourceExistingAt) <= reach);
            }

            /// <summary>
            /// Sets barred for each raster cell whose centre lies within radius plus water of an
            /// unwaived disc. Cells are indexed row by row as j times W plus i, and cells already
            /// set stay set. Each disc is first narrowed to its range of columns and rows, then
            /// tested exactly.
            /// </summary>
            private void MarkKeepOuts(RiverShaping.Raster r, bool[] barred)
            {
                foreach (int index in w.KeepOutsIn(r.X0, r.Z0, r.X(r.W - 1), r.Z(r.D - 1)))
                {
                    RiverShaping.KeepOut keepOut = w.KeepOuts[index];
                    // A keep-out a river was grown onto is open there.
                    if (Waived(keepOut, shaping))
                    {
                        continue;
                    }
                    float reach = keepOut.Radius + keepOut.Water;
                    r.Range(keepOut.X - reach, keepOut.Z - reach, keepOut.X + reach, keepOut.Z + reach, out var c0, out var r0, out var c1, out var r1);
                    for (int j = r0; j <= r1; j++)
                    {
                        for (int i = c0; i <= c1; i++)
                        {
                            float dx = r.X(i) - keepOut.X;
                            float dz = r.Z(j) - keepOut.Z;
                            if (dx * dx + dz * dz <= reach * reach)
                            {
                                barred[j * r.W + i] = true;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Searches 60 units beyond the box and skips discs with no radius or waived for the
            /// given river. Discs NearWater accepts are carved with their radius capped at
            /// WindowSpan, and water is not added here. Stats counts one body per call that finds
            /// any disc.
            /// </summary>
            internal System.Collections.Generic.List<CarveKeepOut> KeepOutsNear(PlacementSpec spec, float minX, float minZ, float maxX, float maxZ, ShapedRiver river = null)
            {
                System.Collections.Generic.List<CarveKeepOut> found = new System.Collections.Generic.List<CarveKeepOut>();
                foreach (int index in w.KeepOutsIn(minX - 60f, minZ - 60f, maxX + 60f, maxZ + 60f))
                {
                    RiverShaping.KeepOut keepOut = w.KeepOuts[index];
                    if (keepOut.Radius <= 0f || Waived(keepOut, river))
                    {
                        continue;
                    }
                    if (NearWater(spec, keepOut))
                    {
                        found.Add(new CarveKeepOut(keepOut.X, keepOut.Z, Math.Min(WindowSpan, keepOut.Radius)));
                    }
                }
                CarveKeepOut.Canonical(found, found);
                if (found.Count > 0)
                {
                    Stats.KeepOutBodies++;
                    Stats.KeepOutDiscs += found.Count;
                }
                return found;
            }

            /// <summary>
            /// True as soon as any chord comes closer to an unwaived disc centre than the disc
            /// radius plus the channel half width, interpolated between the chord's knots by the t
            /// the distance returns. Water is not counted. Gives false for no knots or no discs.
            /// </summary>
            private bool CoversKeepOut(ShapedRiver river)
            {
                Float3[] knots = river.Knots;
                if (knots == null || knots.Length == 0 || w.KeepOuts.Count == 0)
                {
                    return false;
                }
                float minX = float.PositiveInfinity;
                float minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity;
                float maxZ = float.NegativeInfinity;
                for (int i = 0; i < knots.Length; i++)
                {
                    // The search box comes from Grow over every knot with its half width.
                    Grow(knots[i].X, knots[i].Z, river.HalfWidths[i], ref minX, ref minZ, ref maxX, ref maxZ);
                }
                foreach (int index in w.KeepOutsIn(minX, minZ, maxX, maxZ))
                {
                    RiverShaping.KeepOut keepOut = w.KeepOuts[index];
                    if (Waived(keepOut, river))
                    {
                        continue;
                    }
                    Float2 target = new Float2(keepOut.X, keepOut.Z);
                    for (int i = 0; i + 1 < knots.Length; i++)
                    {
                        float t;
                        float clearAt = RiverShaping.SegmentDistance(target, new Float2(knots[i].X, knots[i].Z), new Float2(knots[i + 1].X, knots[i + 1].Z), out t);
                        float channelAt = river.HalfWidths[i] + (river.HalfWidths[i + 1] - river.HalfWidths[i]) * t;
                        if (clearAt < keepOut.Radius + channelAt)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Half width a corridor needs to pass discs near the line, or 0 when none is close. A
            /// disc counts when its distance is under radius plus water plus hmax, and then asks
            /// for that distance plus the same sum plus 4. The widest ask wins, capped at
            /// MaxDetourCorridor. Example: distance 5, radius 3, water 0 and hmax 4 give 16.
            /// </summary>
            private float CorridorHalfForKeepOuts(Float2[] line, float hmax)
            {
                if (w.KeepOuts.Count == 0 || line.Length == 0)
                {
                    return 0f;
                }
                float minX = float.PositiveInfinity;
                float minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity;
                float maxZ = float.NegativeInfinity;
                foreach (Float2 pt in line)
                {
                    Grow(pt.X, pt.Y, 0f, ref minX, ref minZ, ref maxX, ref maxZ);
                }
                float cap = 0f;
                foreach (int index in w.KeepOutsIn(minX - hmax, minZ - hmax, maxX + hmax, maxZ + hmax))
                {
                    RiverShaping.KeepOut keepOut = w.KeepOuts[index];
                    if (Waived(keepOut, shaping))
                    {
                        continue;
                    }
                    float radius = keepOut.Radius + keepOut.Water;
                    Float2 at = new Float2(keepOut.X, keepOut.Z);
                    // A one-point line is measured to that point; otherwise the nearest chord
                    // decides.
                    float d = ((line.Length == 1) ? Float2.Distance(at, line[0]) : float.PositiveInfinity);
                    for (int i = 0; i + 1 < line.Length; i++)
                    {
                        float t;
                        d = Math.Min(d, SegmentDistance(at, line[i], line[i + 1], out t));
                    }
                    if (d < radius + hmax)
                    {
                        cap = Math.Max(cap, d + radius + hmax + 4f);
                    }
                }
                return Math.Min(cap, MaxDetourCorridor);
            }
        }
    }
}
