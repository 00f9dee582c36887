using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
	/// <summary>
	/// Which lattice charts may stack, and on which slice.
	///
	/// Two charts that share texels conflict and never take one slice. Where one
	/// is above the other by more than <see cref="OrderTolerance"/> at every
	/// shared texel they are also ordered, the higher one taking a higher slice;
	/// closer than that they only conflict. Colouring walks the charts, taking
	/// first one whose lower charts are all placed, and gives each the lowest
	/// slice above its placed lower charts that no placed conflicting chart holds.
	/// </summary>
	public static class SliceAssignment
	{
		/// <summary>
		/// Two charts are ordered only where one's sampled height is above the
		/// other's by more than this at every shared texel.
		/// </summary>
		public const float OrderTolerance = 0.5f;

		/// <summary>
		/// The slice assignment over a grid window, and the sheets to fill it.
		///
		/// <paramref name="lattices"/> are the whole-terrain sheets; each is taken
		/// once, ordered by its first plan's id, and only charts that intersect
		/// the window take slices.
		/// </summary>
		public static Window Build(
			IEnumerable<SurfaceLattice> lattices, int originI, int originJ, int width, int height)
		{
			if (lattices == null) throw new ArgumentNullException("lattices");

			Window window = new Window();
			window.OriginI = originI;
			window.OriginJ = originJ;
			window.Width = width;
			window.Height = height;

			List<SurfaceLattice> sheets = new List<SurfaceLattice>();
			foreach (SurfaceLattice lattice in lattices)
				if (lattice != null && lattice.Plans.Count > 0 && !sheets.Contains(lattice)) sheets.Add(lattice);
			// Ordering by the first plan's id fixes the chart numbering, and so every tie in the
			// colouring, no matter what order the caller enumerates the sheets in.
			sheets.Sort(delegate(SurfaceLattice a, SurfaceLattice b)
			{
				Guid ka = a.Plans[0].PlanId, kb = b.Plans[0].PlanId;
				return ka.CompareTo(kb);
			});
			window.Lattices.AddRange(sheets);

			for (int l = 0; l < sheets.Count; l++)
			{
				foreach (SurfaceLattice.Chart chart in sheets[l].Charts)
				{
					// The chart's box spans [MinI, MinI + Width) by [MinJ, MinJ + Height),
					// half-open like the window, so a box that only touches the window's edge is
					// skipped.
					if (chart.MinI >= originI + width || chart.MinI + chart.Width <= originI ||
						chart.MinJ >= originJ + height || chart.MinJ + chart.Height <= originJ) continue;
					// A placement's index in window.Charts is its node number in the colouring and
					// in ShareSheets.
					SliceAssignment.Placed placed = new SliceAssignment.Placed();
					placed.Lattice = l;
					placed.Chart = chart.Id;
					placed.ComponentKey = sheets[l].Plans[0].PlanId;
					window.Charts.Add(placed);
				}
			}

			// The order matters: Colour sets each Slice and allocates the planes, Fill writes into
			// those planes, and ChartSlices reads the finished Slice values.
			Colour(window);
			Fill(window);
			window.ChartSlices = new ChartSlices(window);
			return window;
		}

		private static SurfaceLattice.Chart ChartOf(Window window, Placed placed)
		{
			return window.Lattices[placed.Lattice].Charts[placed.Chart];
		}

		/// <summary>
		/// The general colouring: <paramref name="hits"/> are the charts'
		/// surface heights per column; the result is each chart's slice, and
		/// <paramref name="slices"/> the count the window must supply.
		/// </summary>
		public static int[] Assign(int charts, IEnumerable<Hit> hits, out int slices)
		{
			if (hits == null) throw new ArgumentNullException("hits");

			SortedDictionary<int, List<Hit>> byColumn =
				new SortedDictionary<int, List<Hit>>();
			foreach (Hit hit in hits)
			{
				// A chart number outside 0..charts-1 throws rather than indexing past the pair
				// tables.
				if (hit.Chart < 0 || hit.Chart >= charts)
					throw new ArgumentOutOfRangeException("hits");
				List<Hit> column;
				if (!byColumn.TryGetValue(hit.Column, out column))
				{
					column = new List<Hit>();
					byColumn.Add(hit.Column, column);
				}
				column.Add(hit);
			}

			float[,] least = new float[charts, charts];
			float[,] most = new float[charts, charts];
			bool[,] seen = new bool[charts, charts];
			foreach (List<Hit> column in byColumn.Values)
				foreach (Hit lo in column)
					foreach (Hit hi in column)
						if (lo.Chart < hi.Chart)
						{
							// The gap is lo minus hi. Over all shared columns, least and most
							// bound it; for example, gaps of 1.0 and 0.7 give least 0.7, which is
							// above the tolerance, so lo lies above hi.
							float gap = lo.Height - hi.Height;
							least[lo.Chart, hi.Chart] = seen[lo.Chart, hi.Chart]
								? Math.Min(least[lo.Chart, hi.Chart], gap) : gap;
							most[lo.Chart, hi.Chart] = seen[lo.Chart, hi.Chart]
								? Math.Max(most[lo.Chart, hi.Chart], gap) : gap;
							seen[lo.Chart, hi.Chart] = true;
						}

			// below[k] lists the charts that lie under k; conflicts[k] lists every chart that
			// shares a column with k.
			List<int>[] below = new List<int>[charts];
			List<int>[] conflicts = new List<int>[charts];
			for (int i = 0; i < charts; i++)
			{ below[i] = new List<int>(); conflicts[i] = new List<int>(); }
			for (int a = 0; a < charts; a++)
				for (int b = a + 1; b < charts; b++)
					if (seen[a, b])
						Relate(a, b, OrderOf(least[a, b], most[a, b]), below, conflicts);

			return Colour(charts, below, conflicts, out slices);
		}

		private static int OrderOf(float least, float most)
		{
			// With least 0.6, a is above b everywhere and this returns 1. With most -0.6 it
			// returns -1. With least -0.2 and most 0.3 the charts cross or touch, and this returns
			// 0.
			if (least > OrderTolerance) return 1;
			if (most < -OrderTolerance) return -1;
			return 0;
		}

		private static void Relate(
			int a, int b, int order, List<int>[] below, List<int>[] conflicts)
		{
			// Every pair that shares texels conflicts; an order only adds a below link on top of
			// that.
			conflicts[a].Add(b);
			conflicts[b].Add(a);
			if (order > 0) below[a].Add(b);
			else if (order < 0) below[b].Add(a);
		}

		/// <summary>
		/// Colours the window's placements: every pair of charts sharing texels
		/// in the window conflicts, and is ordered where one is clearly above the
		/// other. Then allocates the slice planes, all texels empty.
		/// </summary>
		private static void Colour(Window window)
		{
			List<SliceAssignment.Placed> charts = window.Charts;
			int count = charts.Count;
			List<int>[] below = new List<int>[count];
			List<int>[] conflicts = new List<int>[count];
			for (int k = 0; k < count; k++)
			{ below[k] = new List<int>(); conflicts[k] = new List<int>(); }

			for (int a = 0; a < count; a++)
				for (int b = a + 1; b < count; b++)
				{
					bool shared;
					int order = Compare(window,
						ChartOf(window, charts[a]), ChartOf(window, charts[b]), out shared);
					if (shared) Relate(a, b, order, below, conflicts);
				}

			// For an empty window n is still 1, so one empty slice plane is always allocated.
			int[] sliceOf = Colour(count, below, conflicts, out int n);
			for (int k = 0; k < count; k++) charts[k].Slice = sliceOf[k];

			int texels = window.Width * window.Height;
			for (int s = 0; s < n; s++)
			{
				// NaN and -1 mark an empty texel, and every later step tests for them.
				window.Level.Add(Filled(texels, float.NaN));
				window.Rest.Add(Filled(texels, float.NaN));
				window.LatticeOf.Add(Filled(texels, -1));
				window.Cell.Add(Filled(texels, -1));
			}
		}

		/// <summary>
		/// Colours <paramref name="n"/> nodes: a node whose lower nodes are all
		/// placed goes first (any unplaced one where none is ready), and takes the
		/// lowest slice above its placed lower nodes that no placed conflicting
		/// node holds. <paramref name="count"/> is the number of slices used, at
		/// least one.
		/// </summary>
		private static int[] Colour(int n, List<int>[] below, List<int>[] conflicts, out int count)
		{
			bool[] placed = new bool[n];
			int[] slice = new int[n];
			for (int step = 0; step < n; step++)
			{
				int next = -1;
				// The lowest-numbered ready node goes first. If the below links form a cycle, none
				// is ready and the second loop takes the lowest unplaced node, whose unplaced
				// lower nodes then do not constrain it.
				for (int k = 0; k < n && next < 0; k++)
				{
					if (placed[k]) continue;
					bool ready = true;
					foreach (int lower in below[k]) ready &= placed[lower];
					if (ready) next = k;
				}
				for (int k = 0; k < n && next < 0; k++)
					if (!placed[k]) next = k;

				// Start just above the highest lower node already placed.
				int s = 0;
				foreach (int lower in below[next])
					if (placed[lower]) s = Math.Max(s, slice[lower] + 1);
				bool taken = true;
				// After each bump the scan restarts, because a conflicting node checked earlier
				// may hold the new slice. This ends, since there are finitely many conflicts.
				while (taken)
				{
					taken = false;
					foreach (int other in conflicts[next])
						if (placed[other] && slice[other] == s) { s++; taken = true; break; }
				}
				slice[next] = s;
				placed[next] = true;
			}

			count = 1;
			for (int k = 0; k < n; k++) count = Math.Max(count, slice[k] + 1);
			return slice;
		}

		/// <summary>
		/// The vertical arrangement of two charts over their shared texels in the
		/// window: the sign of (a-b) where one is always above the other by more
		/// than <see cref="OrderTolerance"/>, otherwise zero. <paramref name="shared"/>
		/// tells whether both have a height at any texel at all.
		/// </summary>
		private static int Compare(Window window, SurfaceLattice.Chart a, SurfaceLattice.Chart b, out bool shared)
		{
			shared = false;
			// This is the overlap of both charts' boxes and the window; where it is empty the
			// loops do not run and shared stays false.
			int i0 = Math.Max(Math.Max(a.MinI, b.MinI), window.OriginI);
			int j0 = Math.Max(Math.Max(a.MinJ, b.MinJ), window.OriginJ);
			int i1 = Math.Min(Math.Min(a.MinI + a.Width, b.MinI + b.Width), window.OriginI + window.Width);
			int j1 = Math.Min(Math.Min(a.MinJ + a.Height, b.MinJ + b.Height), window.OriginJ + window.Height);
			float least = float.PositiveInfinity, most = float.NegativeInfinity;
			for (int j = j0; j < j1; j++)
				for (int i = i0; i < i1; i++)
				{
					float ha = a.Texel(i, j), hb = b.Texel(i, j);
					// NaN means the chart has no surface at that texel.
					if (float.IsNaN(ha) || float.IsNaN(hb)) continue;
					shared = true;
					least = Math.Min(least, ha - hb); most = Math.Max(most, ha - hb);
				}
			return shared ? OrderOf(least, most) : 0;
		}

		/// <summary>
		/// Pours the placements into the slice planes and fills the free texels.
		///
		/// <para>
		/// Each placement's texels go into its slice's rest plane where that is
		/// still empty, and its cells into its slice's level plane. Then every
		/// drape cell that belongs to no chart takes the lowest slice it fits
		/// between the levels already set at its texel. A level that does not
		/// rise above the slices below it is cleared, and the sheets are shared.
		/// </para>
		/// </summary>
		private static void Fill(Window window)
		{
			int w = window.Width, h = window.Height;
			foreach (SliceAssignment.Placed placed in window.Charts)
			{
				SurfaceLattice lattice = window.Lattices[placed.Lattice];
				SurfaceLattice.Chart chart = lattice.Charts[placed.Chart];
				float[] rest = window.Rest[placed.Slice];
				int i0 = Math.Max(chart.MinI, window.OriginI);
				int j0 = Math.Max(chart.MinJ, window.OriginJ);
				int i1 = Math.Min(chart.MinI + chart.Width, window.OriginI + w);
				int j1 = Math.Min(chart.MinJ + chart.Height, window.OriginJ + h);
				for (int j = j0; j < j1; j++)
					for (int i = i0; i < i1; i++)
					{
						float v = chart.Texel(i, j);
						int k = (j - window.OriginJ) * w + (i - window.OriginI);
						// The first value written to a rest texel stays; later placements on the
						// same slice do not overwrite it.
						if (!float.IsNaN(v) && float.IsNaN(rest[k])) rest[k] = v;
					}
				foreach (int seed in chart.Cells)
				{
					int ci = lattice.CellI(seed) - window.OriginI, cj = lattice.CellJ(seed) - window.OriginJ;
					// Cells outside the window are skipped.
					if (ci < 0 || cj < 0 || ci >= w || cj >= h) continue;
					int k = cj * w + ci;
					// The chart's own surface at the cell's centre, or the cell's
					// height where the field has no sample there.
					float hf;
					Float2 g;
					float eval = lattice.Field.Sample(
						chart.Slice, lattice.CellI(seed) + 0.5f, lattice.CellJ(seed) + 0.5f,
						out hf, out g) ? hf : lattice.Height(seed);
					Set(window, placed.Slice, k, eval, placed.Lattice, seed);
				}
			}

			for (int l = 0; l < window.Lattices.Count; l++)
			{
				SurfaceLattice lattice = window.Lattices[l];
				for (int j = 0; j < h; j++)
					for (int i = 0; i < w; i++)
					{
						lattice.ColumnCells(window.OriginI + i, window.OriginJ + j, out int first, out int count);
						for (int n = first; n < first + count; n++)
						{
							// Only drape cells that belong to no chart are handled here; chart
							// cells were set above.
							if (lattice.ChartOf(n) >= 0 || (lattice.Flags(n) &
								SurfaceLattice.CellFlags.Drape) == 0) continue;
							int k = j * w + i;
							// FreeSlice gives -1 where no empty slice fits between the levels at
							// the texel, and the cell is then dropped.
							int s = FreeSlice(window, k, lattice.Height(n));
							if (s >= 0) Set(window, s, k, lattice.Height(n), l, n);
						}
					}
			}

			int texels = w * h;
			// Levels must rise strictly from slice to slice. For example, levels 2, 1, 3 become 2,
			// NaN, 3, with the owner cleared too; rest planes are left as they are.
			for (int k = 0; k < texels; k++)
			{
				float high = float.NegativeInfinity;
				for (int s = 0; s < window.SliceCount; s++)
				{
					float v = window.Level[s][k];
					if (float.IsNaN(v)) continue;
					if (v <= high) Set(window, s, k, float.NaN, -1, -1);
					else high = v;
				}
			}

			ShareSheets(window);
		}

		/// <summary>
		/// Copies levels between slices where they are one surface.
		///
		/// A lattice's charts that meet at one height in some cell are joined
		/// into one group. Then, per slice, texels whose rest plane holds a
		/// height but whose level is still empty take the level another slice
		/// holds there, where that level belongs to a chart of a group this
		/// slice holds, sits on the chart's own slice and has the rest height.
		/// From those and from the slice's own chart cells the copies flood
		/// along the lattice's links, onto cells of such charts that match the
		/// rest plane. A copy is only made where it still stacks between the
		/// other slices' levels at that texel.
		/// </summary>
		private static void ShareSheets(Window window)
		{
			int charts = window.Charts.Count;
			// With one slice or one chart there is nothing to share.
			if (window.SliceCount < 2 || charts < 2) return;

			// chartIndex maps a lattice's chart to its window placement, or to -1 where the chart
			// has no texel in the window.
			int[][] chartIndex = new int[window.Lattices.Count][];
			for (int l = 0; l < window.Lattices.Count; l++)
				chartIndex[l] = Filled(window.Lattices[l].Charts.Count, -1);
			for (int k = 0; k < charts; k++)
				chartIndex[window.Charts[k].Lattice][window.Charts[k].Chart] = k;

			int[] root = new int[charts];
			for (int k = 0; k < charts; k++) root[k] = k;
			for (int k = 0; k < charts; k++)
			{
				SliceAssignment.Placed placed = window.Charts[k];
				SurfaceLattice lattice = window.Lattices[placed.Lattice];
				SurfaceLattice.Chart chart = lattice.Charts[placed.Chart];
				int i0 = Math.Max(chart.MinI, window.OriginI);
				int j0 = Math.Max(chart.MinJ, window.OriginJ);
				int i1 = Math.Min(chart.MinI + chart.Width, window.OriginI + window.Width);
				int j1 = Math.Min(chart.MinJ + chart.Height, window.OriginJ + window.Height);
				for (int j = j0; j < j1; j++)
					for (int i = i0; i < i1; i++)
					{
						float v = chart.Texel(i, j);
						if (float.IsNaN(v)) continue;
						lattice.ColumnCells(i, j, out int first, out int count);
						for (int n = first; n < first + count; n++)
						{
							int other = lattice.ChartOf(n);
							// Two charts of one lattice join where another chart's cell in the
							// column has exactly the chart's sampled height, using exact float
							// equality.
							if (other < 0 || other == placed.Chart || lattice.Height(n) != v) continue;
							int ok = chartIndex[placed.Lattice][other];
							if (ok >= 0) Union(root, k, ok);
						}
					}
			}

			int sliceCount = window.SliceCount;
			bool[,] touches = new bool[sliceCount, charts];
			// touches[s, g] is true where slice s holds a chart of group g.
			for (int k = 0; k < charts; k++) touches[window.Charts[k].Slice, Find(root, k)] = true;

			int texels = window.Width * window.Height;
			Queue<int> queue = new Queue<int>();
			for (int s = 0; s < sliceCount; s++)
			{
				// A chart's own surface is what it asked for; copies only fill what was
				// left open, and within a wave a chart comes before a copy.
				for (int k = 0; k < texels; k++)
				{
					// These seeds are texels whose owner cell belongs to a chart placed on this
					// very slice.
					if (window.LatticeOf[s][k] < 0) continue;
					int ok = window.Lattices[window.LatticeOf[s][k]].ChartOf(window.Cell[s][k]);
					if (ok < 0 || chartIndex[window.LatticeOf[s][k]][ok] < 0) continue;
					if (window.Charts[chartIndex[window.LatticeOf[s][k]][ok]].Slice == s) queue.Enqueue(k);
				}
				for (int k = 0; k < texels; k++)
				{
					float rest = window.Rest[s][k];
					if (float.IsNaN(rest) || !float.IsNaN(window.Level[s][k])) continue;
					for (int o = 0; o < sliceCount; o++)
					{
						int ol = window.LatticeOf[o][k];
						if (o == s || ol < 0) continue;
						int oc = window.Cell[o][k];
						int ok = window.Lattices[ol].ChartOf(oc);
						if (ok < 0 ||
							window.Lattices[ol].Height(oc) != rest ||
							chartIndex[ol][ok] < 0 ||
							window.Charts[chartIndex[ol][ok]].Slice != o ||
							!touches[s, Find(root, chartIndex[ol][ok])]) continue;
						if (!Stacks(window, s, k, window.Level[o][k], ol, oc)) continue;
						Set(window, s, k, window.Level[o][k], ol, oc);
						queue.Enqueue(k);
						// The lowest slice o that qualifies supplies the copy.
						break;
					}
				}
				while (queue.Count > 0)
				{
					// Copy across a lattice's charts only where the cell's height
					// matches the slice's rest plane, or the rest plane is empty.
					int k = queue.Dequeue();
					int l = window.LatticeOf[s][k];
					SurfaceLattice lattice = window.Lattices[l];
					int n = window.Cell[s][k];
					for (int dir = 0; dir < 4; dir++)
					{
						int m = lattice.Link(n, dir);
						if (m < 0) continue;
						int ok = lattice.ChartOf(m);
						if (ok < 0) continue;
						int os = chartIndex[l][ok];
						if (os < 0 || !touches[s, Find(root, os)]) continue;
						int i = lattice.CellI(m) - window.OriginI, j = lattice.CellJ(m) - window.OriginJ;
						if (i < 0 || j < 0 || i >= window.Width || j >= window.Height) continue;
						int kk = j * window.Width + i;
						int os2 = window.Charts[os].Slice;
						// A neighbour is filled only where this slice is still empty there and the
						// chart's own slice is held by that same cell; its level is what gets
						// copied.
						if (!float.IsNaN(window.Level[s][kk]) || window.LatticeOf[os2][kk] != l ||
							window.Cell[os2][kk] != m) continue;
						float rest = window.Rest[s][kk];
						if (!float.IsNaN(rest) && rest != lattice.Height(m)) continue;
						float level = window.Level[os2][kk];
						if (!Stacks(window, s, kk, level, l, m)) continue;
						Set(window, s, kk, level, l, m);
						queue.Enqueue(kk);
					}
				}
			}
		}

		/// <summary>
		/// Whether the surface <paramref name="level"/> at texel <paramref name="k"/>, of the
		/// cell <paramref name="cell"/> in <paramref name="lattice"/>, may be put on
		/// <paramref name="slice"/>: every other slice holding another cell there must lie
		/// strictly below it if it is a lower slice and strictly above it if a higher one.
		/// </summary>
		private static bool Stacks(Window window, int slice, int k, float level, int lattice, int cell)
		{
			for (int s = 0; s < window.SliceCount; s++)
			{
				float other = window.Level[s][k];
				// The same cell on another slice is not counted, so copies of one cell may sit on
				// several slices at the same height.
				if (s == slice || float.IsNaN(other) || window.LatticeOf[s][k] == lattice && window.Cell[s][k] == cell)
					continue;
				// Equal heights fail the test: stacking is strict both ways.
				if (s < slice ? other >= level : other <= level) return false;
			}
			return true;
		}

		private static int Find(int[] root, int p)
		{
			// Path halving points each visited node at its grandparent.
			while (root[p] != p) { root[p] = root[root[p]]; p = root[p]; }
			return p;
		}

		private static void Union(int[] root, int a, int b)
		{
			int ra = Find(root, a), rb = Find(root, b);
			// The smaller index becomes the root, so roots do not depend on union order.
			if (ra < rb) root[rb] = ra;
			else if (rb < ra) root[ra] = rb;
		}

		private static int FreeSlice(Window window, int k, float level)
		{
			for (int s = 0; s < window.SliceCount; s++)
			{
				if (!float.IsNaN(window.Level[s][k])) continue;
				bool fits = true;
				for (int o = 0; o < window.SliceCount && fits; o++)
				{
					float other = window.Level[o][k];
					// For example, with slice 0 at 1, slice 1 empty and slice 2 at 5, a height of
					// 3 gets slice 1, while a height of 6 gets no slice and -1 is returned.
					if (!float.IsNaN(other)) fits = o < s ? other < level : other > level;
				}
				if (fits) return s;
			}
			return -1;
		}

		private static void Set(Window window, int slice, int k, float level, int lattice, int cell)
		{
			window.Level[slice][k] = level;
			window.LatticeOf[slice][k] = lattice;
			window.Cell[slice][k] = cell;
		}

		private static T[] Filled<T>(int count, T value)
		{
			T[] values = new T[count];
			for (int k = 0; k < count; k++) values[k] = value;
			return values;
		}

		/// <summary>
		/// One chart's sample in one column: the column, the chart number, and
		/// the surface height it has there.
		/// </summary>
		public readonly struct Hit
		{
			public Hit(int column, int chart, float height)
			{ Column = column; Chart = chart; Height = height; }
			public int Column { get; }
			public int Chart { get; }
			public float Height { get; }
		}

		/// <summary>
		/// The slice each chart holds in the window.
		/// </summary>
		public sealed class ChartSlices
		{
			private readonly Dictionary<SurfaceLattice, int[]> byLattice =
				new Dictionary<SurfaceLattice, int[]>();

			internal ChartSlices(Window window)
			{
				foreach (SliceAssignment.Placed placed in window.Charts)
				{
					SurfaceLattice lattice = window.Lattices[placed.Lattice];
					int[] slices;
					if (!byLattice.TryGetValue(lattice, out slices))
					{
						// Charts of the lattice with no placement in the window keep -1.
						slices = SliceAssignment.Filled(lattice.Charts.Count, -1);
						byLattice.Add(lattice, slices);
					}
					slices[placed.Chart] = placed.Slice;
				}
			}

			/// <summary>
			/// The slice holding the chart's surface, or -1 where the window holds
			/// no such chart.
			/// </summary>
			public int SliceOf(SurfaceLattice lattice, int chart)
			{
				int[] slices;
				// A null lattice, an unknown lattice or a chart number out of range gives -1
				// rather than throwing.
				if (lattice == null || chart < 0 ||
					!byLattice.TryGetValue(lattice, out slices) || chart >= slices.Length)
					return -1;
				return slices[chart];
			}
		}

		/// <summary>One chart's assignment within the window.</summary>
		public sealed class Placed
		{
			public int Lattice;
			public int Chart;
			public int Slice;
			/// <summary>The sheet's first plan's id, by which the sheets are ordered.</summary>
			public Guid ComponentKey;
		}

		/// <summary>
		/// A window's assignment: the sheets that cover it, the charts the
		/// sheets have in it, and the slice planes those charts were coloured onto.
		///
		/// <see cref="Level"/> is each slice's surface height,
		/// <see cref="LatticeOf"/> and <see cref="Cell"/> the cell owning it,
		/// <see cref="Rest"/> the heights the slice's charts sample there.
		/// </summary>
		public sealed class Window
		{
			public readonly List<SurfaceLattice> Lattices = new List<SurfaceLattice>();
			public readonly List<Placed> Charts = new List<Placed>();
			public readonly List<float[]> Level = new List<float[]>();
			public readonly List<int[]> LatticeOf = new List<int[]>();
			public readonly List<int[]> Cell = new List<int[]>();
			public readonly List<float[]> Rest = new List<float[]>();
			public int OriginI;
			public int OriginJ;
			public int Width;
			public int Height;

			public int SliceCount { get { return Level.Count; } }

			/// <summary>
			/// Which slice holds each chart's surface.
			/// </summary>
			public ChartSlices ChartSlices { get; internal set; }
		}
	}
}
