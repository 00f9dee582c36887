/*
 * Builds the fixed per-cell fields of a square local flow grid from an environment sampler and a
 * bed, then packs them into two interleaved four-channel texel arrays. Build runs in stages. It
 * samples depth, Manning, relax rate and set-up at cell centres, then raises nearby dry beds into
 * walls. It then samples face currents, derives relaxation from the edge ramp and outfalls, and
 * finally low-passes the set-up and the level/current target. RestartCells compares two builds
 * over their overlapping cells and flags cells whose wetness or level changed.
 */
using System;

namespace RiversAndLakes.Core.Waves {
	/// <summary>
	/// The per-cell statics of the local flow grid: bed, depth, the steady face currents,
	/// the relaxation rate, the Manning number, the set-up detail above the smoothed pool
	/// and a 0/1 wet mask, together with the low-passed target built from them.
	/// </summary>
	public sealed class LocalFlowStatics {
		private LocalFlowStatics(int n, float dx, int originX, int originZ) {
			N = n;
			Dx = dx;
			OriginX = originX;
			OriginZ = originZ;
			// PerMetre is cells per metre and LowSize the grid span in whole metres; e.g. dx 0.25
			// and n 256 give 4 and 64.
			PerMetre = (int)Math.Round((double)(1f / dx));
			LowSize = (int)Math.Round((double)(n * dx));
			Bed = new float[n * n];
			Depth = new float[n * n];
			Ux = new float[n * n];
			Uz = new float[n * n];
			Relax = new float[n * n];
			Manning = new float[n * n];
			SetUpDetail = new float[n * n];
			Mask = new float[n * n];
		}

		public int N { get; }
		public float Dx { get; }
		public int OriginX { get; }
		public int OriginZ { get; }
		public int PerMetre { get; }
		public int LowSize { get; }
		public float[] Bed { get; }
		public float[] Depth { get; }
		public float[] Ux { get; }
		public float[] Uz { get; }
		public float[] Relax { get; }
		public float[] Manning { get; }
		public float[] SetUpDetail { get; }
		public float[] Mask { get; }
		public float[] Target { get; private set; }
		public int WetCells { get; private set; }

		/// <summary>
		/// Centres sit half a cell in from the origin; origin 10 with dx 0.5 puts cell 0 at 10.25.
		/// </summary>
		public float CellX(int i) {
			return OriginX + (i + 0.5f) * Dx;
		}

		public float CellZ(int j) {
			return OriginZ + (j + 0.5f) * Dx;
		}

