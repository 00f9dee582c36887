using System;

namespace RiversAndLakes.Core
{
    // The coherent bend. Each sample cell near the shore reads its curvature from a curve
    // fitted to the nearby shoreline in the cell's own frame. A river pushes along that
    // curvature; a lake pushes, the other way, along its difference from the outline's own
    // mean curvature. The pushes are spread over a smooth falloff kernel, faded with the
    // distance to the nearest sample, and scaled by a seam layer that falls to zero close
    // to foreign water.
    public static class ShoreBend
    {
        /// <summary>The band about the zero set over which the fit's cells are taken.</summary>
        public const float SampleBand = 1f;

        /// <summary>
        /// Radius of the fit at a shore cell, in cells per cell of deepest width, bounded by
        /// <see cref="MinFit"/> and <see cref="MaxFit"/>.
        /// </summary>
        public const float FitPerInside = 1.5f;

        /// <summary>The fit radius's lower bound.</summary>
        public const float MinFit = 3f;

        /// <summary>The fit radius's upper bound.</summary>
        public const float MaxFit = 10f;

        /// <summary>The bend half-width, in cells, per cell of deepest width.</summary>
        public const float SpreadPerInside = 2f;

        /// <summary>The bend half-width's lower bound.</summary>
        public const float MinSpread = 4f;

        /// <summary>The bend half-width's upper bound.</summary>
        public const float MaxSpread = 12f;

        /// <summary>Where the falloff starts, as a fraction of the spread.</summary>
        public const float FadeFrom = 0.1f;

        /// <summary>Where the falloff reaches zero, as a fraction of the spread.</summary>
        public const float FadeTo = 0.85f;

        /// <summary>Where the apex window starts, as a fraction of the spread.</summary>
        public const float ApexFadeFrom = 0.55f;

        /// <summary>Where the apex window's falloff ends, as a fraction of the spread.</summary>
        public const float ApexFadeTo = 0.85f;

        /// <summary>Distance from foreign water, in cells, at which the seam starts to rise from zero.</summary>
        public const float SeamFrom = 1f;

        /// <summary>The curvature times depth at which the drive reaches full strength.</summary>
        public const float FullBend = 0.2f;

        /// <summary>The cap on the depth a lake's drive is scaled by.</summary>
        public const float LakeLength = 8f;

        /// <summary>
        /// Fewer than two units of summed weight means too few nearby shore points for a quadratic
        /// fit; the fit then returns zero.
        /// </summary>
        private const float MinFitWeight = 2f;
        /// <summary>
        /// Compared against the cube of the summed weight, so the degeneracy test does not depend
        /// on how many points weigh in.
        /// </summary>
        private const float MinDeterminant = 1e-5f;

        /// <summary>Where the anchor's falloff starts, as a fraction of the spread.</summary>
        public const float AnchorFadeFrom = 0.5f;

        /// <summary>Where the anchor's falloff reaches zero, as a fraction of the spread.</summary>
        public const float AnchorFadeTo = 0.85f;

