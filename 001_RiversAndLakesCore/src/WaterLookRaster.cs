using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A water look as the renderer takes it: colours as 0..1 floats (linear when asked),
    /// extinction as the metres light needs to fade, and the weight the look overrides the
    /// material's own colours with.
    /// </summary>
    public readonly struct ResolvedLook
    {
        public ResolvedLook(Float3 deep, Float3 shallow, float extinction, float weight, float foam, float ripples,
            float mist, float murk, float spray)
        {
            Deep = deep;
            Shallow = shallow;
            Extinction = extinction;
            Weight = weight;
            Foam = foam;
            Ripples = ripples;
            Mist = mist;
            Murk = murk;
            Spray = spray;
        }

        public Float3 Deep { get; }
        public Float3 Shallow { get; }

        /// Metres of water over which light fades: three over the clarity.
        public float Extinction { get; }

        /// 1 for a chosen look, 0 for an Auto one, whose colours the biome gives.
        public float Weight { get; }
        public float Foam { get; }
        public float Ripples { get; }
        public float Mist { get; }
        public float Murk { get; }
        public float Spray { get; }

        /// <summary>
        /// Whether the look writes nothing into a raster: Auto colours, every multiplier at one and
        /// no spray.
        /// </summary>
        public bool RasterNeutral => Weight == 0f && Foam == 1f && Ripples == 1f && Mist == 1f && Murk == 1f && Spray == 0f;
    }

    /// <summary>
    /// The looks of the water over a slice window, per texel and slice, in the layout FlowTexture
    /// keeps: four planes of four floats per texel. Every value is stored so that zero is the
    /// neutral look, which lets an all-zero raster be dropped.
    /// </summary>
    /// <remarks>
    /// Plane 0: deep colour and weight. Plane 1: shallow colour and extinction. Plane 2: foam,
    /// ripples and mist less one, and spray. Plane 3: mouth, murk less one, rapids, and the
    /// whitewater's sign (+1 chute, -1 calm).
    /// </remarks>
    public static class WaterLookRaster
    {
        public const int Planes = 4;
        public const int Channels = 4;

        /// <summary>A look's colours and numbers as the renderer reads them.</summary>
        public static ResolvedLook Resolve(WaterLook look, bool linear)
        {
            WaterLook clamped = look.Clamped();
            var deep = new Float3(Channel(clamped.DeepR, linear), Channel(clamped.DeepG, linear), Channel(clamped.DeepB, linear));
            var shallow = new Float3(Channel(clamped.ShallowR, linear), Channel(clamped.ShallowG, linear), Channel(clamped.ShallowB, linear));
            return new ResolvedLook(deep, shallow, 3f / clamped.Clarity, clamped.IsAuto ? 0f : 1f, clamped.Foam, clamped.Ripples,
                clamped.Mist, clamped.Murk, clamped.Spray);
        }

        /// Whether any of the lattice's contacts is a river mouth.
        public static bool HasMouth(SurfaceLattice lattice)
        {
            if (lattice == null)
                return false;
            foreach (LiquidContact contact in lattice.Contacts)
                if (contact.Mouth)
                    return true;
            return false;
        }

        /// Whether any plan of the lattice sets whitewater on a knot.
        public static bool HasRapids(SurfaceLattice lattice)
        {
            if (lattice == null)
                return false;
            foreach (PlanDocument plan in lattice.Plans)
                foreach (PlanKnot knot in plan.Knots)
                    if (RapidsOf(knot.Whitewater, out _) != 0f || knot.Whitewater == Whitewater.Calm)
                        return true;
            return false;
        }

        /// <summary>
        /// The zones the lattice's look reaches: every zone holding a texel of one of its charts
        /// or a part of one of its mouths' seams, ordered by X and then Z.
        /// </summary>
        public static List<PlanChunks.ZoneKey> ReachedZones(SurfaceLattice lattice)
        {
            var zones = new List<PlanChunks.ZoneKey>();
            if (lattice == null)
                return zones;
            var seen = new HashSet<PlanChunks.ZoneKey>();
            foreach (SurfaceLattice.Chart chart in lattice.Charts)
                for (int j = chart.MinJ; j < chart.MinJ + chart.Height; j++)
                    for (int i = chart.MinI; i < chart.MinI + chart.Width; i++)
                        if (!float.IsNaN(chart.Texel(i, j)) && seen.Add(ZoneKeys.ZoneAt(i + 0.5f, j + 0.5f)))
                            zones.Add(ZoneKeys.ZoneAt(i + 0.5f, j + 0.5f));
            foreach (LiquidContact contact in lattice.Contacts)
            {
                if (!contact.Mouth)
                    continue;
                for (int part = 0; part < contact.SeamParts; part++)
                {
                    contact.SeamPart(part, out Float2 min, out Float2 max);
                    PlanChunks.ZoneKey low = ZoneKeys.ZoneAt(min.X, min.Y), high = ZoneKeys.ZoneAt(max.X, max.Y);
                    for (int z = low.Z; z <= high.Z; z++)
                        for (int x = low.X; x <= high.X; x++)
                            if (seen.Add(new PlanChunks.ZoneKey(x, z)))
                                zones.Add(new PlanChunks.ZoneKey(x, z));
                }
            }
            zones.Sort();
            return zones;
        }

        /// <summary>
        /// One raster per slice of the window, each Width × Height texels of four planes of four
        /// floats; null when every texel is neutral.
        /// </summary>
        public static float[][] Rasterize(SliceAssignment.Window window, bool linear)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            int w = window.Width, h = window.Height, cells = w * h;
            var rasters = new float[window.SliceCount][];
            bool any = false;
            var looks = new Dictionary<PlanDocument, ResolvedLook>();
            for (int s = 0; s < window.SliceCount; s++)
            {
                var raster = new float[cells * Planes * Channels];
                rasters[s] = raster;
                int[] latticeOf = window.LatticeOf[s];
                int[] cellOf = window.Cell[s];
                for (int k = 0; k < cells; k++)
                {
                    if (latticeOf[k] < 0 || cellOf[k] < 0)
                        continue;
                    SurfaceLattice lattice = window.Lattices[latticeOf[k]];
                    int cell = cellOf[k];
                    int plan = lattice.DominantPlan(cell);
                    PlanDocument document = lattice.Plans[plan];
                    if (!looks.TryGetValue(document, out ResolvedLook look))
                        looks.Add(document, look = Resolve(document.Look, linear));
                    float x = window.OriginI + k % w + 0.5f, z = window.OriginJ + k / w + 0.5f;
                    float mouth = LiquidContacts.MouthAt(lattice.Contacts, x, z, out _);
                    float rapids = Rapids(lattice, cell, plan, out float sign);
                    if (look.RasterNeutral && mouth == 0f && rapids == 0f && sign == 0f)
                        continue;
                    any = true;
                    Put(raster, cells, 0, k, look.Deep.X * look.Weight, look.Deep.Y * look.Weight, look.Deep.Z * look.Weight, look.Weight);
                    Put(raster, cells, 1, k, look.Shallow.X * look.Weight, look.Shallow.Y * look.Weight, look.Shallow.Z * look.Weight,
                        look.Extinction * look.Weight);
                    Put(raster, cells, 2, k, look.Foam - 1f, look.Ripples - 1f, look.Mist - 1f, look.Spray);
                    Put(raster, cells, 3, k, mouth, look.Murk - 1f, rapids, sign);
                }
            }
            return any ? rasters : null;
        }

        /// <summary>
        /// The whitewater on the dominant plan's segment at a cell: its strength (1 for standing
        /// waves or a chute) and sign (+1 chute, -1 calm).
        /// </summary>
        private static float Rapids(SurfaceLattice lattice, int cell, int plan, out float sign)
        {
            sign = 0f;
            SurfaceContribution contribution = lattice.Contributions[plan];
            if (contribution.IsLake)
                return 0f;
            for (int m = 0; m < lattice.MemberCount(cell); m++)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, m);
                if (member.Plan != plan)
                    continue;
                int segment = contribution.SegmentAt(member.Station);
                IReadOnlyList<PlanKnot> knots = contribution.Document.Knots;
                if (segment < 0 || segment >= knots.Count)
                    return 0f;
                return RapidsOf(knots[segment].Whitewater, out sign);
            }
            return 0f;
        }

        private static float RapidsOf(Whitewater whitewater, out float sign)
        {
            switch (whitewater)
            {
                case Whitewater.StandingWaves:
                    sign = 0f;
                    return 1f;
                case Whitewater.WhiteChute:
                    sign = 1f;
                    return 1f;
                case Whitewater.Calm:
                    sign = -1f;
                    return 0f;
                default:
                    sign = 0f;
                    return 0f;
            }
        }

        /// Writes the four channels of one plane at texel k.
        private static void Put(float[] raster, int cells, int plane, int k, float a, float b, float c, float d)
        {
            int at = (plane * cells + k) * Channels;
            raster[at] = a;
            raster[at + 1] = b;
            raster[at + 2] = c;
            raster[at + 3] = d;
        }

        /// A colour byte as 0..1, through the sRGB curve when linear is asked.
        private static float Channel(byte value, bool linear)
        {
            float c = value / 255f;
            if (!linear)
                return c;
            return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
    }
}
