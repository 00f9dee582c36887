using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Where running hot liquid meets a body of water: the seam between the
    /// channel it ran down and the pool it drains into, the surface at it,
    /// and how much there is to see.
    /// </summary>
    public readonly struct SteamSite
    {
        public Float3 Left { get; }
        public Float3 Right { get; }
        /// <summary>Horizontal, unit length: from the channel, into the water.</summary>
        public Float2 Direction { get; }
        /// <summary>Suggested bubble-head rate (/s) for the whole line.</summary>
        public float Steam { get; }
        /// <summary>Suggested spatter-head rate (/s) for the whole line.</summary>
        public float Spatter { get; }
        /// <summary>Whether the liquid reaches the water before cooling.</summary>
        public bool LavaEnters { get; }
        public bool Ocean { get; }

        public SteamSite(Float3 left, Float3 right, Float2 direction, float steam, float spatter, bool lavaEnters, bool ocean)
        {
            Left = left; Right = right; Direction = direction; Steam = steam; Spatter = spatter;
            LavaEnters = lavaEnters; Ocean = ocean;
        }

        public Float3 Center => new Float3((Left.X + Right.X) * 0.5f, (Left.Y + Right.Y) * 0.5f, (Left.Z + Right.Z) * 0.5f);

        public float Width
        {
            get
            {
                float dx = Right.X - Left.X, dz = Right.Z - Left.Z;
                return (float)Math.Sqrt(dx * dx + dz * dz);
            }
        }
    }

    public static class SteamSites
    {
        /// <summary>Bubble heads a metre of seam makes each second.</summary>
        public const float SteamPerMetre = 0.9f;
        /// <summary>Flake heads a metre of seam makes each second where the liquid enters the water.</summary>
        public const float SpatterPerMetre = 0.6f;
        /// <summary>How far a site's cloud reaches into the water.</summary>
        public const float Reach = 1.5f;

        /// <summary>
        /// Every hot seam with a width in the list — contacts arrive
        /// already oriented hot-channel → water.
        /// </summary>
        public static List<SteamSite> Build(IReadOnlyList<LiquidContact> contacts)
        {
            var sites = new List<SteamSite>();
            if (contacts == null) return sites;
            foreach (var contact in contacts)
            {
                // Geometry that carries no width carries no seam either.
                if (!contact.Hot || contact.HalfWidth <= 0f) continue;
                contact.Line(out var a, out var b);
                float level = contact.Level;
                // Rates scale with seam width, twice the half-width. A half-width of 2 m gives 0.9
                // × 4 = 3.6 bubble heads per second.
                float steam = SteamPerMetre * 2f * contact.HalfWidth;
                sites.Add(new SteamSite(
                    new Float3(a.X, level, a.Z), new Float3(b.X, level, b.Z),
                    contact.Direction, steam,
                    contact.LavaEnters ? SpatterPerMetre * 2f * contact.HalfWidth : 0f,
                    contact.LavaEnters, contact.Ocean));
            }
            return sites;
        }

        /// <summary>A point <paramref name="along"/> in [0, 1] along the seam, <paramref name="into"/> the water — what the vent is seeded with.</summary>
        public static Float3 PointOf(SteamSite site, float along, float into)
        {
            // Squaring into bunches points near the seam: into 0.5 lands 0.25 × 1.5 = 0.375 m out,
            // into 1 the full 1.5 m.
            float d = into * into * Reach;
            return new Float3(
                site.Left.X + (site.Right.X - site.Left.X) * along + site.Direction.X * d,
                site.Left.Y + (site.Right.Y - site.Left.Y) * along,
                site.Left.Z + (site.Right.Z - site.Left.Z) * along + site.Direction.Y * d);
        }

        /// <summary>The nearest point of the seam to p, at the seam's own level.</summary>
        public static Float3 Nearest(SteamSite site, Float3 p)
        {
            // Only the seam parameter u is used; the squared distance is discarded.
            LiquidContact.SegmentDistanceSq(new Float2(p.X, p.Z),
                new Float2(site.Left.X, site.Left.Z), new Float2(site.Right.X, site.Right.Z),
                out float u);
            return new Float3(
                site.Left.X + (site.Right.X - site.Left.X) * u,
                site.Left.Y + (site.Right.Y - site.Left.Y) * u,
                site.Left.Z + (site.Right.Z - site.Left.Z) * u);
        }
    }
}