		/// <summary>
		/// Wall must run before the face currents, because it raises dry beds that StaticWet and
		/// FaceCurrent read afterwards.
		/// </summary>
		public static LocalFlowStatics Build(LocalWaveEnv env, LocalWaveBed bed, int edgeCells) {
			if (env == null) {
				throw new ArgumentNullException("env");
			}
			if (bed == null) {
				throw new ArgumentNullException("bed");
			}
			int n = bed.N;
			var statics = new LocalFlowStatics(n, bed.Dx, bed.OriginX, bed.OriginZ);
			var relaxRate = new float[n * n];
			var setUp = new float[n * n];
			int wetCells = 0;
			for (int j = 0; j < n; ++j) {
				for (int i = 0; i < n; ++i) {
					int k = j * n + i;
					statics.Bed[k] = bed.Height[k];
					// Default for cells where SampleFlow fails; those cells also keep zero depth,
					// relax and set-up.
					statics.Manning[k] = 0.035f;
					float level, manning, relax, cellSetUp;
					if (env.SampleFlow(statics.CellX(i), statics.CellZ(j), out level, out manning, out relax, out cellSetUp)) {
						float depth = Math.Max(level - statics.Bed[k], 0f);
						statics.Depth[k] = depth;
						statics.Manning[k] = manning;
						relaxRate[k] = relax;
						setUp[k] = cellSetUp;
						// Cells with 1 mm of water or less stay dry and are not counted in
						// WetCells.
						if (depth > 0.001f) {
							statics.Mask[k] = 1f;
							++wetCells;
						}
					}
				}
			}
			statics.WetCells = wetCells;

			var outfall = new float[n * n];
			for (int j = 0; j < n; ++j) {
				for (int i = 0; i < n; ++i) {
					int k = j * n + i;
					float outfallLevel;
					// Only dry cells can carry an outfall level; every other cell gets NaN, which
					// later stages read as no outfall.
					outfall[k] = !(statics.Mask[k] > 0f) && env.OutfallAt(statics.CellX(i), statics.CellZ(j), out outfallLevel) ? outfallLevel : float.NaN;
				}
			}
			Wall(statics, outfall);

			for (int j = 0; j < n; ++j) {
				for (int i = 0; i < n; ++i) {
					int k = j * n + i;
					float x = statics.CellX(i);
					float z = statics.CellZ(j);
					// Ux[k] is the face between i and i+1, sampled half a cell toward +x; on the
					// last column the cell is its own neighbour.
					statics.Ux[k] = StaticWet(statics, i, j, true) ? FaceCurrent(statics, env, outfall, k, i < n - 1 ? k + 1 : k, x + 0.5f * statics.Dx, z, 0) : 0f;
					statics.Uz[k] = StaticWet(statics, i, j, false) ? FaceCurrent(statics, env, outfall, k, j < n - 1 ? k + n : k, x, z + 0.5f * statics.Dx, 1) : 0f;
				}
			}

			var cellUx = new float[n * n];
			var cellUz = new float[n * n];
			var level2 = new float[n * n];
			for (int j = 0; j < n; ++j) {
				for (int i = 0; i < n; ++i) {
					int k = j * n + i;
					// Cell current is the mean of its two faces; at i = 0 the missing left face is
					// replaced by the cell's own right face.
					cellUx[k] = 0.5f * (statics.Ux[i > 0 ? k - 1 : k] + statics.Ux[k]);
					cellUz[k] = 0.5f * (statics.Uz[j > 0 ? k - n : k] + statics.Uz[k]);
					level2[k] = statics.Bed[k] + statics.Depth[k];
					float edgeT = LocalFlowSim.EdgeT(n, i, j, edgeCells);
					// Falls quadratically from 10 at edgeT 0 to 0 at edgeT 1; edgeT 0.5 gives 2.5.
					float edgeRate = 10f * (1f - edgeT) * (1f - edgeT);
					float edgeRelax = 0f;
					if (edgeRate > 0f) {
						int toLeft = i;
						int toRight = n - 1 - i;
						int toBottom = j;
						int toTop = n - 1 - j;
						int nearest = Math.Min(Math.Min(toLeft, toRight), Math.Min(toBottom, toTop));
						// Ties between sides go to left, then right, then bottom, then top.
						float normalX = nearest == toLeft ? -1f : nearest == toRight ? 1f : 0f;
						float normalZ = normalX != 0f ? 0f : nearest == toBottom ? -1f : 1f;
						float speed = (float)Math.Sqrt((double)(cellUx[k] * cellUx[k] + cellUz[k] * cellUz[k]));
						float outward = cellUx[k] * normalX + cellUz[k] * normalZ;
						// Still water gives 0.5. Flow of 1 m/s straight out gives 0.5 - 2/1.1,
						// clamped to 0, and straight in gives 1, so inflowing edges relax hardest.
						// The 0.1 keeps the division finite at zero speed.
						float inflow = Sat(0.5f - 2f * outward / (speed + 0.1f));
						edgeRelax = edgeRate * inflow;
					}
					// Outfall cells get a rate of 1e6, far above any edge rate; other cells take
					// the larger of the sampled and edge rates.
					statics.Relax[k] = float.IsNaN(outfall[k]) ? Math.Max(relaxRate[k], edgeRelax) : 1e+06f;
				}
			}

			// Set-up fills all three channels, but only the level channel of the low-passed sample
			// is used.
			var lowSetUp = LocalFlowSim.LowPass(n, statics.PerMetre, statics.LowSize, setUp, setUp, setUp, statics.Mask);
			for (int j = 0; j < n; ++j) {
				for (int i = 0; i < n; ++i) {
					int k = j * n + i;
					float lowLevel, lowUx, lowUz;
					// Dry cells and cells where the low sample fails keep a detail of 0.
					if (statics.Mask[k] > 0f && LocalFlowSim.SampleLow(lowSetUp, statics.LowSize, statics.OriginX, statics.OriginZ, statics.CellX(i), statics.CellZ(j), out lowLevel, out lowUx, out lowUz)) {
						statics.SetUpDetail[k] = setUp[k] - lowLevel;
					}
				}
			}
			statics.Target = LocalFlowSim.LowPass(n, statics.PerMetre, statics.LowSize, level2, cellUx, cellUz, statics.Mask);
			return statics;
		}

		/// <summary>
		/// Raises every dry non-outfall cell within 8 cells (a 17 by 17 box) of water to 0.5 m
		/// above the highest water level in that box, and zeroes its depth. The box maximum is
		/// computed separably, a row pass then a column pass.
		/// </summary>
		private static void Wall(LocalFlowStatics s, float[] outfall) {
			int n = s.N;
			int radius = 8;
			var level = new float[n * n];
			for (int k = 0; k < n * n; ++k) {
				// Dry cells are NegativeInfinity so they never win the maximum.
				level[k] = s.Mask[k] > 0f ? s.Bed[k] + s.Depth[k] : float.NegativeInfinity;
			}
			var rowMax = new float[n * n];
			for (int j = 0; j < n; ++j) {
				int row = j * n;
				for (int i = 0; i < n; ++i) {
					float max = float.NegativeInfinity;
					for (int last = Math.Min(i + radius, n - 1), ii = Math.Max(i - radius, 0); ii <= last; ++ii) {
						max = Math.Max(max, level[row + ii]);
					}
					rowMax[row + i] = max;
				}
			}
			for (int j = 0; j < n; ++j) {
				int last = Math.Min(j + radius, n - 1);
				for (int i = 0; i < n; ++i) {
					float max = float.NegativeInfinity;
					for (int jj = Math.Max(j - radius, 0); jj <= last; ++jj) {
						max = Math.Max(max, rowMax[jj * n + i]);
					}
					level[j * n + i] = max;
				}
			}
			for (int k = 0; k < n * n; ++k) {
				// Cells with no wet cell in range keep NegativeInfinity and are left unchanged.
				if (!(s.Mask[k] > 0f) && float.IsNaN(outfall[k]) && !float.IsNegativeInfinity(level[k])) {
					s.Bed[k] = Math.Max(s.Bed[k], level[k] + 0.5f);
					s.Depth[k] = 0f;
				}
			}
		}

