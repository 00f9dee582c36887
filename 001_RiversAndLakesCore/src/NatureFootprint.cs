/*
 * Tests whether oriented boxes touch water. Each box is projected onto the XZ plane as an
 * ellipse-shaped shadow with a vertical range, and points inside it are probed with a
 * caller-supplied predicate. ShadowOf sums the outer products of the XZ parts of the half-axes
 * into a symmetric 2×2 form, and takes the exact vertical half-extent from their Y parts. Reaches
 * asks the predicate first at each shadow's centre, then at lattice points inside the shadow, and
 * stops at the first wet answer.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // An oriented box given by its centre and three half-axis vectors.
    public readonly struct FootprintBox
    {
        public readonly Float3 Centre;
        public readonly Float3 HalfX;
        public readonly Float3 HalfY;
        public readonly Float3 HalfZ;

        public FootprintBox(Float3 centre, Float3 halfX, Float3 halfY, Float3 halfZ)
        {
            Centre = centre;
            HalfX = halfX;
            HalfY = halfY;
            HalfZ = halfZ;
        }
    }

    public static class NatureFootprint
    {
        /// <summary>
        /// A shadow whose determinant is at most this is degenerate (near a line or a point).
        /// Contains rejects every point of such a shadow.
        /// </summary>
        public const float MinDet = 1e-4f;

        /// <summary>
        /// This caps the probing reach per axis, so parts of a shadow more than 32 units from its
        /// centre are never probed.
        /// </summary>
        public const float MaxReach = 32f;

        public readonly struct Shadow
        {
            public readonly float X;
            public readonly float Z;

            // C*dx^2 - 2*B*dx*dz + A*dz^2 <= Det is the shadow's interior.
            public readonly float A;
            public readonly float B;
            public readonly float C;
            public readonly float Det;

            public readonly float Bottom;
            public readonly float Top;

            public Shadow(float x, float z, float a, float b, float c, float bottom, float top)
            {
                X = x;
                Z = z;
                A = a;
                B = b;
                C = c;
                // Take an axis-aligned box with half sizes 2, 1 and 3: a = 4, b = 0, c = 9 and Det
                // = 36. Contains then reads 9dx² + 4dz² ≤ 36, an ellipse with semi-axes 2 and 3.
                Det = a * c - b * b;
                Bottom = bottom;
                Top = top;
            }

            // Half-extent of the shadow's bounding box on each axis, used to bound the probe lattice.
            public float ReachX
            {
                get { return (float)Math.Sqrt(Math.Max(0f, A)); }
            }

            public float ReachZ
            {
                get { return (float)Math.Sqrt(Math.Max(0f, C)); }
            }

            public bool Contains(float x, float z)
            {
                if (!(Det > MinDet))
                {
                    return false;
                }
                var dx = x - X;
                var dz = z - Z;
                return C * dx * dx - 2f * B * dx * dz + A * dz * dz <= Det;
            }
        }

        public static Shadow ShadowOf(FootprintBox box)
        {
            var x = box.HalfX;
            var y = box.HalfY;
            var z = box.HalfZ;

            var a = x.X * x.X + y.X * y.X + z.X * z.X;
            var b = x.X * x.Z + y.X * y.Z + z.X * z.Z;
            var c = x.Z * x.Z + y.Z * y.Z + z.Z * z.Z;

            // This is the exact vertical half-extent of the box: each half-axis adds its absolute
            // Y component.
            var extent = Math.Abs(x.Y) + Math.Abs(y.Y) + Math.Abs(z.Y);
            return new Shadow(
                box.Centre.X,
                box.Centre.Z,
                a,
                b,
                c,
                box.Centre.Y - extent,
                box.Centre.Y + extent);
        }

        // True if any probed point in a shadow is wet; the predicate receives the shadow's bottom and top.
        public static bool Reaches(IReadOnlyList<FootprintBox> boxes, float spacing, Func<float, float, float, float, bool> wet)
        {
            if (boxes == null || wet == null)
            {
                return false;
            }

            // Spacing below 0.05 is raised to 0.05, which bounds the probe count. A NaN spacing
            // also falls back to 0.05.
            var step = spacing > 0.05f ? spacing : 0.05f;
            for (var i = 0; i < boxes.Count; i++)
            {
                var shadow = ShadowOf(boxes[i]);

                if (wet(shadow.X, shadow.Z, shadow.Bottom, shadow.Top))
                {
                    return true;
                }

                // A degenerate shadow is probed only at its centre.
                if (!(shadow.Det > MinDet))
                {
                    continue;
                }

                var reachX = Math.Min(shadow.ReachX, MaxReach);
                var reachZ = Math.Min(shadow.ReachZ, MaxReach);
                // Lattice points sit at (n + 0.5) × step, anchored at the world origin rather than
                // at the box. i0 is the first point at or after X − reach. For example, step 1 and
                // X − reach = 2.2 give ceil(1.7) = 2, which is the point at 2.5.
                var i0 = (int)Math.Ceiling(((shadow.X - reachX) / step) - 0.5f);
                var i1 = (int)Math.Floor(((shadow.X + reachX) / step) - 0.5f);
                var k0 = (int)Math.Ceiling(((shadow.Z - reachZ) / step) - 0.5f);
                var k1 = (int)Math.Floor(((shadow.Z + reachZ) / step) - 0.5f);

                for (var k = k0; k <= k1; k++)
                {
                    var z = (k + 0.5f) * step;
                    for (var xi = i0; xi <= i1; xi++)
                    {
                        var x = (xi + 0.5f) * step;
                        if (!shadow.Contains(x, z))
                        {
                            continue;
                        }

                        // Every probe receives the same Bottom and Top.
                        if (wet(x, z, shadow.Bottom, shadow.Top))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
