using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The per-frame constants of the wave displacement: phases that are linear in time,
    /// hoisted out of the per-vertex work.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Computed in double</b>: <c>time / period - floor</c> over a long session loses
    /// whole phase steps in float. All the time terms are reduced into <c>[0, 1)</c>.
    /// </para>
    /// </remarks>
    public readonly struct WaveFrame
    {
        /// <summary>[linP0, linP1, chopTimeRel, boilPhase] in the offset textures.</summary>
        public readonly Float4 Phase;

        /// <summary>[boilTimeRel, wind, 0, 0].</summary>
        public readonly Float4 Phase2;

        /// <summary>Per-cycle values in [0, 1): [chopA, chopB, boilA, boilB].</summary>
        public readonly Float4 Jump;

        public WaveFrame(Float4 phase, Float4 phase2, Float4 jump)
        {
            Phase = phase; Phase2 = phase2; Jump = jump;
        }

        /// <summary>No time at all: every value zero.</summary>
        public static WaveFrame Zero => new WaveFrame(Float4.Zero, Float4.Zero, Float4.Zero);

        /// <summary>Frame constants for an absolute time in seconds.</summary>
        public static WaveFrame At(double t, float windIntensity, WaveParams p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            // Periods become frequencies here; a zero period gives an infinite frequency and NaN
            // phases.
            return Build(t, windIntensity, 1f / p.Period0, 1f / p.Period1, p.ChopCycle, p.BoilCycle);
        }

        /// <summary>
        /// Frame constants from the uniforms: frequencies and cycle lengths are read back
        /// from them, then the identical expression the parameter version uses.
        /// </summary>
        public static WaveFrame At(double t, float windIntensity, WaveUniforms u)
        {
            if (u == null) throw new ArgumentNullException(nameof(u));
            // Reads the same quantities the parameter overload passes, so both paths agree
            // exactly.
            return Build(t, windIntensity, u.Lake2.X, u.Lake2.Y, u.River0.W, u.River2.Y);
        }

        // f0, f1 in wave oscillations per unit of t; chop and boil cycles in the same unit.
        private static WaveFrame Build(double t, float wind, float f0, float f1, float chopCycle, float boilCycle)
        {
            // Float literals widened to double, so the hash multipliers match the float values a
            // shader would hold.
            const double hashA = 0.2127f, hashB = 0.3743f;
            double linP0 = Frac(t * f0);
            double linP1 = Frac(t * f1);
            double chopTimeRel = Frac(t / chopCycle);
            // The double literal is 0.23f widened, keeping the boil phase in step with a
            // float-based evaluation.
            double boilPhase = Frac(t * 0.23000000417232513);
            double boilTimeRel = Frac(t / boilCycle);
            // The cycle index changes once per cycle, so the Jump values stay fixed within a cycle
            // and change at its boundary.
            double chopIndex = Math.Floor(t / chopCycle);
            double boilIndex = Math.Floor(t / boilCycle);

            // Frac of the index times a constant gives a repeatable value in [0, 1) per cycle;
            // e.g. index 3 gives Frac(0.6381) = 0.6381 for chopA.
            var jump = new Float4((float)Frac(chopIndex * hashA), (float)Frac(chopIndex * hashB), (float)Frac(boilIndex * hashA), (float)Frac(boilIndex * hashB));
            var phase = new Float4((float)linP0, (float)linP1, (float)chopTimeRel, (float)boilPhase);
            // Wind is clamped to [0, 1] and NaN reads as zero.
            var phase2 = new Float4((float)boilTimeRel, float.IsNaN(wind) ? 0f : wind < 0f ? 0f : wind > 1f ? 1f : wind, 0f, 0f);

            return new WaveFrame(phase, phase2, jump);
        }

        /// <summary>x - floor(x), in double.</summary>
        private static double Frac(double x) => x - Math.Floor(x);
    }
}