		private static float FaceCurrent(LocalFlowStatics s, LocalWaveEnv env, float[] outfall, int k, int kn, float x, float z, int channel) {
			// Level is the higher water surface of the wet sides, or NegativeInfinity when both
			// are dry.
			float level = float.NegativeInfinity;
			if (s.Mask[k] > 0f) {
				level = s.Bed[k] + s.Depth[k];
			}
			if (s.Mask[kn] > 0f) {
				level = Math.Max(level, s.Bed[kn] + s.Depth[kn]);
			}
			// The !(a > b) form returns 0 when an outfall on either side is at or above the level,
			// including a level of NegativeInfinity.
			if (!float.IsNaN(outfall[k]) && !(level > outfall[k]) || !float.IsNaN(outfall[kn]) && !(level > outfall[kn])) {
				return 0f;
			}
			return env.SampleFlowCurrent(x, z, channel, level);
		}

		private static bool StaticWet(LocalFlowStatics s, int i, int j, bool axisX) {
			int n = s.N;
			int k = j * n + i;
			int ni = axisX ? i + 1 : i;
			int nj = axisX ? j : j + 1;
			// A face on the high boundary has no neighbour, so its wetness falls back to the
			// cell's own 1 mm test.
			if (ni >= n || nj >= n) {
				return s.Depth[k] > 0.001f;
			}
			int kn = nj * n + ni;
			return LocalFlowSim.WetFace(s.Bed[k], s.Depth[k], s.Bed[kn], s.Depth[kn]);
		}

		/// <summary>
		/// Returns null when no overlapping cell changed, otherwise a 0/1 map in next's cells. The
		/// shift turns the whole-metre origin difference into cells; an origin moved +2 m at
		/// PerMetre 4 maps next cell i to previous cell i + 8. Cells outside the overlap are never
		/// flagged.
		/// </summary>
		public static float[] RestartCells(LocalFlowStatics previous, LocalFlowStatics next) {
			if (previous == null) {
				throw new ArgumentNullException("previous");
			}
			if (next == null) {
				throw new ArgumentNullException("next");
			}
			if (previous.N != next.N || previous.PerMetre != next.PerMetre) {
				throw new ArgumentException("the statics are of different grids", "next");
			}
			int n = next.N;
			int shiftX = (next.OriginX - previous.OriginX) * next.PerMetre;
			int shiftZ = (next.OriginZ - previous.OriginZ) * next.PerMetre;
			float[] restart = null;
			for (int j = 0; j < n; ++j) {
				int pj = j + shiftZ;
				if (pj >= 0 && pj < n) {
					for (int i = 0; i < n; ++i) {
						int pi = i + shiftX;
						if (pi >= 0 && pi < n) {
							int k = j * n + i;
							int pk = pj * n + pi;
							float nextLevel = next.Bed[k] + next.Depth[k];
							float previousLevel = previous.Bed[pk] + previous.Depth[pk];
							// Written as !(<= 0.25) so a NaN level difference also flags the cell.
							if (next.Mask[k] != previous.Mask[pk] || !(Math.Abs(nextLevel - previousLevel) <= 0.25f)) {
								restart = restart ?? new float[n * n];
								restart[k] = 1f;
							}
						}
					}
				}
			}
			return restart;
		}

		/// <summary>
		/// First texture: bed height, depth and the two face currents.
		/// </summary>
		public float[] Texels1() {
			// Four floats per cell, in the row-major order k = j * N + i.
			var out8 = new float[N * N * 4];
			for (int k = 0; k < N * N; ++k) {
				out8[k * 4 + 0] = Bed[k];
				out8[k * 4 + 1] = Depth[k];
				out8[k * 4 + 2] = Ux[k];
				out8[k * 4 + 3] = Uz[k];
			}
			return out8;
		}

		/// <summary>
		/// Second texture: relaxation rate, Manning number, set-up detail (m above the
		/// smoothed pool) and the 0/1 wet mask.
		/// </summary>
		public float[] Texels2() {
			var out8 = new float[N * N * 4];
			for (int k = 0; k < N * N; ++k) {
				out8[k * 4 + 0] = Relax[k];
				out8[k * 4 + 1] = Manning[k];
				out8[k * 4 + 2] = SetUpDetail[k];
				out8[k * 4 + 3] = Mask[k];
			}
			return out8;
		}

		/// <summary>
		/// Clamps x into the range 0 to 1.
		/// </summary>
		private static float Sat(float x) {
			if (x < 0f) {
				return 0f;
			}
			if (x > 1f) {
				return 1f;
			}
			return x;
		}
	}
}