        /// <summary>
        /// The apex window's weight at a document's own deepest width: one up to
        /// <see cref="ApexFadeFrom"/> of the spread, easing to zero by <see cref="ApexFadeTo"/>.
        /// </summary>
        public static float ApexSpan(float maxInside)
        {
            float span = Spread(maxInside);
            // Smoothstep of the deepest width inside the window. Example: maxInside 4 gives spread
            // 8 and a window from 4.4 to 6.8, so t is 0 and the weight is one; maxInside 6 gives
            // spread 12, a window from 6.6 to 10.2, and again weight one.
            float t = Math.Max(0f, Math.Min(1f, (maxInside - ApexFadeFrom * span) / ((ApexFadeTo - ApexFadeFrom) * span)));
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>Distance from foreign water, in cells, at which the seam reaches one.</summary>
        public static float SeamTo(float maxInside)
        {
            // Never less than five cells. Example: maxInside 10 gives spread 12, so SeamTo is 1 +
            // 6 = 7.
            return 1f + Math.Max(4f, 0.5f * Spread(maxInside));
        }

        /// <summary>The fit radius, in cells, for a document's deepest width.</summary>
        public static float FitRadius(float maxInside)
        {
            // Example: maxInside 4 gives 6 cells; maxInside 1 clamps up to 3; maxInside 8 clamps
            // down to 10.
            return Math.Max(MinFit, Math.Min(MaxFit, FitPerInside * maxInside));
        }

        /// <summary>The bend half-width, in cells, for a document's deepest width.</summary>
        public static float Spread(float maxInside)
        {
            // Example: maxInside 3 gives 6 cells; maxInside 1 clamps up to 4; maxInside 7 clamps
            // down to 12.
            return Math.Max(MinSpread, Math.Min(MaxSpread, SpreadPerInside * maxInside));
        }

        /// <summary>How far, in cells, the bend reaches from a shore: the fit, the spread and a margin.</summary>
        public static float Reach(float maxInside)
        {
            // A fill rectangle must be padded by at least this much so that every sample whose fit
            // or kernel touches it is read.
            return FitRadius(maxInside) + Spread(maxInside) + 3f;
        }

        /// <summary>
        /// Mean curvature of a lake's own outline: a full turn over the rim's length. Zero for
        /// anything that is not a lake of at least three knots.
        /// </summary>
        public static float MeanCurvature(PlanDocument document)
        {
            // A rim needs at least three knots to close; a null document, a river, or fewer knots
            // all give zero, so nothing is subtracted.
            if (document == null || document.Kind != PlanKind.Lake || document.Knots.Count < 3) return 0f;
            var rim = LakePolygon.Rim(document.Knots);
            float length = 0f;
            for (int i = 0; i < rim.Count; i++)
            {
                var a = rim[i];
                var b = rim[(i + 1) % rim.Count];
                float dx = b.X - a.X, dy = b.Y - a.Y;
                length += (float)Math.Sqrt(dx * dx + dy * dy);
            }
            // Also catches a NaN length, so a degenerate rim never divides by zero.
            if (!(length > 0f)) return 0f;
            return (float)(2.0 * Math.PI) / length;
        }

        /// <summary>
        /// The plan curvature at each sample cell, fitted over <see cref="FitRadius"/>; NaN at
        /// every cell that is not a sample.
        /// </summary>
        public static float[] Curvature(ShoreCarveField field)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            Samples(field, out var sample, out var nx, out var nz);
            float radius = FitRadius(field.MaxInside);
            var curvature = new float[sample.Length];
            for (int k = 0; k < sample.Length; k++)
            {
                curvature[k] = sample[k] ? Fit(field, sample, nx, nz, k, radius) : float.NaN;
            }
            return curvature;
        }

        /// <summary>
        /// Fills a field's bend layer, and for a river its apex layer, over one rectangle.
        /// </summary>
        /// <param name="meanCurvature">A lake's mean outline curvature, subtracted from each fit (ignored for a river).</param>
        public static void Fill(ShoreCarveField field, bool lake, float meanCurvature, int x0, int z0, int width, int height)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            int w = field.Width, h = field.Height, size = w * h;
            // Reuses the existing layer only when its size matches the field; otherwise a fresh
            // zeroed array replaces it.
            var bend = field.Bend != null && field.Bend.Length == size ? field.Bend : new float[size];
            field.Bend = bend;
            // A lake never has an apex layer; any apex layer from an earlier river fill is
            // dropped.
            var apex = lake ? null : (field.Apex != null && field.Apex.Length == size ? field.Apex : new float[size]);
            field.Apex = apex;

            int i0 = Math.Max(0, x0 - field.X0), j0 = Math.Max(0, z0 - field.Z0);
            int i1 = Math.Min(w - 1, x0 - field.X0 + width - 1), j1 = Math.Min(h - 1, z0 - field.Z0 + height - 1);
            // The rectangle lies wholly outside the field, so the layers are allocated but left
            // untouched.
            if (i0 > i1 || j0 > j1) return;

            float spread = Spread(field.MaxInside), fit = FitRadius(field.MaxInside);
            // A lake's depth is capped at LakeLength so a wide lake does not saturate every bend.
            float depth = lake ? Math.Min(field.MaxInside, LakeLength) : field.MaxInside;
            // A lake's sign is flipped so its push runs opposite to a river's. Example: a river
            // with maxInside 2 gives scale 10, so a curvature of 0.1 drives at full strength.
            float scale = (lake ? -1f : 1f) * depth / FullBend;
            float deficit = lake ? meanCurvature : 0f;

