using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The pure shared half of the shore scatter: the reed / pebble density
    /// tables, the bank-point readers and the deterministic candidate hash.
    /// </summary>
    public static class ShoreScatter
    {
        /// <summary>The reed layer's cap: one marker per cell when otherwise free.</summary>
        public const float ReedDensity = 0.8f;

        /// <summary>The pebble layer's cap.</summary>
        public const float PebbleDensity = 0.6f;

        /// <summary>The candidate slots batched per chunk and layer.</summary>
        public const int Slots = 2;

        /// <summary>The reed layer's deep edge in metres under the projection.</summary>
        public const float ReedDeepFrom = -0.35f;

        /// <summary>The reed layer's full-cover depth.</summary>
        public const float ReedDeepTo = -0.15f;

        /// <summary>The reed layer's dry edge in metres above the projection.</summary>
        public const float ReedDryFrom = 0.4f;

        /// <summary>The reed layer's full-cover height.</summary>
        public const float ReedDryTo = 0.8f;

        /// <summary>SEff at which reeds stop: unconditional land at every width.</summary>
        public const float ReedLandmost = -3f;

        /// <summary>SEff past which no reed lives: beyond any bank's old reach.</summary>
        public const float ReedWatermost = 2f;

        /// <summary>SEff's taper span above the neutral shoreline: only banks growing into the channel.</summary>
        public const float ReedSEffTaper = 0.5f;

        /// <summary>The paint shader's neutral bend weight (bend 0 paints narrowest).</summary>
        public const float ReedNeutral = 0.4f;

        /// <summary>The paint shader's fully widened bend weight.</summary>
        public const float ReedBarFull = 0.6f;

        /// <summary>The bias never cuts the census below its uniform minimum.</summary>
        public const float ReedCutNone = 0.3f;

        /// <summary>The bias's extra thin under a bank's own riffle.</summary>
        public const float ReedRiffleThin = 0.7f;

        /// <summary>The lower smoothstep edge of the local level slope (keeps).</summary>
        public const float ReedSlopeFrom = 0.05f;

        /// <summary>The upper smoothstep edge (culls): the spit, away from the wetland.</summary>
        public const float ReedSlopeTo = 0.3f;

        /// <summary>The reed layer's clump-noise floor (the paint shader's gap band reads it).</summary>
        public const float ReedClumpFrom = 0.42f;

        /// <summary>The clump noise's full line.</summary>
        public const float ReedClumpTo = 0.62f;

        /// <summary>The clump noise's 1 − smoothstep aperture: a clump's size in cells.</summary>
        public const float ReedClumpCell = 9f;

        /// <summary>The lowest ground normal Y on which reeds stand.</summary>
        public const float ReedMinNormalY = 0.87f;

        /// <summary>The pebble layer's deep edge in metres under the projection.</summary>
        public const float PebbleDeepFrom = -1.6f;

        /// <summary>The pebble layer's full-cover depth.</summary>
        public const float PebbleDeepTo = -1f;

        /// <summary>The pebble layer's dry edge in metres above the projection.</summary>
        public const float PebbleDryFrom = 0.1f;

        /// <summary>The pebble layer's full-cover height.</summary>
        public const float PebbleDryTo = 0.35f;

        /// <summary>The pebble layer's riffle over-cover lower edge.</summary>
        public const float PebbleRiffleFrom = 0.1f;

        /// <summary>The riffle over-cover's full weight.</summary>
        public const float PebbleRiffleTo = 0.6f;

        /// <summary>SEff at which pebbles stop: only where the gradient forms a riffle.</summary>
        public const float PebbleLandmost = -1f;

        /// <summary>SEff where pebbles are unconditional: the narrowest shore and the bars.</summary>
        public const float PebbleLandFull = -0.5f;

        /// <summary>The pebble layer's clump-noise floor; its clump feeds the pebble paint's gap band.</summary>
        public const float PebbleClumpFrom = 0.35f;

        /// <summary>The clump noise's full line.</summary>
        public const float PebbleClumpTo = 0.6f;

        /// <summary>The clump noise's 1 − smoothstep aperture: a clump's size in cells.</summary>
        public const float PebbleClumpCell = 4f;

        public const float PebbleMinNormalY = 0.85f;    // the lowest ground normal Y on which pebbles stand

        /// <summary>The clump noise's seed offset from the density key (a reserved range).</summary>
        public const int ClumpSeedOffset = 9467;

        const float Landmost = -3f;     // the deep tail's scan range

        /// <summary>Samples the bank point (x, z): the wet-bank bilinear averages.</summary>
        public static ScatterSite At(ShoreCarveField tile, ShoreSettings settings,
            bool lake, bool carved, ScatterLayer layer, float x, float z)
        {
            if (tile == null) throw new ArgumentNullException(nameof(tile));
            ScatterSite site = new ScatterSite { Lake = lake };
            int width = tile.Width, height = tile.Height;
            // Bilinear sampling needs a 2 × 2 node grid; smaller tiles give an invalid site.
            if (width < 2 || height < 2) return site;
            float u = x - tile.X0, v = z - tile.Z0;
            // The nearest node decides whether the point banks at all.
            int ci = Clamp((int)Math.Floor(u + 0.5f), 0, width - 1);
            int cj = Clamp((int)Math.Floor(v + 0.5f), 0, height - 1);
            int index = cj * width + ci;
            if (!Banks(tile, index)) return site;
            ShoreSettings s = settings.Clamped();
            float inset = carved ? ShoreProfile.Of(tile.MaxInside, s).Inset : 0f;
            // Capped at width − 2 so the +1 corners stay in range. The clamped tx then gives
            // points outside the tile their edge values.
            int i0 = Clamp((int)Math.Floor(u), 0, width - 2);
            int j0 = Clamp((int)Math.Floor(v), 0, height - 2);
            float tx = Clamp01(u - i0), tz = Clamp01(v - j0);
            float wsum = 0f, sumSeff = 0f, sumWater = 0f;
            // Bilinear over banking corners only, renormalised. With tx = 0.25, tz = 0 and corner
            // 1 foreign, only corner 0 counts, at weight 0.75, so the result equals corner 0.
            for (int c = 0; c < 4; c++)
            {
                int k = Corner(tile, i0, j0, c);
                float w = CornerWeight(c, tx, tz);
                if (Banks(tile, k) && w > 0f)
                {
                    wsum += w;
                    sumSeff += w * tile.Signed[k];
                    sumWater += w * tile.Water[k];
                }
            }
            // The negated test also catches a NaN sum. With no banking corner the nearest node's
            // values stand in.
            if (!(wsum > 0f))
            {
                wsum = 1f;
                sumSeff = tile.Signed[index];
                sumWater = tile.Water[index];
            }
            else
            {
                sumSeff /= wsum;
                sumWater /= wsum;
            }
            site.Valid = true;
            site.Amount = layer == ScatterLayer.Reeds ? s.Reeds : (carved ? s.Pebbles : 0f);
            site.Level = sumWater;
            site.LevelSlope = LevelSlope(tile, ci, cj);
            // Unchecked so a large seed wraps rather than throwing.
            site.Clump = ShoreCarve.JutNoise(x, z, unchecked(s.Seed + ClumpSeedOffset),
                layer == ScatterLayer.Reeds ? ReedClumpCell : PebbleClumpCell);
            // Both layers' gates need SEff ≥ −3 or more, so a site already below −3 before the jut
            // is returned early. The per-corner jut and riffle work is skipped, and Bend and
            // Riffle are left unset.
            if (sumSeff - inset < Landmost) { site.SEff = sumSeff - inset; return site; }
            float swsum = 0f, ssum = 0f, sbend = 0f, sriffle = 0f;
            for (int c = 0; c < 4; c++)
            {
                int k = Corner(tile, i0, j0, c);
                float w = CornerWeight(c, tx, tz);
                if (Banks(tile, k) && w > 0f)
                {
                    CornerInputs(tile, k, s, carved, inset, out float sO, out float bO, out float rO);
                    swsum += w;
                    ssum += w * sO;
                    sbend += w * bO;
                    sriffle += w * rO;
                }
            }
            if (!(swsum > 0f))
            {
                CornerInputs(tile, index, s, carved, inset, out ssum, out sbend,
                    out sriffle);
            }
            else
            {
                ssum /= swsum;
                sbend /= swsum;
                sriffle /= swsum;
            }
            site.SEff = ssum;
            site.Bend = sbend;
            // Lakes carry no riffle.
            site.Riffle = lake ? 0f : sriffle;
            return site;
        }

        /// <summary>PlanScatter's count gate: layer 0 the reed-sane wedge, layer 1 the dry riffles.</summary>
        public static bool MayHold(ScatterLayer layer, ScatterSite site)
        {
            // A NaN or non-positive amount holds nothing.
            if (!site.Valid || !(site.Amount > 0f)) return false;
            return layer == ScatterLayer.Reeds
                ? site.SEff >= ReedLandmost && site.SEff <= ReedWatermost
                : !site.Lake && site.Riffle > PebbleRiffleFrom && site.SEff >= PebbleLandmost;
        }

        /// <summary>PlanScatter's composed density at one spot between the bank and the water.</summary>
        public static float Density(ScatterLayer layer, ScatterSite site,
            float groundY, float normalY)
        {
            if (!site.Valid) return 0f;
            float delta = groundY - site.Level;
            if (layer == ScatterLayer.Reeds)
            {
                // The negated test makes a NaN normal reject the spot.
                if (!(normalY >= ReedMinNormalY)) return 0f;
                // delta is ground minus water level. Reeds ramp in from 0.35 m under the water to
                // full at 0.15 m under, stay full up to 0.4 m above, and are gone at 0.8 m. At 0.6
                // m above, the dry factor is 0.5.
                return SmoothStep(ReedDeepFrom, ReedDeepTo, delta)
                    * (1f - SmoothStep(ReedDryFrom, ReedDryTo, delta))
                    * ReedGroundFree(site);
            }
            if (!(normalY >= PebbleMinNormalY)) return 0f;
            // The shoreline cover ends at the dry edge: the multichannel engine's
            // cells ride their projections, mid-channel stock included.
            return SmoothStep(PebbleDeepFrom, PebbleDeepTo, delta)
                * (1f - SmoothStep(PebbleDryFrom, PebbleDryTo, delta))
                * PebbleGroundFree(site);
        }

        /// <summary>UpperBound's factored form: the ground-free half, maxima only.</summary>
        public static float UpperBound(ScatterLayer layer, ScatterSite site)
        {
            if (!site.Valid) return 0f;
            // Density multiplies this by height and slope factors that never exceed 1, so this
            // bounds it from above.
            return layer == ScatterLayer.Reeds ? ReedGroundFree(site) : PebbleGroundFree(site);
        }

        static float ReedGroundFree(ScatterSite site)
        {
            // Ramps in over SEff −3 → −2.5 and out over 1.5 → 2, matching MayHold's band.
            float seff = SmoothStep(ReedLandmost, ReedLandmost + 0.5f, site.SEff)
                * (1f - SmoothStep(1.5f, ReedWatermost, site.SEff));
            if (!(seff > 0f)) return 0f;
            float bend = site.Bend;
            // Negative bend lifts the neutral 0.4 up to 1.0 at bend ≤ −0.6. Positive bend thins it
            // to zero at 0.3.
            float bark = bend <= 0f
                ? ReedNeutral + ReedBarFull * SmoothStep(0f, 0.6f, -bend)
                : ReedNeutral * (1f - SmoothStep(0f, 0.3f, bend));
            float clump = SmoothStep(ReedClumpFrom, ReedClumpTo, site.Clump);
            // A riffle of 1 leaves 1 − 0.7 = 0.3 of the reeds; negative riffle counts as none.
            float riffle = 1f - ReedRiffleThin * Math.Max(0f, site.Riffle);
            float slope = 1f - SmoothStep(ReedSlopeFrom, ReedSlopeTo, site.LevelSlope);
            return ReedDensity * site.Amount * seff * bark * clump * riffle * slope;
        }

        static float PebbleGroundFree(ScatterSite site)
        {
            // Pebbles never grow in lakes.
            if (site.Lake) return 0f;
            float r = SmoothStep(PebbleRiffleFrom, PebbleRiffleTo, site.Riffle);
            float clump = SmoothStep(PebbleClumpFrom, PebbleClumpTo, site.Clump);
            float seff = SmoothStep(PebbleLandmost, PebbleLandFull, site.SEff);
            return PebbleDensity * site.Amount * r * clump * seff;
        }

        /// <summary>One candidate's position, selection value, yaw and scale from the cell's hash (layer salted, slot on the golden ratio).</summary>
        public static void Candidate(int cellX, int cellZ, ScatterLayer layer, int slot,
            out float x, out float z, out float u, out float yaw, out float scale01)
        {
            // FNV-1a offset basis: the same cell, layer and slot always give the same candidate.
            uint h = 0x811C9DC5u;
            Mix(ref h, (uint)cellX);
            Mix(ref h, (uint)cellZ);
            // Each slot shifts the layer salt by the golden-ratio constant so slots draw unrelated
            // values.
            Mix(ref h, (layer == ScatterLayer.Reeds ? 0x5EED5EEDu : 0x09EB61E5u) + (uint)slot * 0x9E3779B9u);
            // A 0.001 margin keeps candidates off the cell edges.
            x = cellX + (0.001f + 0.998f * Unit(h, 1u));
            z = cellZ + (0.001f + 0.998f * Unit(h, 2u));
            // Salts 1–5 draw independent values from one hash.
            u = Unit(h, 3u);
            yaw = 360f * Unit(h, 4u);
            scale01 = Unit(h, 5u);
        }

        /// <summary>The fixed-order prefix shuffle (PlanScatter's, layer salted), keyed by the home generation-cell.</summary>
        public static void Shuffle<T>(IList<T> items, int count, int keyX, int keyZ,
            ScatterLayer layer)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            uint h = 0x811C9DC5u;
            Mix(ref h, (uint)keyX);
            Mix(ref h, (uint)keyZ);
            Mix(ref h, layer == ScatterLayer.Reeds ? 0x51A7F00Du : 0x2C1B3C6Du);
            // Fisher–Yates over the first min(count, Count) items only; the same key and layer
            // always give the same order.
            for (int i = Math.Min(count, items.Count) - 1; i > 0; i--)
            {
                int j = (int)(Unit(h, (uint)i) * (i + 1));
                // Float rounding of Unit·(i + 1) can reach i + 1 for large i; the cap keeps j in
                // range.
                if (j > i) j = i;
                T tmp = items[i];
                items[i] = items[j];
                items[j] = tmp;
            }
        }

        static bool Banks(ShoreCarveField tile, int k)
        {
            // A node banks when no other water claims it and its level is finite.
            return !tile.Foreign[k] && !float.IsNaN(tile.Water[k]) && !float.IsInfinity(tile.Water[k]);
        }

        static int Corner(ShoreCarveField tile, int i0, int j0, int c)
        {
            // Bit 0 of c steps one node in x and bit 1 one row in z, so c = 3 is the far corner.
            return (j0 + (c >> 1)) * tile.Width + i0 + (c & 1);
        }

        static float CornerWeight(int c, float tx, float tz)
        {
            return ((c & 1) != 0 ? tx : 1f - tx) * ((c >> 1) != 0 ? tz : 1f - tz);
        }

        static void CornerInputs(ShoreCarveField tile, int k, ShoreSettings s,
            bool carved, float inset, out float sEff, out float b, out float r)
        {
            b = tile.Bend != null ? s.Bends * tile.Bend[k] : 0f;
            float j = carved ? ShoreCarve.Jut(tile, k, s, b, out _) : 0f;
            // The carved jut and profile inset both pull SEff toward land.
            sEff = tile.Signed[k] - j - inset;
            r = carved ? ShoreCarve.Riffle(tile, k, s) : 0f;
        }

        /// <summary>|∇Level| through the neighbour substitutions, with the blurred Water field's O(1) reads.</summary>
        static float LevelSlope(ShoreCarveField tile, int i, int j)
        {
            int width = tile.Width;
            int k = j * width + i;
            // −1 marks a side off the tile; Difference treats it like a non-banking neighbour.
            int im = i > 0 ? k - 1 : -1, ip = i < width - 1 ? k + 1 : -1;
            int jm = j > 0 ? k - width : -1, jp = j < tile.Height - 1 ? k + width : -1;
            float gx = Difference(tile, k, im, ip);
            float gz = Difference(tile, k, jm, jp);
            return (float)Math.Sqrt(gx * gx + gz * gz);
        }

        /// <summary>±1 (a side's high at the cell itself) or the central two-cell span.</summary>
        static float Difference(ShoreCarveField tile, int k, int lo, int hi)
        {
            bool lok = lo >= 0 && Banks(tile, lo);
            bool hik = hi >= 0 && Banks(tile, hi);
            // Both sides bank: a central difference over the two-cell span, halved.
            if (lok && hik) return 0.5f * (tile.Water[hi] - tile.Water[lo]);
            // One-sided with a single banking neighbour; zero when neither banks.
            return hik ? tile.Water[hi] - tile.Water[k] : (lok ? tile.Water[k] - tile.Water[lo] : 0f);
        }

        /// <summary>[0, 1) from the hash's top 24 bits: exact in every binary32 world.</summary>
        static float Unit(uint h, uint salt)
        {
            uint x = h ^ (salt * 0x85EBCA6Bu);
            x = (x ^ (x >> 16)) * 0x85EBCA6Bu;
            x = (x ^ (x >> 13)) * 0xC2B2AE35u;
            x = x ^ (x >> 16);
            // 24 bits fit a float's significand exactly. The top value is 16777215 / 16777216 ≈
            // 0.99999994, so the result never reaches 1.
            return (x >> 8) * (1f / 16777216f);
        }

        // The spot seed: FNV-1a over four bytes, little-endian.
        static void Mix(ref uint h, uint value)
        {
            for (int j = 0; j < 4; j++)
            {
                h ^= (value >> (8 * j)) & 0xFF;
                // FNV-1a prime, applied once per byte.
                h *= 16777619u;
            }
        }

        static float SmoothStep(float a, float b, float x)
        {
            // Callers must pass a ≠ b, or the division gives NaN or infinity.
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
