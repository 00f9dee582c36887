using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A flow region as a graph of cells joined by faces.
    ///
    /// One kind of cell, spread on a lattice of a fixed size. A cell holds the
    /// level of one flow surface, a floor depth, a Manning roughness, and a source.
    /// A face joins two cells, or joins one cell to the outside - and everything the
    /// region has to say about itself to the outside is that face's kind: a wall, an
    /// outflow, an inflow with a speed, or the lip of a fall.
    ///
    /// Several cells may share one lattice column at different levels.
    /// </summary>
    public sealed class FlowGraph
    {
        /// <summary>The horizontal size of a cell. The lattice assigns the coordinates.</summary>
        public const float CellSize = 1f;

        /// <summary>The depth of water a cell must reach to be called wet.</summary>
        public const float WetDepth = 0.05f;

        public const int East = 0, West = 1, North = 2, South = 3;

        public const byte FaceInterior = 0;
        public const byte FaceWall = 1;
        public const byte FaceOutflow = 2;
        public const byte FaceInflow = 3;
        public const byte FaceLip = 4;

        public bool Sealed { get; private set; }
        public Liquid Liquid { get; set; }

        public int CellCount => cellI.Count;
        public int FaceCount => faceLow.Count;

        public IReadOnlyList<int> CellI => cellI;
        public IReadOnlyList<int> CellJ => cellJ;
        public IReadOnlyList<float> Level => level;
        public IReadOnlyList<float> Depth => depth;
        public IReadOnlyList<float> Roughness => roughness;
        public IReadOnlyList<float> Source => source;
        public IReadOnlyList<int> Member => member;
        public IReadOnlyList<int> CellFaces => cellFaces;
        public IReadOnlyList<int> FaceLow => faceLow;
        public IReadOnlyList<int> FaceHigh => faceHigh;
        public IReadOnlyList<bool> FaceAxisX => faceAxisX;
        public IReadOnlyList<byte> FaceKind => faceKind;
        public IReadOnlyList<float> FaceInflowSpeed => faceInflow;
        /// <summary>The fall behind each lip face, else -1.</summary>
        public IReadOnlyList<int> FaceFall => faceFall;

        public List<Fall> Falls { get; } = new List<Fall>();

        public int AddCell(int i, int j, float cellLevel, float cellDepth, float manningN, int memberIndex)
        {
            RequireOpen();
            if (float.IsNaN(cellLevel) || float.IsInfinity(cellLevel)) throw new ArgumentException("level must be finite");
            // The negated comparisons also reject NaN, which fails every ordered comparison.
            if (!(cellDepth > 0f)) throw new ArgumentException("depth must be > 0");
            if (!(manningN >= 0f)) throw new ArgumentException("roughness must be >= 0");

            int c = cellI.Count;
            cellI.Add(i);
            cellJ.Add(j);
            level.Add(cellLevel);
            depth.Add(cellDepth);
            roughness.Add(manningN);
            source.Add(0f);
            member.Add(memberIndex);
            // Every face slot starts unset (-1) until Link, SetBoundary or Seal fills it.
            for (int k = 0; k < 4; k++) cellFaces.Add(-1);

            long key = ColumnKey(i, j);
            // columnNext must grow with the cell lists so that the index c is valid in it before
            // any chain points at c.
            columnNext.Add(-1);
            // Column chains keep insertion order: a new cell is appended at the tail, so adding n
            // cells to one column walks up to n-1 links.
            if (columnFirst.TryGetValue(key, out int first))
            {
                int t = first;
                while (columnNext[t] >= 0) t = columnNext[t];
                columnNext[t] = c;
            }
            else
            {
                columnFirst.Add(key, c);
            }
            return c;
        }

        /// <summary>Join low to high along x (axisX) or z, which must be the lattice neighbour.</summary>
        public int Link(int low, int high, bool axisX)
        {
            RequireOpen();
            if (low < 0 || low >= CellCount || high < 0 || high >= CellCount) throw new ArgumentOutOfRangeException();
            int di = cellI[high] - cellI[low];
            int dj = cellJ[high] - cellJ[low];
            if (axisX ? (di != 1 || dj != 0) : (di != 0 || dj != 1))
                throw new ArgumentException("high must be the +x / +z lattice neighbour of low");

            // Each cell owns four face slots at c * 4 + side; an x link fills low's East and
            // high's West, a z link fills low's North and high's South, and both slots point to
            // the same face.
            int slotLow = low * 4 + (axisX ? East : North);
            int slotHigh = high * 4 + (axisX ? West : South);
            // Both slots are checked before the face is added, so a rejected link leaves no orphan
            // face behind.
            if (cellFaces[slotLow] >= 0 || cellFaces[slotHigh] >= 0) throw new InvalidOperationException("face already set");

            int f = AddFace(low, high, axisX, FaceInterior, 0f, -1);
            cellFaces[slotLow] = f;
            cellFaces[slotHigh] = f;
            return f;
        }

        /// <summary>The face's missing end is -1. slot is the side facing outside.</summary>
        public int SetBoundary(int c, int slot, byte kind, float inflowSpeed = 0f, int fall = -1)
        {
            RequireOpen();
            if (kind == FaceInterior) throw new ArgumentException("use Link for interior faces");
            // A lip must name a fall that already exists in Falls, so falls are added before their
            // lips.
            if (kind == FaceLip && (fall < 0 || fall >= Falls.Count)) throw new ArgumentException("lip needs a fall");
            if (kind == FaceInflow && !(inflowSpeed >= 0f)) throw new ArgumentException("inflow speed must be >= 0");

            // slot is not range-checked here; a value outside 0..3 addresses another cell's slot
            // or runs past the list.
            int face = c * 4 + slot;
            if (cellFaces[face] >= 0) throw new InvalidOperationException("face already set");

            bool axisX = slot == East || slot == West;
            // East and North face the +x and +z side, so the cell sits at the low end and the
            // outside end is -1; on West and South the cell is the high end.
            bool cellIsLow = slot == East || slot == North;
            // The inflow speed and fall index are stored only for the kind that uses them; other
            // kinds get 0 and -1.
            int f = AddFace(cellIsLow ? c : -1, cellIsLow ? -1 : c, axisX, kind,
                kind == FaceInflow ? inflowSpeed : 0f, kind == FaceLip ? fall : -1);
            cellFaces[face] = f;
            return f;
        }

        public void SetSource(int c, float value)
        {
            RequireOpen();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("source must be finite");
            source[c] = value;
        }

        /// <summary>Close every remaining side as a wall, so no cell has an unset face. Idempotent.</summary>
        public void Seal()
        {
            if (Sealed) return;
            // This walks the slots before Sealed is set, because SetBoundary calls RequireOpen and
            // would throw once the graph is sealed.
            for (int c = 0; c < CellCount; c++)
                for (int s = 0; s < 4; s++)
                    if (cellFaces[c * 4 + s] < 0) SetBoundary(c, s, FaceWall);
            Sealed = true;
        }

        /// <summary>The other end of a cell's face, or -1.</summary>
        public int Neighbour(int c, int slot)
        {
            int f = cellFaces[c * 4 + slot];
            if (f < 0) return -1;
            // For a boundary face the missing end is -1, so this returns -1 there as well as for
            // an unset slot.
            return faceLow[f] == c ? faceHigh[f] : faceLow[f];
        }

        /// <summary>-1 if there is no such cell.</summary>
        public int FirstInColumn(int i, int j) =>
            columnFirst.TryGetValue(ColumnKey(i, j), out int c) ? c : -1;

        public int NextInColumn(int c) => columnNext[c];

        /// <param name="tolerance">Reject the column when its nearest level lies further away than this.</param>
        public int CellAt(int i, int j, float y, float tolerance)
        {
            int best = -1;
            float bestGap = tolerance;
            int c = FirstInColumn(i, j);
            while (c >= 0)
            {
                float gap = Math.Abs(level[c] - y);
                // Using <= lets a later cell in the chain win a tie, and seeding bestGap with
                // tolerance means a column whose every level is further than tolerance returns -1.
                // A NaN y or tolerance matches nothing.
                if (gap <= bestGap) { best = c; bestGap = gap; }
                c = columnNext[c];
            }
            return best;
        }

        int AddFace(int low, int high, bool axisX, byte kind, float inflow, int fall)
        {
            int f = faceLow.Count;
            faceLow.Add(low);
            faceHigh.Add(high);
            faceAxisX.Add(axisX);
            faceKind.Add(kind);
            faceInflow.Add(inflow);
            faceFall.Add(fall);
            return f;
        }

        void RequireOpen()
        {
            if (Sealed) throw new InvalidOperationException("the graph is sealed");
        }

        /// <summary>
        /// The high half holds i and the low 32 bits hold j as unsigned, so each (i, j) pair maps
        /// to its own key; casting j to uint keeps a negative j from sign-extending over i.
        /// Example: (1, -1) gives 0x1_FFFFFFFF and (0, -1) gives 0xFFFFFFFF.
        /// </summary>
        static long ColumnKey(int i, int j) => ((long)i << 32) ^ (uint)j;

        readonly List<int> cellI = new List<int>();
        readonly List<int> cellJ = new List<int>();
        readonly List<float> level = new List<float>();
        readonly List<float> depth = new List<float>();
        readonly List<float> roughness = new List<float>();
        readonly List<float> source = new List<float>();
        readonly List<int> member = new List<int>();
        readonly List<int> cellFaces = new List<int>();

        readonly List<int> faceLow = new List<int>();
        readonly List<int> faceHigh = new List<int>();
        readonly List<bool> faceAxisX = new List<bool>();
        readonly List<byte> faceKind = new List<byte>();
        readonly List<float> faceInflow = new List<float>();
        readonly List<int> faceFall = new List<int>();

        readonly Dictionary<long, int> columnFirst = new Dictionary<long, int>();
        readonly List<int> columnNext = new List<int>();

        public sealed class Fall
        {
            public float LandingVelocityX, LandingVelocityZ;
            public readonly List<int> LandingCells = new List<int>();
            public readonly List<float> LandingWeights = new List<float>();
        }
    }
}
