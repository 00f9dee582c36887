using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The math behind the underwater post and the water surface, one colour channel
    /// at a time. Everything here is plain float math on plain structs, so it stays
    /// testable on its own.
    /// </summary>
    public static class UnderwaterOptics
    {
        /// <summary>Refractive index of water against air.</summary>
        public const float WaterIor = 1.33f;

        /// <summary>
        /// Largest channel a body's single scattering albedo may reach. Also the floor on the
        /// cosine of the sun below the surface.
        /// </summary>
        public const float BodyAlbedoMax = 0.1f;

        /// <summary>Diffuse extinction at a visibility of 1 m.</summary>
        public const float ExtinctionPerVisibility = 3f;

        /// <summary>Vanilla sea visibility, in metres.</summary>
        public const float VanillaVisibility = 15f;

        /// <summary>Henyey-Greenstein asymmetry g.</summary>
        public const float PhaseG = 0.6f;

        /// <summary>A body's albedo between its shallow and deep colours, by depth01.</summary>
        public static Float3 Albedo(Float3 shallow, Float3 deep, float depth01)
        {
            // A depth01 outside 0..1 is held at the shallow or the deep end.
            return Float3.Lerp(BodyAlbedo(shallow), BodyAlbedo(deep), Clamp01(depth01));
        }

        /// <summary>A colour scaled down, if needed, so its largest channel is BodyAlbedoMax.</summary>
        public static Float3 BodyAlbedo(Float3 color)
        {
            var largest = Math.Max(color.X, Math.Max(color.Y, color.Z));
            // This only ever scales down. Example: (0.2, 0.4, 0.5) becomes (0.04, 0.08, 0.1). The
            // 0.0001 floor keeps a black colour at scale 1 instead of dividing by zero.
            return color * Math.Min(1f, BodyAlbedoMax / Math.Max(largest, 0.0001f));
        }

        /// <summary>
        /// The per-channel attenuation coefficient for one body of water. Each channel of the
        /// deep colour is divided by its largest channel; channels below it are raised by up to
        /// tint, and the result is scaled so the mean of the three channels is sigma.
        /// </summary>
        public static Float3 Extinction(float sigma, Float3 deep, float tint)
        {
            // The 0.001 floor makes a black deep colour give every channel 1 + tint, so each ends
            // up at sigma. With a tint that is not negative, each f is at least 1, and so is m.
            // Example: deep (0.2, 0.5, 1), tint 1 and sigma 1 give f = (1.8, 1.5, 1), mean 1.433,
            // result about (1.256, 1.047, 0.698). Channels that are dark in the deep colour fade
            // fastest.
            var reference = Math.Max(Math.Max(deep.X, Math.Max(deep.Y, deep.Z)), 0.001f);
            var f = new Float3(
                1f + tint * (1f - Clamp01(deep.X / reference)),
                1f + tint * (1f - Clamp01(deep.Y / reference)),
                1f + tint * (1f - Clamp01(deep.Z / reference)));
            var m = (f.X + f.Y + f.Z) / 3f;
            return f * (sigma / m);
        }


        /// <summary>
        /// The direction toward the sun carried through the surface by Snell's law: the
        /// horizontal components are scaled by 1/n and the vertical one is recomputed so the
        /// direction stays unit length.
        /// </summary>
        public static Float3 RefractedSun(Float3 towardSun)
        {
            // Y is vertical, X and Z horizontal. The input is expected to be unit length, and the
            // Max keeps Sqrt off small negatives from rounding. The result's Y is never negative,
            // so a sun below the horizon still comes out pointing up. Example: a horizon sun (1,
            // 0, 0) gives about (0.752, 0.659, 0).
            var horizontal = towardSun.X / WaterIor;
            var vertical = towardSun.Z / WaterIor;
            var horizontalSq = horizontal * horizontal + vertical * vertical;
            var up = (float)Math.Sqrt(Math.Max(0f, 1f - horizontalSq));
            return new Float3(horizontal, up, vertical);
        }

        /// <summary>
        /// Cosine of the angle the sun makes with the vertical once it has crossed into the water,
        /// for a sun whose unit direction has the vertical component `sunElevation`. Snell through
        /// a flat surface.
        /// </summary>
        public static float RefractedSunCos(float sunElevation)
        {
            // The sign of sunElevation drops out in the square. The zenith gives 1 and the horizon
            // about 0.659. Clamp01 keeps Sqrt in range for elevations beyond 1 in size.
            var horizontal = (1f - sunElevation * sunElevation) / (WaterIor * WaterIor);
            return (float)Math.Sqrt(Clamp01(1f - horizontal));
        }

        /// <summary>
        /// How much of each channel survives a path of `path` metres.
        /// </summary>
        public static Float3 Transmittance(Float3 sigma, float path)
        {
            // A negative path counts as none, which gives 1 in every channel.
            var s = Math.Max(path, 0f);
            return new Float3(
                (float)Math.Exp(-sigma.X * s),
                (float)Math.Exp(-sigma.Y * s),
                (float)Math.Exp(-sigma.Z * s));
        }

        /// <summary>
        /// Each channel's share of the downwelling at the surface that is direct sun, with the sun
        /// weighted by its elevation.
        /// </summary>
        public static Float3 SunShare(Float3 ambient, Float3 sunColor, float sunElevation)
        {
            // A sun at or below the horizon adds nothing. Example: a sun channel of 1 at elevation
            // 0.5 over an ambient of 0.5 gives a share of 0.5.
            var sun = Clamp01(sunElevation);
            return new Float3(
                Share(sunColor.X * sun, ambient.X),
                Share(sunColor.Y * sun, ambient.Y),
                Share(sunColor.Z * sun, ambient.Z));
        }

        /// <summary>
        /// Each channel's downwelling at `depth` below the surface, with the sun `sunCos` off the
        /// vertical: the transmittance along the sun's slanted path and along the diffuse sky path,
        /// blended by the sun's share.
        /// </summary>
        public static Float3 Downwelling(Float3 sigma, float depth, float sunCos, Float3 sunShare)
        {
            var h = Math.Max(depth, 0f);
            // The cosine floor caps the sun's slant path at ten times the depth. DiffusePathFactor
            // is about 1.205. Example: depth 5 with sunCos 0.8 gives a 6.25 m sun path and a sky
            // path of about 6.03 m.
            var sunPath = h / Math.Max(sunCos, BodyAlbedoMax);
            var skyPath = h * DiffusePathFactor;
            return new Float3(
                Mix(sigma.X, sunPath, skyPath, sunShare.X),
                Mix(sigma.Y, sunPath, skyPath, sunShare.Y),
                Mix(sigma.Z, sunPath, skyPath, sunShare.Z));
        }

        /// <summary>
        /// The Henyey-Greenstein phase function with asymmetry PhaseG, without the 1/(4 pi)
        /// normalisation.
        /// </summary>
        public static float Phase(float cosTheta)
        {
            var g = PhaseG;
            // d stays positive while g is below 1 in size, so there is no division by zero. With g
            // = 0.6 the forward value (cosTheta 1) is 10 and the backward value (cosTheta -1) is
            // about 0.156.
            var d = 1f + g * g - 2f * g * cosTheta;
            return (1f - g * g) / (d * (float)Math.Sqrt(d));
        }

        /// <summary>The in-scatter integral of ScatterAlong, one channel at a time.</summary>
        public static Float3 ScatterAlong(Float3 decay, Float3 sigma, float depth, float descent, float metres)
        {
            return new Float3(
                ScatterAlong(decay.X, sigma.X, depth, descent, metres),
                ScatterAlong(decay.Y, sigma.Y, depth, descent, metres),
                ScatterAlong(decay.Z, sigma.Z, depth, descent, metres));
        }

        /// <summary>
        /// Light scattered into a view ray over `metres`: the ambient along the diffuse path and
        /// the sun along its refracted path, the latter weighted by the phase.
        /// </summary>
        public static Float3 InScatter(UnderwaterMedium medium, float phase, float depth, float descent, float metres)
        {
            var sigma = medium.Sigma;
            // Decay is extinction per metre of depth. The sky's uses the diffuse factor, and the
            // sun's divides sigma by the refracted sun's vertical cosine, floored as in
            // Downwelling. Only the sun term is weighted by the phase.
            var sky = ScatterAlong(sigma * DiffusePathFactor, sigma, depth, descent, metres);
            var sun = ScatterAlong(sigma * (1f / Math.Max(medium.SunDirection.Y, BodyAlbedoMax)), sigma, depth, descent, metres);
            return Mul(medium.Ambient, sky) + Mul(medium.Sun, sun) * phase;
        }

        /// <summary>
        /// A surface of `color` seen through `metres` of the medium: lit by the downwelling at its
        /// depth, attenuated along the ray, plus what the ray scatters in.
        /// </summary>
        public static Float3 Through(UnderwaterMedium medium, Float3 color, float phase, float depth, float descent, float metres)
        {
            var s = Math.Max(metres, 0f);
            // Light is taken at the depth where the ray ends. Downwelling holds a negative depth
            // at the surface.
            var light = Downwelling(medium.Sigma, depth + descent * s, medium.SunDirection.Y, medium.SunShare);
            return Mul(Mul(color, light), Transmittance(medium.Sigma, s)) + InScatter(medium, phase, depth, descent, s);
        }

        /// <summary>The medium for a body's albedo and sigma under the given ambient and sun.</summary>
        public static UnderwaterMedium Medium(Float3 albedo, Float3 sigma, Float3 ambient, Float3 sunColor, Float3 towardSun)
        {
            // The scattered sun colour uses the clamped elevation, so a sun below the horizon
            // scatters nothing. RefractedSun and SunShare take the raw Y.
            var elevation = Clamp01(towardSun.Y);
            return new UnderwaterMedium(
                sigma,
                Mul(albedo, ambient),
                Mul(albedo, sunColor * elevation),
                RefractedSun(towardSun),
                SunShare(ambient, sunColor, towardSun.Y));
        }

        /// <summary>
        /// The in-scatter along a ray of `metres` starting `depth` below the surface and changing
        /// depth by `descent` per metre. Where the ray is below the surface the light decays with
        /// depth at `decay`; above it the depth is held at zero.
        /// </summary>
        static float ScatterAlong(float decay, float sigma, float depth, float descent, float metres)
        {
            var s = Math.Max(metres, 0f);
            if (depth >= 0f)
            {
                // The ray starts at or below the surface. A rising ray reaches the surface after
                // depth / -descent metres, and the rest of it is held at depth zero. A level or
                // sinking ray stays under for all of s, which leaves the second stretch zero long.
                // Example: depth 2, descent -0.5 and 10 m give 4 m decaying from depth 2 to 0,
                // then 6 m at the surface.
                var march = descent < 0f ? Math.Min(s, depth / -descent) : s;
                var floored = Math.Max(depth + descent * march, 0f);
                return
                    Stretch(decay, sigma, depth, floored, 0f, march) +
                    Stretch(0f, sigma, 0f, 0f, march, s);
            }
            // The ray starts above the surface. A sinking ray enters the water after -depth /
            // descent metres, with depth held at zero until then. Any other ray stays above for
            // the whole length.
            var depthMargin = descent > 0f ? Math.Min(s, -depth / descent) : s;
            var floor = Math.Max(depth + descent * s, 0f);
            return
                Stretch(0f, sigma, 0f, 0f, 0f, depthMargin) +
                Stretch(decay, sigma, 0f, floor, depthMargin, s);
        }

        /// <summary>
        /// The integral of `sigma exp(-(decay z + sigma s))` over one segment from (z0, s0) to
        /// (z1, s1), with the exponent taken as linear along it.
        /// </summary>
        static float Stretch(float decay, float sigma, float z0, float z1, float s0, float s1)
        {
            var a = decay * z0 + sigma * s0;
            var b = decay * z1 + sigma * s1;
            // Depth is linear along a segment, so the exponent is too, and this is exact: (exp(-a)
            // - exp(-b)) / (b - a), written around the smaller exponent. That makes the order of a
            // and b irrelevant and keeps the exponent inside ExpRatio non-positive. A zero-length
            // segment gives 0.
            return sigma * (s1 - s0) * (float)Math.Exp(-Math.Min(a, b)) * ExpRatio(Math.Abs(b - a));
        }

        /// <summary>`(1 - exp(-x)) / x` without the `0/0` at zero.</summary>
        static float ExpRatio(float x)
        {
            // Below 0.01 the series 1 - x/2 + x²/6 stands in. It avoids 0/0 at zero and the
            // precision lost in 1 - exp(-x) for small x, and at 0 it gives 1.
            return x < 0.01f ? 1f - x * (0.5f - x / 6f) : (1f - (float)Math.Exp(-x)) / x;
        }

        /// <summary>Between the sky path's and the sun path's transmittance, by the sun's share.</summary>
        static float Mix(float sigma, float sunPath, float skyPath, float share)
        {
            var sun = (float)Math.Exp(-sigma * sunPath);
            var atSurface = (float)Math.Exp(-sigma * skyPath);
            // A share of 0 gives the sky path's transmittance, and a share of 1 gives the sun
            // path's.
            return atSurface + (sun - atSurface) * Clamp01(share);
        }

        static float Share(float sun, float ambient)
        {
            // The 1e-6 floor makes a channel with neither sun nor ambient read 0.
            return sun / Math.Max(sun + ambient, 1e-6f);
        }

        static Float3 Mul(Float3 a, Float3 b)
        {
            return new Float3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }

        static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// Expected path length of diffusely scattered light, over a direct path of one.
        /// </summary>
        public static readonly float DiffusePathFactor = (float)(2.0 / (1.0 + Math.Sqrt(0.43467695434131326)));
    }

    /// <summary>
    /// The underwater medium a march carries: its extinction, the light it scatters and the
    /// refracted sun.
    /// </summary>
    public readonly struct UnderwaterMedium
    {
        /// <summary>
        /// Values are stored as given, with no checks.
        /// </summary>
        public UnderwaterMedium(Float3 sigma, Float3 ambient, Float3 sun, Float3 sunDirection, Float3 sunShare)
        {
            Sigma = sigma;
            Ambient = ambient;
            Sun = sun;
            SunDirection = sunDirection;
            SunShare = sunShare;
        }

        public Float3 Sigma { get; }

        /// <summary>Ambient light scattered by the body, its albedo times the ambient colour.</summary>
        public Float3 Ambient { get; }

        /// <summary>Sunlight scattered by the body, its albedo times the sun colour weighted by elevation.</summary>
        public Float3 Sun { get; }

        /// <summary>Refracted sun direction below the surface.</summary>
        public Float3 SunDirection { get; }

        /// <summary>Each channel's share of the downwelling that is direct sun.</summary>
        public Float3 SunShare { get; }
    }
}
