/*
 * Holds the twenty per-vertex values the wave evaluation reads and packs them into, or unpacks
 * them from, four Float4 shader channels. A vertex can be built from a shore sample plus
 * caller-supplied flow values, or from a flow-raster sample. Raster vertices come either at
 * spacing 0 or on a tessellated carrier, where spacing, tau step and fall are derived. The shore
 * and tessellated builders set TauStep to spacing times a tau slope, or 0 when spacing is not
 * positive.
 */
using System;
using System.Runtime.CompilerServices;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>The vertex datum the wave function samples, packed as four shader channels.</summary>
    public struct WaveVertex
    {
        public float X;          // vertex position
        public float Z;
        public float RestNormalY; // rest up-component of the mesh normal
        public float Tau;        // along-path distance
        public float D;          // signed distance from the path
        public float NX;         // path tangent
        public float NZ;
        public float H;
        public float LakeScale;
        public float Lateral;
        public float VelX;       // water velocity x/z
        public float VelZ;
        public float Psi;
        public float SeamW;
        public float Turbulence;
        public float Fall;
        public float TauStep;
        public float Plunge;
        public float Spacing;
        public float Slice;

        /// <summary>How much full turbulence shortens the tessellated edge.</summary>
        public const float TessTurbulentEdgeScale = 0.5f;

        /// <summary>Shader channel layout: four channels.</summary>
        public Float4 Ch0 => new Float4(Tau, D, NX, NZ);
        /// <summary>Ch1 = (depth01, lateral, H, lakeScale).</summary>
        public Float4 Ch1(float depth01) => new Float4(depth01, Lateral, H, LakeScale);
        public Float4 Ch2 => new Float4(VelX, VelZ, Psi, SeamW);
        public Float4 Ch3 => new Float4(Turbulence, Fall, TauStep, Plunge);

        /// <summary>
        /// Inverts Ch0 to Ch3, except that ch1.X is dropped, Slice stays 0 and Spacing comes only
        /// from the optional argument. TauStep is copied from ch3.Z, not recomputed.
        /// </summary>
        public static WaveVertex FromChannels(float x, float z, float restNormalY, Float4 ch0, Float4 ch1,
            Float4 ch2, Float4 ch3, float spacing = 0f) =>
            new WaveVertex
            {
                X = x, Z = z, RestNormalY = restNormalY,
                Tau = ch0.X, D = ch0.Y, NX = ch0.Z, NZ = ch0.W,
                H = ch1.Z, LakeScale = ch1.W, Lateral = ch1.Y,
                VelX = ch2.X, VelZ = ch2.Y, Psi = ch2.Z, SeamW = ch2.W,
                Turbulence = ch3.X, Fall = ch3.Y, TauStep = ch3.Z, Plunge = ch3.W,
                Spacing = spacing,
            };
        /// <summary>Builds the vertex datum from a shore sample.</summary>
        public static WaveVertex FromSample(Float3 position, float restNormalY, in ShoreSample shore,
            float velX, float velZ, float psi, float seamW, float turbulence, float fall,
            float spacing, float plunge, float lateral) =>
            new WaveVertex
            {
                X = position.X, Z = position.Z, RestNormalY = restNormalY,
                Tau = shore.Tau, D = shore.D, NX = shore.NX, NZ = shore.NZ,
                H = shore.H, LakeScale = shore.LakeScale,
                VelX = velX, VelZ = velZ, Psi = psi, SeamW = seamW,
                Turbulence = turbulence, Fall = fall,
                TauStep = spacing > 0f ? spacing * shore.TauSlope : 0f,
                Plunge = plunge,
                Spacing = spacing,
                Lateral = lateral,
            };

        /// <summary>Round-half-to-even, clamped to the slice range.</summary>
        public static int RasterSlice(float slice, int sliceCount)
        {
            // ToEven sends halves to the even neighbour: 2.5 gives 2 and 3.5 gives 4. The clamp
            // then maps -0.7 (rounded to -1) to 0 and, with sliceCount 4, maps 5.2 to 3.
            int rounded = (int)Math.Round(slice, MidpointRounding.ToEven);
            // The lower bound is tested first, so with sliceCount 0 the upper bound is -1 and any
            // non-negative rounded value returns -1.
            return rounded < 0 ? 0 : (rounded > sliceCount - 1 ? sliceCount - 1 : rounded);
        }

        /// <summary>The raster-backed vertex datum; spacing stays 0.</summary>
        public static WaveVertex FromRaster(FlowTexture raster, int slice, float x, float z,
            float restNormalY, float fall, float tauStep)
        {
            // The sample is then used with the caller's fall and tauStep as given, and spacing is
            // forced to 0.
            if (raster == null) throw new ArgumentNullException(nameof(raster));
            var sample = raster.Sample(slice, x, z);
            return FromRasterSample(in sample, slice, x, z, restNormalY, fall, tauStep, 0f);
        }

        /// <summary>The raster-backed vertex datum for a tessellated carrier: the fall is gated by the lip
        /// distance and the spacing shortens with turbulence.</summary>
        public static WaveVertex FromRasterTessellated(FlowTexture raster, int slice,
            float x, float z, float restNormalY, float fallMask, float baseSpacing, float tessEdge)
        {
            if (raster == null) throw new ArgumentNullException(nameof(raster));
            var sample = raster.Sample(slice, x, z);
            // Clamped once so spacing and tau step see the same 0 to 1 turbulence; the stored
            // Turbulence is clamped again from the raw sample.
            float turbulence = Clamp01(sample.Turbulence);
            return FromRasterSample(in sample, slice, x, z, restNormalY,
                TessellatedFall(fallMask, sample.LipDistance),
                TessellatedTauStep(tessEdge, turbulence, baseSpacing, sample.TauSlope),
                TessellatedSpacing(tessEdge, turbulence, baseSpacing));
        }

        public static float TessellatedFall(float fallMask, float lipDistance) =>
            FlowSource.RenderFall(fallMask, FlowField.LipCalmAt(lipDistance));

        /// <summary>The tessellated spacing times the local Tau slope; 0 when there is no spacing.</summary>
        public static float TessellatedTauStep(float tessEdge, float turbulence01, float baseSpacing, float tauSlope)
        {
            // Recomputes spacing exactly as TessellatedSpacing does, so the step matches the
            // stored Spacing. For example, tessEdge 2, turbulence 1 and baseSpacing 3 give spacing
            // 1, and with tauSlope 0.8 a step of 0.8.
            float spacing = TessellatedSpacing(tessEdge, turbulence01, baseSpacing);
            return spacing > 0f ? spacing * tauSlope : 0f;
        }

        /// <summary>
        /// Full turbulence halves the edge, none leaves it whole, and baseSpacing caps the result:
        /// tessEdge 2, turbulence 0 and baseSpacing 1.5 give 1.5. A non-positive result becomes 0
        /// in both TessellatedTauStep and FromRasterSample.
        /// </summary>
        public static float TessellatedSpacing(float tessEdge, float turbulence01, float baseSpacing) =>
            Math.Min(tessEdge * (1f - Clamp01(turbulence01) * TessTurbulentEdgeScale), baseSpacing);

        private static WaveVertex FromRasterSample(in FlowTexture.RasterSample s, int slice,
            float x, float z, float restNormalY, float fall, float tauStep, float spacing)
        {
            // normalize the interpolated tangent; a zero tangent stays 0
            float tx = 0f, tz = 0f, len = (float)Math.Sqrt(s.NX * s.NX + s.NZ * s.NZ);
            // Below length 1e-6 the tangent stays (0, 0) rather than dividing by near zero; (3, 4)
            // becomes (0.6, 0.8).
            if (len > 1e-6f) { tx = s.NX / len; tz = s.NZ / len; }
            // Negative Lateral and non-positive spacing become 0, and Turbulence and Plunge are
            // clamped to 0 to 1. The slice is stored as given, without going through RasterSlice.
            return new WaveVertex
            {
                X = x, Z = z, RestNormalY = restNormalY,
                Tau = s.Tau, D = s.D, NX = tx, NZ = tz,
                H = s.H, LakeScale = s.LakeScale, Lateral = s.Lateral > 0f ? s.Lateral : 0f,
                VelX = s.VelocityX, VelZ = s.VelocityZ,
                Psi = s.Psi,
                SeamW = s.SeamW,
                Turbulence = Clamp01(s.Turbulence),
                Fall = fall, TauStep = tauStep,
                Plunge = Clamp01(s.Plunge),
                Spacing = spacing > 0f ? spacing : 0f, Slice = slice,
            };
        }

        /// <summary>
        /// Comparisons with NaN are false, so NaN passes through unclamped.
        /// </summary>
        private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);

        /// <summary>
        /// Passes spacing, plunge and lateral as 0, so TauStep comes out 0.
        /// </summary>
        public static WaveVertex FromSample(Float3 position, float restNormalY, in ShoreSample shore,
            float velX, float velZ, float psi, float seamW, float turbulence, float fall) =>
            FromSample(position, restNormalY, in shore, velX, velZ, psi, seamW, turbulence, fall, 0f, 0f, 0f);
    }
}
