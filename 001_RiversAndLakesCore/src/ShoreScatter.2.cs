/*
 * Decides where reeds and pebbles may grow along a shore and how densely, and makes repeatable
 * candidate points for placing them. At samples a tile near a point and averages water level and
 * effective signed distance over the banking corners of the enclosing cell into a ScatterSite.
 * MayHold gives a quick yes or no from the site alone, UpperBound gives the density ceiling before
 * ground is known, and Density gives the final value once the ground height and normal under a
 * candidate are known. Candidate and Shuffle draw positions and orders from integer hashes, so
 * equal inputs always give equal scatter.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Scatter eligibility inputs sampled at one point.</summary>
    public struct ScatterSite
    {
        public bool Valid;
        public bool Lake;
        
        /// <summary>
        /// Taken from the clamped settings, and zero for pebbles on uncarved tiles.
        /// </summary>
        public float Amount;
        
        /// <summary>
        /// Interpolated water level, which Density compares with the ground height.
        /// </summary>
        public float Level;
        
        /// <summary>Water level slope at the nearest vertex.</summary>
        public float LevelSlope;
        /// <summary>
        /// Clump noise is sampled at the layer's cell size. SEff is the signed value minus jut and
        /// inset, and Riffle is zero on lakes.
        /// </summary>
        public float Clump;
        public float SEff;
        public float Bend;
        public float Riffle;
    }

    
    /// <summary>PERFCLASS:COLD - one catalogue shared by scatter spawn and placement; every term is pure and tile-local.</summary>
    public static class ShoreScatter
    {
        public const float ReedDensity = 0.8f;
        public const float PebbleDensity = 0.6f;
        public const int Slots = 2;

        /// <summary>
        /// Depth here is ground height minus water level. Reed density ramps up from 0.35 below the
        /// water to 0.15 below it, and ramps down between 0.4 and 0.8 above it.
        /// </summary>
        public const float ReedDeepFrom = -0.35f, ReedDeepTo = -0.15f;
        public const float ReedDryFrom = 0.4f, ReedDryTo = 0.8f;
        public const float ReedLandmost = -3f;
        public const float ReedWatermost = 2f;
        public const float ReedSEffTaper = 0.5f;
        public const float ReedNeutral = 0.4f, ReedBarFull = 0.6f, ReedCutNone = 0.3f;
        public const float ReedRiffleThin = 0.7f;
        public const float ReedSlopeFrom = 0.05f, ReedSlopeTo = 0.3f;
        public const float ReedClumpFrom = 0.42f, ReedClumpTo = 0.62f, ReedClumpCell = 9f;
        /// <summary>
        /// The minimum up component of the ground normal; 0.87 rejects slopes steeper than about 30
        /// degrees.
        /// </summary>
        public const float ReedMinNormalY = 0.87f;

        public const float PebbleDeepFrom = -1.6f, PebbleDeepTo = -1f;
        /// <summary>Tight wet-line band: a drying bank should not look sprayed with round stones.</summary>
        public const float PebbleDryFrom = 0.10f, PebbleDryTo = 0.35f;
        public const float PebbleRiffleFrom = 0.1f, PebbleRiffleTo = 0.6f;
        public const float PebbleLandmost = -1f;
        public const float PebbleLandFull = -0.5f;
        public const float PebbleClumpFrom = 0.35f, PebbleClumpTo = 0.6f, PebbleClumpCell = 4f;
        public const float PebbleMinNormalY = 0.85f;

        public const int ClumpSeedOffset = 9467;

        private const float Landmost = -3f;

        /// <summary>One vertex fetch and a tiny corner stencil replay the scatter eligibility inputs for a point.</summary>
        public static ScatterSite At(ShoreCarveField tile, ShoreSettings settings, bool lake, bool carved, ScatterLayer layer, float x, float z)
        {
            if (tile == null)
            {
                throw new ArgumentNullException(nameof(tile));
            }
            var site = new ScatterSite { Lake = lake };
            int w = tile.Width, h = tile.Height;
            // A tile narrower than two vertices has no cell to interpolate, so the site stays
            // invalid.
            if (w < 2 || h < 2)
            {
                return site;
            }
            float lx = x - tile.X0, lz = z - tile.Z0;
            // The nearest vertex rejects points whose own vertex is foreign or has no finite
            // water. It also supplies the slope and the fallback values.
            int i0 = Clamp((int)Math.Floor(lx + 0.5f), 0, w - 1);
            int j0 = Clamp((int)Math.Floor(lz + 0.5f), 0, h - 1);
            int k = j0 * w + i0;
            if (!Banks(tile, k))
            {
                return site;
            }
            
            ShoreSettings set = settings.Clamped();
            float inset = carved ? ShoreProfile.Of(tile.MaxInside, set).Inset : 0f;
            // The cell corner is clamped to w − 2 and h − 2 so that all four corners exist. Points
            // outside the tile take edge values because tx and tz are clamped.
            int qi = Clamp((int)Math.Floor(lx), 0, w - 2);
            int qj = Clamp((int)Math.Floor(lz), 0, h - 2);
            float tx = Clamp01(lx - qi), tz = Clamp01(lz - qj);
            float wSum = 0f, levelSum = 0f, waterSum = 0f;
            // Bilinear average over the corners that bank, divided by their total weight. If no
            // corner banks, the nearest vertex's values are used.
            for (int c = 0; c < 4; c++)
            {
                int q = Corner(tile, qi, qj, c);
                float cw = CornerWeight(c, tx, tz);
                if (Banks(tile, q) && cw > 0f)
                {
                    wSum += cw;
                    levelSum += cw * tile.Signed[q];
                    waterSum += cw * tile.Water[q];
                }
            }
            if (!(wSum > 0f))
            {
                wSum = 1f;
                levelSum = tile.Signed[k];
                waterSum = tile.Water[k];
            }
            else
            {
                levelSum /= wSum;
                waterSum /= wSum;
            }
            site.Valid = true;
            site.Amount = layer == ScatterLayer.Reeds ? set.Reeds : (carved ? set.Pebbles : 0f);
            site.Level = waterSum;
            site.LevelSlope = LevelSlope(tile, i0, j0);
            site.Clump = ShoreCarve.JutNoise(x, z, set.Seed + ClumpSeedOffset, layer == ScatterLayer.Reeds ? ReedClumpCell : PebbleClumpCell);
            // Points whose inset signed value is below −3 return early, with SEff taken before the
            // jut and with Bend and Riffle left at zero. This skips the per-corner jut and riffle
            // work.
            if (levelSum - inset < Landmost)
            {
                site.SEff = levelSum - inset;
                return site;
            }
            float seff = 0f, bend = 0f, riffle = 0f, sWsum = 0f;
            // Uses the same corner weighting as above, now for each corner's jut, bend and riffle.
            for (int c = 0; c < 4; c++)
            {
                int q = Corner(tile, qi, qj, c);
                float cw = CornerWeight(c, tx, tz);
                if (!Banks(tile, q) || !(cw > 0f))
                {
                    continue;
                }
                CornerInputs(tile, q, set, carved, inset, out float s, out float b, out float r);
                sWsum += cw;
                seff += cw * s;
                bend += cw * b;
                riffle += cw * r;
            }
            if (!(sWsum > 0f))
            {
                CornerInputs(tile, k, set, carved, inset, out seff, out bend, out riffle);
            }
            else
            {
                seff /= sWsum;
                bend /= sWsum;
                riffle /= sWsum;
            }
            site.SEff = seff;
            site.Bend = bend;
            site.Riffle = lake ? 0f : riffle;
            return site;
        }

        /// <summary>
        /// Reeds need SEff in [−3, 2]. Pebbles need a river site with Riffle above 0.10 and SEff of
        /// at least −1. The negated amount test rejects zero, negative and NaN amounts.
        /// </summary>
        public static bool MayHold(ScatterLayer layer, ScatterSite site)
        {
            if (!site.Valid || !(site.Amount > 0f))
            {
                return false;
            }
            return layer == ScatterLayer.Reeds
                ? site.SEff >= ReedLandmost && site.SEff <= ReedWatermost
                : !site.Lake && site.Riffle > PebbleDryFrom && site.SEff >= PebbleLandmost;
        }

        
        
        /// <summary>
        /// depth is negative under water. Reeds get full weight for depth from −0.15 to 0.4, easing
        /// to 0 at −0.35 and at 0.8. Pebbles get full weight from −1 to 0.10, easing to 0 at −1.6
        /// and at 0.35. A slope past the layer's normal limit, or a NaN normal, gives 0.
        /// </summary>
        public static float Density(ScatterLayer layer, ScatterSite site, float groundY, float normalY)
        {
            if (!site.Valid)
            {
                return 0f;
            }
            float depth = groundY - site.Level;
            if (layer == ScatterLayer.Reeds)
            {
                if (!(normalY >= ReedMinNormalY))
                {
                    return 0f;
                }
                return Smooth(ReedDeepFrom, ReedDeepTo, depth) * (1f - Smooth(ReedDryFrom, ReedDryTo, depth)) * ReedGroundFree(site);
            }
            if (!(normalY >= PebbleMinNormalY))
            {
                return 0f;
            }
            return Smooth(PebbleDeepFrom, PebbleDeepTo, depth) * (1f - Smooth(PebbleDryFrom, PebbleDryTo, depth)) * PebbleGroundFree(site);
        }

        /// <summary>
        /// Density multiplies this value by factors of at most 1, so it bounds Density for the same
        /// site whatever the ground.
        /// </summary>
        public static float UpperBound(ScatterLayer layer, ScatterSite site)
        {
            if (!site.Valid)
            {
                return 0f;
            }
            return layer == ScatterLayer.Reeds ? ReedGroundFree(site) : PebbleGroundFree(site);
        }

        private static float ReedGroundFree(ScatterSite site)
        {
            // floor is 1 for SEff between −2.5 and 1.5 and tapers to 0 at −3 and at 2.
            float floor = Smooth(ReedLandmost, ReedLandmost + ReedSEffTaper, site.SEff) * (1f - Smooth(ReedWatermost - ReedSEffTaper, ReedWatermost, site.SEff));
            if (!(floor > 0f))
            {
                return 0f;
            }
            float bend = site.Bend;
            // Negative bend raises the bias from 0.4 toward 1, which it reaches at −0.6; positive
            // bend lowers it to 0 at 0.3. A bend of −0.3 gives 0.4 + 0.6 × 0.5 = 0.7.
            float bias = bend <= 0f
                ? ReedNeutral + (1f - ReedNeutral) * Smooth(0f, ReedBarFull, -bend)
                : ReedNeutral * (1f - Smooth(0f, ReedCutNone, bend));
            float clump = Smooth(ReedClumpFrom, ReedClumpTo, site.Clump);
            // Riffle thins reeds linearly, leaving 30% at riffle 1. A water slope rising from 0.05
            // to 0.3 fades them out.
            float noRiffle = 1f - ReedRiffleThin * Math.Max(0f, site.Riffle);
            float flat = 1f - Smooth(ReedSlopeFrom, ReedSlopeTo, site.LevelSlope);
            return ReedDensity * site.Amount * floor * bias * clump * noRiffle * flat;
        }

        private static float PebbleGroundFree(ScatterSite site)
        {
            if (site.Lake)
            {
                return 0f;
            }
            // Pebbles scale up with riffle from 0.1 to 0.6, clump noise from 0.35 to 0.6 and SEff
            // from −1 to −0.5.
            return PebbleDensity * site.Amount * Smooth(PebbleRiffleFrom, PebbleRiffleTo, site.Riffle) *
                Smooth(PebbleClumpFrom, PebbleClumpTo, site.Clump) *
                Smooth(PebbleLandmost, PebbleLandFull, site.SEff);
        }

        
        /// <summary>Jittered position, pick value, yaw and scale of one scatter slot in a cell.</summary>
        public static void Candidate(int cellX, int cellZ, ScatterLayer layer, int slot, out float x, out float z, out float u, out float yaw, out float scale01)
        {
            // An FNV-1a style hash of the cell, layer and slot, from which Unit draws separate
            // values through different salts. Positions stay at least 0.001 inside the cell on
            // every side.
            uint h = 2166136261u;
            Mix(ref h, (uint)cellX);
            Mix(ref h, (uint)cellZ);
            Mix(ref h, (uint)((layer == ScatterLayer.Reeds ? 0x5EED5EED : 0x09EB61E5) + slot * unchecked((int)0x9E3779B9)));
            x = cellX + (1e-3f + (1f - 2e-3f) * Unit(h, 1));
            z = cellZ + (1e-3f + (1f - 2e-3f) * Unit(h, 2));
            u = Unit(h, 3);
            yaw = 360f * Unit(h, 4);
            scale01 = Unit(h, 5);
        }

        
        /// <summary>
        /// Fisher–Yates shuffle of the first min(count, items.Count) items, seeded only by the key
        /// and layer, so it gives a repeatable order.
        /// </summary>
        public static void Shuffle<T>(IList<T> items, int count, int keyX, int keyZ, ScatterLayer layer)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            uint h = 2166136261u;
            Mix(ref h, (uint)keyX);
            Mix(ref h, (uint)keyZ);
            Mix(ref h, (uint)((layer == ScatterLayer.Reeds ? 0x51A7F00D : unchecked((uint)0x2C1B3C6D))));
            for (int i = Math.Min(count, items.Count) - 1; i > 0; i--)
            {
                // The clamp keeps pick at most i even if float rounding pushes the product to i +
                // 1.
                int pick = (int)(Unit(h, (uint)i) * (i + 1));
                if (pick > i)
                {
                    pick = i;
                }
                T temp = items[i];
                items[i] = items[pick];
                items[pick] = temp;
            }
        }

        private static bool Banks(ShoreCarveField tile, int k)
        {
            return !tile.Foreign[k] && !float.IsNaN(tile.Water[k]) && !float.IsInfinity(tile.Water[k]);
        }

        /// <summary>
        /// Bit 0 of c selects the +x neighbour and bit 1 the +z neighbour, so c = 3 is (i0 + 1, j0
        /// + 1).
        /// </summary>
        private static int Corner(ShoreCarveField tile, int i0, int j0, int c)
        {
            return (j0 + (c >> 1)) * tile.Width + i0 + (c & 1);
        }

        /// <summary>
        /// For c = 3, tx 0.25 and tz 0.5 give a weight of 0.125. The four weights always sum to 1.
        /// </summary>
        private static float CornerWeight(int c, float tx, float tz)
        {
            return ((c & 1) != 0 ? tx : 1f - tx) * (((c >> 1) != 0 ? tz : 1f - tz));
        }

        /// <summary>
        /// The jut is zero on uncarved tiles.
        /// </summary>
        private static void CornerInputs(ShoreCarveField tile, int k, ShoreSettings s, bool carved, float inset, out float sEff, out float bend, out float riffle)
        {
            bend = tile.Bend != null ? s.Bends * tile.Bend[k] : 0f;
            float jut = carved ? ShoreCarve.Jut(tile, k, s, bend, out _) : 0f;
            sEff = tile.Signed[k] - jut - inset;
            riffle = carved ? ShoreCarve.Riffle(tile, k, s) : 0f;
        }

        
        
        /// <summary>
        /// Size of the water level gradient. It uses a central difference where both neighbours
        /// bank, a one-sided difference where only one banks, and zero where neither does.
        /// </summary>
        private static float LevelSlope(ShoreCarveField tile, int i, int j)
        {
            int w = tile.Width, k = j * w + i;
            float du = Difference(tile, k, i > 0 ? k - 1 : -1, i < w - 1 ? k + 1 : -1);
            float dv = Difference(tile, k, j > 0 ? k - w : -1, j < tile.Height - 1 ? k + w : -1);
            return (float)Math.Sqrt(du * du + dv * dv);
        }

        private static float Difference(ShoreCarveField tile, int k, int lo, int hi)
        {
            bool loBank = lo >= 0 && Banks(tile, lo);
            bool hiBank = hi >= 0 && Banks(tile, hi);
            if (loBank && hiBank)
            {
                return 0.5f * (tile.Water[hi] - tile.Water[lo]);
            }
            if (hiBank)
            {
                return tile.Water[hi] - tile.Water[k];
            }
            return loBank ? tile.Water[k] - tile.Water[lo] : 0f;
        }

        
        /// <summary>
        /// An integer finalizer whose top 24 bits give a float in [0, 1) in steps of 1/16777216.
        /// </summary>
        private static float Unit(uint h, uint salt)
        {
            uint v = h ^ (salt * 0x85EBCA6Bu);
            v = (v ^ (v >> 16)) * 0x85EBCA6Bu;
            v = (v ^ (v >> 13)) * 0xC2B2AE35u;
            return (((v ^ (v >> 16)) >> 8) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Folds the four bytes of value into h, low byte first, using the FNV prime.
        /// </summary>
        private static void Mix(ref uint h, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                h ^= (value >> (8 * i)) & 0xFF;
                h *= 16777619u;
            }
        }

        /// <summary>
        /// Smoothstep from a to b; a and b must differ.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
