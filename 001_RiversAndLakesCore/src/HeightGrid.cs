/*
 * Holds a row-major height array together with the grid's origin and spacing, and converts between
 * array indices and ground-plane points, with Float2.Y standing for z. The constructor stores the
 * caller's array reference as given, so later writes to that array show through. Sample clamps a
 * point into the grid and blends the four surrounding heights bilinearly.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A rectangular height snapshot, read-only after construction, so code on a
    /// background thread can sample it.
    /// </summary>
    public sealed class HeightGrid
    {
        /// <summary>Row-major: Heights[z * Width + x].</summary>
        public readonly float[] Heights;
        public readonly int Width;
        public readonly int Depth;
        public readonly Float2 Origin;
        public readonly float CellSize;

        public HeightGrid(float[] heights, int width, int depth, Float2 origin, float cellSize)
        {
            if (heights == null)
            {
                throw new ArgumentNullException(nameof(heights));
            }
            // Both sides need at least 2 so that Sample always has a next column and row to blend
            // with.
            if (width < 2 || depth < 2 || heights.Length != width * depth)
            {
                throw new ArgumentException("heights must hold width * depth values, both at least 2", nameof(heights));
            }
            if (!(cellSize > 0f))
            {
                throw new ArgumentOutOfRangeException(nameof(cellSize));
            }
            Heights = heights;
            Width = width;
            Depth = depth;
            Origin = origin;
            CellSize = cellSize;
        }

        public int CellCount => Width * Depth;

        public Float2 CellCentre(int index)
        {
            // Returns the position of the sample itself, not a point offset by half a cell. With
            // Width 5, index 7 is column 2, row 1, so it gives Origin plus (2, 1) times CellSize.
            return new Float2(Origin.X + (index % Width) * CellSize, Origin.Y + (index / Width) * CellSize);
        }

        public int CellOf(Float2 point)
        {
            // Adding 0.5 before the floor rounds to the nearest sample. With CellSize 2 and an
            // offset of 2.9, 1.45 + 0.5 floors to 1. Points outside the grid map to the nearest
            // edge sample.
            int x = Clamp((int)Math.Floor((point.X - Origin.X) / CellSize + 0.5f), 0, Width - 1);
            int z = Clamp((int)Math.Floor((point.Y - Origin.Y) / CellSize + 0.5f), 0, Depth - 1);
            return z * Width + x;
        }

        /// <summary>True when the point lies inside the sampled area, edges included.</summary>
        public bool Contains(Float2 point)
        {
            float cx = (point.X - Origin.X) / CellSize;
            float cz = (point.Y - Origin.Y) / CellSize;
            return cx >= 0f && cz >= 0f && cx <= Width - 1 && cz <= Depth - 1;
        }

        /// <summary>Ground height at a point, bilinear between cells; outside the area it clamps.</summary>
        public float Sample(float x, float z)
        {
            float fx = (x - Origin.X) / CellSize;
            float fz = (z - Origin.Y) / CellSize;
            // A NaN coordinate fails the comparison and becomes 0.
            fx = fx > 0f ? (fx < Width - 1 ? fx : Width - 1) : 0f;
            fz = fz > 0f ? (fz < Depth - 1 ? fz : Depth - 1) : 0f;
            // On the far edge fx equals Width - 1, so x0 is held at Width - 2 with tx = 1. With
            // Width 4 and fx 3, x0 is 2 and the result comes entirely from Heights[i + 1], which
            // keeps the index in range.
            int x0 = Math.Min((int)fx, Width - 2);
            int z0 = Math.Min((int)fz, Depth - 2);
            float tx = fx - x0;
            float tz = fz - z0;
            int i = z0 * Width + x0;
            float south = Heights[i] + (Heights[i + 1] - Heights[i]) * tx;
            float north = Heights[i + Width] + (Heights[i + Width + 1] - Heights[i + Width]) * tx;
            return south + (north - south) * tz;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
