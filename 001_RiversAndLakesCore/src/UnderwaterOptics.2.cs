using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The physical model of the light under the surface, kept free of the engine so
    /// it is checked as arithmetic.
    ///
    /// The model is one independent constant of attenuation per colour.
    /// </summary>
    public static class UnderwaterOptics
    {
        /// <summary>Optical index of water, measured for the visible range.</summary>
        public const float WaterIor = 1.33f;

        /// <summary>
        /// Ceiling on the brightest band of a body albedo, and the floor on the sun's
        /// cosine along the downwelling sun path.
        /// </summary>
        public const float BodyAlbedoMax = 0.1f;

        /// <summary>The extinction taken for one visibility.</summary>
        public const float ExtinctionPerVisibility = 3.0f;

        /// <summary>The vanilla visibility under water.</summary>
        public const float VanillaVisibility = 15f;

        /// <summary>
        /// The asymmetry <c>g</c> of the Henyey-Greenstein phase function, the fraction
        /// of the single scattering taken forward.
        /// </summary>
        public const float PhaseG = 0.6f;

        /// <summary>
        /// How much longer the sky's diffuse path runs than the geometric depth:
        /// <c>2 / (1 + sqrt(1 - 1 / n^2))</c> with <c>n</c> the <see cref="WaterIor"/>.
        /// </summary>
        public static readonly float DiffusePathFactor = (float)(2.0 / (1.0 + Math.Sqrt(0.43467695434131326)));

        /// <summary>The body a cell's own albedo asks for, capped at <see cref="BodyAlbedoMax"/>.</summary>
        public static Float3 Albedo(Float3 shallow, Float3 deep, float depth01)
        {
            // Depth outside 0 to 1 is held at the shallow or deep end.
            return Float3.Lerp(BodyAlbedo(shallow), BodyAlbedo(deep), Clamp01(depth01));
        }

        /// <summary>
        /// <paramref name="color"/> scaled until its brightest band is at the ceiling
        /// <see cref="BodyAlbedoMax"/>, so a dim colour keeps its ratio between bands and
        /// is not made to reach it.
        /// </summary>
        public static Float3 BodyAlbedo(Float3 color)
        {
            float peak = Math.Max(color.X, Math.Max(color.Y, color.Z));
            // This only ever scales down. A peak of 0.5 is scaled by 0.2, while a peak of 0.05 is
            // left as it is. The 1e-4 floor keeps a black colour from dividing by zero.
            return color * Math.Min(1f, BodyAlbedoMax / Math.Max(peak, 1e-4f));
        }

        /// <summary>
        /// The extinction vector for one visibility and one medium colour.
        /// <paramref name="tint"/> is the absorption tint: 0 attenuates all three bands
        /// at the same per-metre rate. Each band's factor is
        /// <c>1 + tint * (1 - deep / max(deep))</c>, and the factors are divided by their
        /// mean, so the mean extinction stays at <paramref name="sigma"/>.
        /// </summary>
        public static Float3 Extinction(float sigma, Float3 deep, float tint)
        {
            // The floor keeps a black deep colour from dividing by zero. With every band equal,
            // all factors are 1 and the result is sigma in each band.
            float peak = Math.Max(Math.Max(deep.X, Math.Max(deep.Y, deep.Z)), 1e-3f);
            Float3 factor = new Float3(
                1f + (tint * (1f - Clamp01(deep.X / peak))),
                1f + (tint * (1f - Clamp01(deep.Y / peak))),
                1f + (tint * (1f - Clamp01(deep.Z / peak))));
            // The factors are divided by their mean, so the three bands average to sigma. For
            // example, tint 1 with deep (0.2, 0.5, 1) gives factors 1.8, 1.5 and 1, with a mean of
            // about 1.433. Sigma 3 then becomes about (3.77, 3.14, 2.09).
            return factor * (sigma / ((factor.X + factor.Y + factor.Z) / 3f));
        }

        /// <summary>
        /// Where <paramref name="towardSun"/> refracts to on the way down, by Snell's
        /// law: the ray keeps its across-surface component over <see cref="WaterIor"/>
        /// and takes the vertical from what is left.
        /// </summary>
        public static Float3 RefractedSun(Float3 towardSun)
        {
            float x = towardSun.X / WaterIor;
            float z = towardSun.Z / WaterIor;
            float t2 = (x * x) + (z * z);
            // The clamp keeps the root real when the input is not unit length. The vertical comes
            // out non-negative, pointing up toward the sun.
            float y = (float)Math.Sqrt(Math.Max(0f, 1f - t2));
            return new Float3(x, y, z);
        }

        /// <summary>
        /// The cosine of the refracted sun against the vertical, for an in-air
        /// elevation <paramref name="sunElevation"/>: <c>sqrt(1 - (1 - e^2) / n^2)</c>.
        /// </summary>
        public static float RefractedSunCos(float sunElevation)
        {
            float tangent = (1f - (sunElevation * sunElevation)) / (WaterIor * WaterIor);
            // The clamp covers elevations whose magnitude is over 1, where the root would
            // otherwise go negative.
            return (float)Math.Sqrt(Clamp01(1f - tangent));
        }

        /// <summary>Per-vector Beer-Lambert from an optical depth: <c>exp(-sigma * metres)</c>.</summary>
        public static Float3 Transmittance(Float3 sigma, float path)
        {
            float metres = Math.Max(path, 0f);
            return new Float3(
                (float)Math.Exp(-sigma.X * metres),
                (float)Math.Exp(-sigma.Y * metres),
                (float)Math.Exp(-sigma.Z * metres));
        }

        /// <summary>
        /// The share of the light arriving along the refracted sun,
        /// <c>S_sun / (S_sun + S_amb)</c> per band, with the sun scaled by its elevation.
        /// </summary>
        public static Float3 SunShare(Float3 ambient, Float3 sunColor, float sunElevation)
        {
            float e = Clamp01(sunElevation);
            return new Float3(Share(sunColor.X * e, ambient.X), Share(sunColor.Y * e, ambient.Y), Share(sunColor.Z * e, ambient.Z));
        }

        /// <summary>
        /// Downwelling at <paramref name="depth"/>: the mix, weighted by
        /// <paramref name="sunShare"/>, of the transmittance along the sun's path and
        /// along the sky's diffuse path. The sun path is <c>d / max(sunCos, BodyAlbedoMax)</c>,
        /// and the sky's path runs at <see cref="DiffusePathFactor"/> times the geometric one.
        /// </summary>
        public static Float3 Downwelling(Float3 sigma, float depth, float sunCos, Float3 sunShare)
        {
            float d = Math.Max(depth, 0f);
            // Flooring the cosine at 0.1 holds the slanted path to at most ten times the depth
            // when the sun is low.
            float sun = d / Math.Max(sunCos, BodyAlbedoMax);
            float diffuse_path = d * DiffusePathFactor;
            return new Float3(
                Mix(sigma.X, sun, diffuse_path, sunShare.X),
                Mix(sigma.Y, sun, diffuse_path, sunShare.Y),
                Mix(sigma.Z, sun, diffuse_path, sunShare.Z));
        }

        /// <summary>
        /// The Henyey-Greenstein phase function at asymmetry <see cref="PhaseG"/>, with
        /// <paramref name="cosTheta"/> between the sight line and the sun.
        /// </summary>
        public static float Phase(float cosTheta)
        {
            float g = PhaseG;
            float quad = 1f + (g * g) - (2f * g * cosTheta);
            // At g = 0.6, looking at the sun (cos 1) gives 0.64 / 0.064 = 10, and looking away
            // (cos -1) gives 0.64 / 4.096, about 0.156. No 1/(4 pi) factor is applied here.
            return ((1f - (g * g)) / (quad * (float)Math.Sqrt(quad)));
        }

        /// <summary>
        /// The in-scattered light per vector along a beam of <paramref name="metres"/>
        /// starting at <paramref name="depth"/> and descending by <paramref name="descent"/>
        /// per metre.
        /// </summary>
        public static Float3 ScatterAlong(Float3 decay, Float3 sigma, float depth, float descent, float metres)
        {
            return new Float3(
                ScatterAlong(decay.X, sigma.X, depth, descent, metres),
                ScatterAlong(decay.Y, sigma.Y, depth, descent, metres),
                ScatterAlong(decay.Z, sigma.Z, depth, descent, metres));
        }

        /// <summary>
        /// The light scattered into a beam: the ambient along the diffuse path plus the
        /// sun along its refracted path, weighted by <paramref name="phase"/>.
        /// </summary>
        public static Float3 InScatter(UnderwaterMedium medium, float phase,
            float depth, float descent, float metres)
        {
            Float3 sigma = medium.Sigma;
            Float3 dim = ScatterAlong(sigma * DiffusePathFactor, sigma, depth, descent, metres);
            // The sun path's decay per metre of depth uses the same cosine floor as Downwelling,
            // so the two stay consistent.
            Float3 bright = ScatterAlong(sigma * (1f / Math.Max(medium.SunDirection.Y, BodyAlbedoMax)), sigma, depth, descent, metres);
            return Mul(medium.Ambient, dim) + (Mul(medium.Sun, bright) * phase);
        }

        /// <summary>
        /// Attenuation plus in-scatter in one linear image: the colour lit by the
        /// downwelling at the beam's end, dimmed along the sight line, plus the
        /// light scattered into the beam.
        /// </summary>
        public static Float3 Through(UnderwaterMedium medium, Float3 color, float phase,
            float depth, float descent, float metres)
        {
            float billboard = Math.Max(metres, 0f);
            // The surface colour is lit at the depth where the beam ends, then dimmed over the
            // whole beam. A negative length counts as zero.
            return Mul(Mul(color, Downwelling(medium.Sigma, depth + (descent * billboard), medium.SunDirection.Y, medium.SunShare)), Transmittance(medium.Sigma, billboard))
                + InScatter(medium, phase, depth, descent, billboard);
        }

        /// <summary>The medium's constants for an albedo, an extinction, and the sky and sun colours.</summary>
        public static UnderwaterMedium Medium(Float3 albedo, Float3 sigma, Float3 ambient, Float3 sunColor, Float3 towardSun)
        {
            // A sun below the horizon adds no sun light at all. SunShare clamps its elevation in
            // the same way.
            float elevation = Clamp01(towardSun.Y);
            return new UnderwaterMedium(
                sigma,
                Mul(albedo, ambient),
                Mul(albedo, sunColor * elevation),
                RefractedSun(towardSun),
                SunShare(ambient, sunColor, towardSun.Y));
        }

        /// <summary>
        /// The integral of <c>e^(-decay*(depth + descent*s) - sigma*s)</c> over a beam,
        /// split where the beam crosses the surface: below it the depth term applies,
        /// above it only the sight-line extinction.
        /// </summary>
        private static float ScatterAlong(float decay, float sigma, float depth, float descent, float metres)
        {
            float billboard = Math.Max(metres, 0f);
            if (depth >= 0f)
            {
                // A rising beam reaches the surface after depth / -descent metres. For example,
                // depth 2 at descent -0.5 reaches it in 4 m. A level or sinking beam stays under
                // the whole way.
                float onSurface = descent < 0f ? Math.Min(billboard, depth / -descent) : billboard;
                float deepMetres = Math.Max(depth + (descent * onSurface), 0f);
                // Past the surface there is no depth term, only the sight-line extinction.
                return Stretch(decay, sigma, depth, deepMetres, 0f, onSurface)
                    + Stretch(0f, sigma, 0f, 0f, onSurface, billboard);
            }

            // A beam that starts above the surface only picks up the depth term once it has sunk
            // below, after -depth / descent metres.
            float underMetres = descent > 0f ? Math.Min(billboard, -depth / descent) : billboard;
            float surfaceMetres = Math.Max(depth + (descent * billboard), 0f);
            return Stretch(0f, sigma, 0f, 0f, 0f, underMetres)
                + Stretch(decay, sigma, 0f, surfaceMetres, underMetres, billboard);
        }

        /// <summary>
        /// One linear stretch: sight-line extinction <paramref name="sigma"/> over its
        /// metres where the exponential's change is <paramref name="decay"/> over the depth.
        /// </summary>
        private static float Stretch(float decay, float sigma, float z0, float z1, float s0, float s1)
        {
            float arg0 = (decay * z0) + (sigma * s0);
            float arg1 = (decay * z1) + (sigma * s1);
            // This equals sigma * (s1 - s0) * (e^-arg0 - e^-arg1) / (arg1 - arg0). Factoring out
            // the smaller exponent keeps it finite in either order and avoids subtracting two
            // nearly equal exponentials. A zero-length stretch gives 0.
            return sigma * (s1 - s0) * (float)Math.Exp(-Math.Min(arg0, arg1)) * ExpRatio(Math.Abs(arg1 - arg0));
        }

        /// <summary>
        /// <c>(1 - e^-x) / x</c>, taken by its series <c>1 - x/2 + x^2/6</c> for small <c>x</c>.
        /// </summary>
        private static float ExpRatio(float x)
        {
            // Below 0.01 the direct form would lose precision taking 1 - e^-x. The series gives
            // exactly 1 at x = 0, where the direct form would divide by zero.
            return x < 1e-2f ? 1f - (x * (0.5f - (x / 6f))) : (1f - (float)Math.Exp(-x)) / x;
        }

        /// <summary>
        /// The sun path's and the sky path's transmittances mixed through the share.
        /// </summary>
        private static float Mix(float sigma, float sunPath, float skyPath, float share)
        {
            float towardSun = (float)Math.Exp(-sigma * sunPath);
            float towardSky = (float)Math.Exp(-sigma * skyPath);
            // This is a linear blend. A share of 0 is the sky path alone and 1 is the sun path
            // alone, with out-of-range shares clamped.
            return towardSky + ((towardSun - towardSky) * Clamp01(share));
        }

        /// <summary>
        /// The share <c>sun / (sun + ambient)</c> for one colour. The divisor keeps only
        /// the epsilon a zero sum would otherwise divide by.
        /// </summary>
        private static float Share(float sun, float ambient)
        {
            // With both sun and ambient at zero, the share is 0 rather than NaN.
            return sun / Math.Max(sun + ambient, 1e-6f);
        }

        /// <summary>The component-wise product of two linear vectors.</summary>
        private static Float3 Mul(Float3 a, Float3 b)
        {
            return new Float3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }

        /// <summary>Clamps a value to the range 0 to 1.</summary>
        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }

    /// <summary>
    /// Everything that decides what a beam under the surface arrives carrying, per
    /// vector. Built by <see cref="UnderwaterOptics.Medium"/>.
    /// </summary>
    public readonly struct UnderwaterMedium
    {
        public UnderwaterMedium(Float3 sigma, Float3 ambient, Float3 sun, Float3 sunDirection, Float3 sunShare)
        {
            Sigma = sigma;
            Ambient = ambient;
            Sun = sun;
            SunDirection = sunDirection;
            SunShare = sunShare;
        }

        /// <summary>Extinction of the medium.</summary>
        public Float3 Sigma { get; }

        /// <summary>The body albedo times the ambient colour.</summary>
        public Float3 Ambient { get; }

        /// <summary>The body albedo times the sun's colour at its own elevation.</summary>
        public Float3 Sun { get; }

        /// <summary>The refracted direction toward the sun.</summary>
        public Float3 SunDirection { get; }

        /// <summary>The share of the light arriving along the sun's refracted ray, per band.</summary>
        public Float3 SunShare { get; }
    }
}