            Samples(field, out var sample, out var nx, out var nz);

            // The falloff kernel: (1 - r²/spread²)² per cell offset.
            int reach = (int)Math.Ceiling(spread);
            // Kernel weights fall to zero at distance spread; cells are visited out to its
            // ceiling.
            int kw = 2 * reach + 1;
            var kernel = new float[kw * kw];
            float r2 = spread * spread;
            for (int dj = -reach; dj <= reach; dj++)
            {
                for (int di = -reach; di <= reach; di++)
                {
                    float t = 1f - (di * di + dj * dj) / r2;
                    kernel[(dj + reach) * kw + di + reach] = t > 0f ? t * t : 0f;
                }
            }

            // Each cell's drive is the weighted average of the samples' pushes.
            {
                int ww = i1 - i0 + 1;
                var sum = new float[ww * (j1 - j0 + 1)];
                var wsum = new float[sum.Length];
                var apexSum = apex != null ? new float[sum.Length] : null;
                var nearest = new int[sum.Length];
                // int.MaxValue marks a cell that no sample reached; such cells get zero bend
                // later.
                for (int k = 0; k < nearest.Length; k++) nearest[k] = int.MaxValue;

                // Samples up to reach cells outside the rectangle still contribute, so a
                // rectangle's result matches the same cells filled as part of a larger one.
                for (int j = Math.Max(0, j0 - reach); j <= Math.Min(h - 1, j1 + reach); j++)
                {
                    for (int i = Math.Max(0, i0 - reach); i <= Math.Min(w - 1, i1 + reach); i++)
                    {
                        int k = j * w + i;
                        if (!sample[k] || field.Foreign[k]) continue;  // foreign water owns this cell
                        float drive = (Fit(field, sample, nx, nz, k, fit) - deficit) * scale;
                        // Clamped to -1..1, so one sharp fit cannot outweigh the average.
                        drive = Math.Max(-1f, Math.Min(1f, drive));
                        float mag = Math.Abs(drive);
                        for (int u = Math.Max(j0, j - reach); u <= Math.Min(j1, j + reach); u++)
                        {
                            for (int v = Math.Max(i0, i - reach); v <= Math.Min(i1, i + reach); v++)
                            {
                                float t = kernel[(u - j + reach) * kw + v - i + reach];
                                if (t <= 0f) continue;
                                int o = (u - j0) * ww + v - i0;
                                sum[o] += t * drive;
                                wsum[o] += t;
                                if (apexSum != null) apexSum[o] += t * mag;
                                // Squared cell distance to the nearest contributing sample, used
                                // for the distance fade.
                                nearest[o] = Math.Min(nearest[o], (v - i) * (v - i) + (u - j) * (u - j));
                            }
                        }
                    }
                }

                float fade0 = FadeFrom * spread, fade1 = FadeTo * spread;
                float apex0 = ApexFadeFrom * spread;
                float apex1 = ApexFadeTo * spread;
                // The seam is built only if missing, and then only over this rectangle; a seam
                // filled earlier over a smaller rectangle is reused as is.
                if (field.Seam == null) FillSeam(field, x0, z0, width, height);
                var seam = field.Seam;
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        int k = j * w + i, o = (j - j0) * ww + i - i0;
                        // Foreign cells, dry (NaN water) cells and cells no sample reached get
                        // zero in both layers.
                        if (field.Foreign[k] || float.IsNaN(field.Water[k]) || nearest[o] == int.MaxValue)
                        {
                            bend[k] = 0f;
                            if (apex != null) apex[k] = 0f;
                            continue;
                        }
                        float d = (float)Math.Sqrt(nearest[o]);
                        float t = Math.Max(0f, Math.Min(1f, (d - fade0) / (fade1 - fade0)));
                        // wsum is positive here: any cell with a nearest distance received a
                        // positive kernel weight.
                        float factor = (1f - t * t * (3f - 2f * t)) * sum[o] / wsum[o];
                        if (apex != null)
                        {
                            float a = Math.Max(0f, Math.Min(1f, (d - apex0) / (apex1 - apex0)));
                            // The apex averages the magnitude, not the signed drive, so bends of
                            // either sign add to it.
                            apex[k] = (1f - a * a * (3f - 2f * a)) * apexSum[o] / wsum[o];
                        }
                        // The seam is applied to the bend only; the apex is not scaled by it.
                        bend[k] = factor * seam[k];
                    }
                }
            }
        }

        /// <summary>
        /// Fills a field's seam layer over one rectangle: zero on foreign and dry cells, rising
        /// smoothly from <see cref="SeamFrom"/> to <see cref="SeamTo"/> cells away from the
        /// nearest foreign cell, and one beyond.
        /// </summary>
        public static void FillSeam(ShoreCarveField field, int x0, int z0, int width, int height)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            int w = field.Width, h = field.Height, size = w * h;
            var seam = field.Seam != null && field.Seam.Length == size ? field.Seam : new float[size];
            field.Seam = seam;
            // Like Fill, a field-sized seam is ensured even when the rectangle misses the field.
            if (!Rect(field, x0, z0, width, height, out int i0, out int j0, out int i1, out int j1)) return;
            float to = SeamTo(field.MaxInside);
            // Foreign cells further than SeamTo away do not matter, since the smoothstep is
            // already one there.
            int reach = (int)Math.Ceiling(to);
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    int k = j * w + i;
                    if (field.Foreign[k] || float.IsNaN(field.Water[k]))
                    {
                        seam[k] = 0f;
                        continue;
                    }
                    int best = int.MaxValue;
                    for (int v = Math.Max(0, j - reach); v <= Math.Min(h - 1, j + reach); v++)
                        for (int u = Math.Max(0, i - reach); u <= Math.Min(w - 1, i + reach); u++)
                        {
                            if (!field.Foreign[v * w + u]) continue;
                            best = Math.Min(best, (u - i) * (u - i) + (v - j) * (v - j));
                        }
                    // No foreign cell within reach means full strength.
                    if (best == int.MaxValue) { seam[k] = 1f; continue; }
                    // Example: SeamTo 5 and the nearest foreign cell 3 away gives t = 0.5 and a
                    // seam of 0.5.
                    float t = Math.Max(0f, Math.Min(1f, ((float)Math.Sqrt(best) - SeamFrom) / (to - SeamFrom)));
                    seam[k] = t * t * (3f - 2f * t);
                }
            }
        }

        /// <summary>
        /// Fills a lake's <see cref="ShoreCarveField.AnchorX"/>/<see cref="ShoreCarveField.AnchorZ"/>
        /// over one rectangle.
        /// </summary>
        /// <remarks>
        /// Every cell starts at its own position. A wet cell within reach of a sample then moves
        /// by the weighted average offset to the samples' shore points, each moved by
        /// <paramref name="offset"/> against its normal, faded between <see cref="AnchorFadeFrom"/>
        /// and <see cref="AnchorFadeTo"/> of the spread by the distance to the nearest sample.
        /// </remarks>
        public static void FillAnchor(ShoreCarveField field, float offset,
            int x0, int z0, int width, int height)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            int w = field.Width, h = field.Height, size = w * h;
            var ax = field.AnchorX != null && field.AnchorX.Length == size ? field.AnchorX : new float[size];
            var az = field.AnchorZ != null && field.AnchorZ.Length == size ? field.AnchorZ : new float[size];
            field.AnchorX = ax;
            field.AnchorZ = az;
            // Every cell of the whole field is reset to its own position, not just the rectangle,
            // so cells outside it also lose earlier anchors.
            for (int k = 0; k < size; k++) { ax[k] = field.X0 + k % w; az[k] = field.Z0 + k / w; }

            if (!Rect(field, x0, z0, width, height, out int i0, out int j0, out int i1, out int j1)) return;
            float span = Spread(field.MaxInside);
            int reach = (int)Math.Ceiling(span);

            Samples(field, out var sample, out var gx, out var gz);
            int kw = 2 * reach + 1;
            var kernel = new float[kw * kw];
            float spread2 = span * span;
            for (int dj = -reach; dj <= reach; dj++)
            {
                for (int di = -reach; di <= reach; di++)
                {
                    float t = 1f - (di * di + dj * dj) / spread2;
                    kernel[(dj + reach) * kw + di + reach] = t > 0f ? t * t : 0f;
                }
            }

            int ww = i1 - i0 + 1;
            var sum = new float[ww * (j1 - j0 + 1)];
            var sum1 = new float[sum.Length];
            var sum2 = new float[sum.Length];
            var nearest = new int[sum.Length];
            for (int k = 0; k < nearest.Length; k++) nearest[k] = int.MaxValue;

            for (int j = Math.Max(0, j0 - reach); j <= Math.Min(h - 1, j1 + reach); j++)
            {
                for (int i = Math.Max(0, i0 - reach); i <= Math.Min(w - 1, i1 + reach); i++)
                {
                    int k = j * w + i;
                    if (!sample[k] || field.Foreign[k]) continue;  // foreign water owns this cell
                    // The shore point moved by offset against its unit normal.
                    float moveX = field.ShoreX[k] - offset * gx[k];
                    float moveZ = field.ShoreZ[k] - offset * gz[k];
                    for (int u = Math.Max(j0, j - reach); u <= Math.Min(j1, j + reach); u++)
                    {
                        for (int v = Math.Max(i0, i - reach); v <= Math.Min(i1, i + reach); v++)
                        {
                            float t = kernel[(u - j + reach) * kw + v - i + reach];
                            if (t <= 0f) continue;
                            int o = (u - j0) * ww + v - i0;
                            // the moved shore point's offset from this cell
                            sum[o] += t * (moveX - (field.X0 + v));
                            sum1[o] += t * (moveZ - (field.Z0 + u));
                            sum2[o] += t;
                            nearest[o] = Math.Min(nearest[o], (v - i) * (v - i) + (u - j) * (u - j));
                        }
                    }
                }
            }

            float fade0 = AnchorFadeFrom * span, fade1 = AnchorFadeTo * span;
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    int k = j * w + i, o = (j - j0) * ww + i - i0;
                    // Skipped cells keep the identity anchor set above.
                    if (field.Foreign[k] || float.IsNaN(field.Water[k]) || nearest[o] == int.MaxValue) continue;
                    float d = (float)Math.Sqrt(nearest[o]);
                    float t = Math.Max(0f, Math.Min(1f, (d - fade0) / (fade1 - fade0)));
                    // Normalising by the weight sum and then fading: full move near a sample, none
                    // beyond AnchorFadeTo of the spread.
                    float weight = (1f - t * t * (3f - 2f * t)) / sum2[o];
                    ax[k] = field.X0 + i + weight * sum[o];
                    az[k] = field.Z0 + j + weight * sum1[o];
                }
            }
        }

        private static bool Rect(ShoreCarveField field, int x0, int z0, int width, int height,
            out int i0, out int j0, out int i1, out int j1)
        {
            // Converts world coordinates to field indices and clips to the field; false when
            // nothing overlaps.
            i0 = Math.Max(0, x0 - field.X0); j0 = Math.Max(0, z0 - field.Z0);
            i1 = Math.Min(field.Width - 1, x0 - field.X0 + width - 1);
            j1 = Math.Min(field.Height - 1, z0 - field.Z0 + height - 1);
            return i0 <= i1 && j0 <= j1;
        }

        /// <summary>
        /// Every cell within <see cref="SampleBand"/> of the zero set, with the unit gradient of
        /// the signed distance there; cells whose gradient vanishes are not samples.
        /// </summary>
        internal static void Samples(ShoreCarveField field, out bool[] sample, out float[] nx, out float[] nz)
        {
            int size = field.Width * field.Height;
            sample = new bool[size];
            nx = new float[size];
            nz = new float[size];
            for (int k = 0; k < size; k++)
            {
                // Only cells whose signed distance is within SampleBand of zero are samples.
                if (Math.Abs(field.Signed[k]) > SampleBand) continue;
                int i = k % field.Width, j = k / field.Width;
                // centred where two cells stand, one-sided at the field's own edge
                float gx = field.Signed[i < field.Width - 1 ? k + 1 : k] - field.Signed[i > 0 ? k - 1 : k];
                float gz = field.Signed[j < field.Height - 1 ? k + field.Width : k] - field.Signed[j > 0 ? k - field.Width : k];
                float gm = (float)Math.Sqrt(gx * gx + gz * gz);
                // A vanishing gradient has no direction to normalise.
                if (gm <= 1e-4f) continue;
                sample[k] = true;
                nx[k] = gx / gm;
                nz[k] = gz / gm;
            }
        }

        /// <summary>
        /// The curvature at a shore cell: a weighted quadratic is fitted to the shore points of
        /// the nearby samples facing the same way, in the cell's own frame (tangent along x,
        /// normal along z, scaled by the radius), and its curvature at the cell is returned.
        /// </summary>
        /// <returns>
        /// The curvature per cell; zero where too few points weigh in or the fit is degenerate.
        /// </returns>
        private static float Fit(ShoreCarveField field, bool[] sample, float[] nx, float[] nz, int k, float radius)
        {
            int w = field.Width, h = field.Height;
            int ci = k % w, cj = k / w;
            float ox = field.ShoreX[k], oz = field.ShoreZ[k];
            float ux = nx[k], uz = nz[k];
            // Two cells beyond the radius, because a cell's shore point can sit apart from the
            // cell itself.
            int reach = (int)Math.Ceiling(radius) + 2;
            float inv = 1f / radius, rr = radius * radius;
            float s0 = 0f, s1 = 0f, s2 = 0f, s3 = 0f, s4 = 0f, t0 = 0f, t1 = 0f, t2 = 0f;
            for (int j = Math.Max(0, cj - reach); j <= Math.Min(h - 1, cj + reach); j++)
            {
                for (int i = Math.Max(0, ci - reach); i <= Math.Min(w - 1, ci + reach); i++)
                {
                    int q = j * w + i;
                    if (!sample[q]) continue;
                    // Samples facing away belong to the opposite bank of a thin strip and would
                    // bend the fit.
                    if (nx[q] * ux + nz[q] * uz <= 0f) continue;  // the shore's other side
                    float dx = field.ShoreX[q] - ox, dz = field.ShoreZ[q] - oz;
                    float rr2 = dx * dx + dz * dz;
                    // Weight (1 - r²/R²)² is zero at and beyond the radius, so such points are
                    // skipped.
                    if (rr2 >= rr) continue;
                    float wt = 1f - rr2 / rr, w2 = wt * wt;
                    // Rotates the offset into the frame of the centre's normal and divides by the
                    // radius, keeping the normal equations well scaled.
                    float xx = (uz * dx - ux * dz) * inv, zz = (ux * dx + uz * dz) * inv;
                    float xw = w2 * xx, qw = xw * xx;
                    s0 += w2; s1 += xw; s2 += qw; s3 += qw * xx; s4 += qw * xx * xx;
                    t0 += w2 * zz; t1 += xw * zz; t2 += qw * zz;
                }
            }
            if (s0 < MinFitWeight) return 0f;
            // Cofactors of the 3×3 normal matrix [[s0,s1,s2],[s1,s2,s3],[s2,s3,s4]]; Cramer's rule
            // then gives the slope and the half second derivative.
            float m = s2 * s4 - s3 * s3, n = s1 * s4 - s3 * s2, s = s1 * s3 - s2 * s2;
            float det = s0 * m - s1 * n + s2 * s;
            if (!(det > MinDeterminant * s0 * s0 * s0)) return 0f;
            float lambda = (s0 * (t1 * s4 - s3 * t2) - t0 * n + s2 * (s1 * t2 - t1 * s2)) / det;
            float gx = (s0 * (s2 * t2 - t1 * s3) - s1 * (s1 * t2 - t1 * s2) + t0 * s) / det;
            // curvature = 2*gx / (1 + lambda^2)^(3/2), scaled back to cells
            float l2 = 1f + lambda * lambda;
            // Multiplying by inv undoes the radius scaling, giving curvature per cell.
            return 2f * gx * inv / (l2 * (float)Math.Sqrt(l2));
        }
    }
}
