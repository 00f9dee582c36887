/*
 * Computes the displacement, slopes, foam and lip terms of one water-surface vertex on the CPU,
 * then rebuilds its normal. Evaluate hands the vertex, frame and uniforms to WwDisplace, which
 * computes a gate from the rest normal and the fall value, sums the WwLake and WwRiver
 * contributions and soft-caps the height. Both contributors build their heights from WwProfile,
 * WwChopNoise and WwDualNoise and carry analytic x/z gradients next to each height, so every
 * product and blend also gets a product- or chain-rule gradient term. The Normal overloads turn
 * those gradients back into a unit normal.
 */
using System;
using static RiversAndLakes.Core.Waves.WaveConstants;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The wave synthesis on the CPU: the lake wave trains, the river field,
    /// their gated sum and the normal rebuilt from the resulting slopes.
    /// </summary>
    public static class WaveFunction
    {
        /// <summary>Apply every enabled wave behaviour once, deterministically.</summary>
        public static WaveResult Evaluate(in WaveVertex v, in WaveFrame f, WaveUniforms u)
        {
            // Only the uniforms can be null here; the vertex and frame are passed by readonly
            // reference.
            if (u == null) throw new ArgumentNullException(nameof(u));
            return WwDisplace(v, f, u);
        }

        /// <summary>The mesh normal is the rest normal while the wave is flat.</summary>
        public static Float3 Normal(Float3 restNormal, float gradX, float gradZ)
            => Normal(restNormal, gradX, gradZ, 0f, 0f, 0f, 0f);

        /// <summary>
        /// Replace the normal only once there is a body slope or a lip
        /// gradient, otherwise keep the rest normal so an unwaved surface
        /// stays exact.
        /// </summary>
        public static Float3 Normal(Float3 restNormal, float gradX, float gradZ,
            float lipDirX, float lipDirZ, float lipGradX, float lipGradZ)
        {
            // The squared slopes are summed, so a slope of 1e-6 in each of the four terms, about
            // 4e-12, still counts as flat and keeps the rest normal bit for bit.
            if (gradX * gradX + gradZ * gradZ + lipGradX * lipGradX + lipGradZ * lipGradZ <= 1e-12f)
                return restNormal;
            return WwNormal(restNormal, gradX, gradZ, lipDirX, lipDirZ, lipGradX, lipGradZ);
        }

        /// <summary>Compose the normal from a resolved result.</summary>
        public static Float3 Normal(Float3 restNormal, in WaveResult r)
            => Normal(restNormal, r.GradX, r.GradZ, r.LipDirX, r.LipDirZ, r.LipGradX, r.LipGradZ);

        /// <summary>
        /// Fade of the waves with the fall value: one at zero, zero from 0.65 on.
        /// </summary>
        public static float FallGate(float fall01) => 1f - Ss(0f, 0.65f, fall01);

        /// <summary>
        /// Sat clamps to [0,1].
        /// </summary>
        private static float Sat(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);
        /// <summary>
        /// Ss is a smoothstep from a to b. For example, Ss(0, 0.65, 0.325) gives t = 0.5 and 0.5,
        /// so FallGate(0.325) is 0.5.
        /// </summary>
        private static float Ss(float a, float b, float x)
        {
            float t = Sat((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// SsD is the derivative of Ss with respect to x, 6t(1−t)/(b−a). It is zero outside the
        /// open range, matching the flat ends of Ss.
        /// </summary>
        private static float SsD(float a, float b, float x)
        {
            float t = (x - a) / (b - a);
            return t > 0f && t < 1f ? 6f * t * (1f - t) / (b - a) : 0f;
        }
        /// <summary>
        /// Frac keeps a value in [0,1) and wraps negatives upward: Frac(−0.25) is 0.75. Phases are
        /// wrapped this way before being scaled by WW_TAU, so the sines get bounded arguments.
        /// </summary>
        private static float Frac(float x) => x - (float)Math.Floor(x);
        private static float Sin(float x) => (float)Math.Sin(x);
        private static float Cos(float x) => (float)Math.Cos(x);
        private static float Sqrt(float x) => (float)Math.Sqrt(x);
        private static float Mix(float a, float b, float t) => a + (b - a) * t;
        private static float Clamp(float x, float lo, float hi) => x < lo ? lo : (x > hi ? hi : x);
        /// <summary>
        /// Sign returns 0 at zero, so a triangle weight at its peak contributes no slope.
        /// </summary>
        private static float Sign(float x) => x > 0f ? 1f : (x < 0f ? -1f : 0f);

        // ── Shared terms ────────────────────────────────────────────────────

        // WwProfile.  The skewed, steepened sine profile: p is the height with
        // its mean m removed, dp the derivative along the phase.
        private static void WwProfile(float theta, float kap, float sig,
            out float p, out float dp, out float m)
        {
            // The skew shifts the phase by sig·(1+sin θ)/2. With kap and sig both zero, thetaPlus
            // and w equal theta, m is 0, p is sin θ and dp is cos θ.
            float thetaPlus = theta + sig * (1f + Sin(theta)) * 0.5f + 0f;
            float w = thetaPlus - kap * Cos(thetaPlus);
            float k2 = kap * kap;
            float s2 = sig * sig;
            // m is the profile's mean, written as a polynomial in kap and sig. Subtracting it
            // keeps steepening and skew from lifting the average surface.
            m = kap * (-0.505f + 0.064f * k2) + s2 * (-0.139f + 0.019f * s2);
            p = Sin(w) - m;
            // The chain rule: dw/dθ+ is 1 + kap·sin θ+, and dθ+/dθ is 1 + sig·cos θ/2.
            dp = Cos(w) * (1f + kap * Sin(thetaPlus)) * (1f + sig * Cos(theta) * 0.5f);
        }

        // WwChopNoise.  Three plane waves: the normalised height and its
        // analytic horizontal gradient.
        private static void WwChopNoise(float qx, float qz, float scale,
            out float n, out float gx, out float gz)
        {
            float a = 0.29f * scale;
            float b = 0.05f * scale;
            float c = -0.1f * scale;
            float d = 0.19f * scale;
            float e = 0.21f * scale;
            float g = -0.24f * scale;
            // Each phase is a wrapped linear function of position. The wrap jumps by a whole cycle
            // and leaves the sine unchanged, so the gradient below uses only the coefficients
            // times WW_TAU.
            float p1 = WW_TAU * Frac(qx * a) + WW_TAU * Frac(qz * b) + 0f;
            float p2 = WW_TAU * Frac(qx * c) + WW_TAU * Frac(qz * d) + 1.3f;
            float p3 = WW_TAU * Frac(qx * e) + WW_TAU * Frac(qz * g) + 2.9f;
            float c1 = Cos(p1), c2 = Cos(p2), c3 = Cos(p3);
            // WW_INV_SQRT3 is 1/√3, so the sum of three unit sines keeps unit variance.
            n = (Sin(p1) + Sin(p2) + Sin(p3)) * WW_INV_SQRT3;
            // The derivative of sin(p1) along x is cos(p1)·WW_TAU·a, and likewise for the other
            // two waves.
            gx = (c1 * a + c2 * c + c3 * e) * WW_TAU * WW_INV_SQRT3;
            gz = (c1 * b + c2 * d + c3 * g) * WW_TAU * WW_INV_SQRT3;
        }

        // ── Lakes: shore-bound wave trains ──────────────────────────────────
        private static void WwLake(in WaveVertex v, in WaveFrame f, WaveUniforms u,
            out float dy, out float gx, out float gz, out float foam, out float breaking,
            out float lip, out float lipGradX, out float lipGradZ,
            out float lipDirX, out float lipDirZ)
        {
            // Every out value is set to zero first so the early return below leaves a flat,
            // foamless result.
            dy = 0; gx = 0; gz = 0; foam = breaking = lip = 0;
            lipGradX = lipGradZ = lipDirX = lipDirZ = 0;
            float tau = v.Tau, d = v.D, crestX = v.NX, crestZ = v.NZ;
            float H = v.H, lakeScale = v.LakeScale;

            float env = u.Lake0.X * Mix(u.Lake0.Y, u.Lake0.Z, f.Phase2.Y) * lakeScale;
            // The negated test also returns on a NaN envelope.
            if (!(env > 0f)) return;

            // The depth is floored at Lake1.Z before it is used under square roots and as a
            // divisor.
            float depth = Math.Max(H, u.Lake1.Z);
            float fcr = Math.Min(Sqrt(WW_G * depth), u.Lake1.W);
            // A fourth root, clamped to [1, Lake1.Y]. If Lake1.X/depth is 16, shoaling is 2.
            float shoaling = Clamp(Sqrt(Sqrt(u.Lake1.X / depth)), 1f, u.Lake1.Y);
            float A0 = env * shoaling;

            float Ap = u.Lake0.W * Math.Max(H, 0f);
            float A04 = A0 * A0 * A0 * A0;
            float Ap4 = Ap * Ap * Ap * Ap;
            // This is a smooth minimum of A0 and Ap. With A0 = Ap = 1, rawA is 1/2^¼, about 0.84.
            // With Ap = 0, rawA is 0, and when A0 is far below Ap it is about A0.
            float rawA = A0 * Ap / Sqrt(Sqrt(A04 + Ap4 + 1e-12f));
            // ak compares the offshore amplitude with the depth-limited one. It drives the
            // breaking weight, the foam ramp (0 at 0.85, 1 at 1.15) and the lip band.
            float ak = A0 / Math.Max(Ap, 0.0001f);

            float breakingW = Sat((ak - u.Lake5.X) / u.Lake5.Y);
            float A = Mix(u.Lake4.X, u.Lake4.Y, breakingW);
            float jumpBoost = u.Lake4.Z * breakingW;
            float foamKf = Sat((ak - 0.85f) / 0.3f);

            float dt = Math.Max(v.TauStep, 0.001f);
            // The phase advances Lake2.X cycles per unit of tau, so q1k is the number of tau steps
            // per carrier cycle.
            float q1k = 1f / (u.Lake2.X * dt);
            float q2k = 1f / (u.Lake2.Y * dt);
            // Each carrier fades out when a cycle spans fewer than 3 to 6 steps, so a wave the
            // mesh cannot resolve is suppressed rather than aliased.
            float q1 = Ss(3f, 6f, q1k);
            float q2 = Ss(3f, 6f, q2k);
            // Steepening and skew are allowed only from 10 samples per cycle, and in full from 24.
            float synch1 = Sat((q1k - 10f) / 14f);
            float synch2 = Sat((q2k - 10f) / 14f);
            // The steepening is capped both by the breaking mix and by the resolution.
            float qm1 = Math.Min(A, synch1);
            float qm2 = Math.Min(A, synch2);
            float jump1 = jumpBoost * synch1;
            float jump2 = jumpBoost * synch2;

            // gA fades the train out between Lake3.X and Lake3.Y of distance, and gS fades it in
            // from d = 0 to Lake3.Z.
            float gA = 1f - Ss(u.Lake3.X, u.Lake3.Y, d);
            float gS = Ss(0f, u.Lake3.Z, d);
            float kf1 = rawA * gA * gS;
            // The derivative of kf1 with respect to d, by the product rule. It is used wherever
            // kf1 multiplies a height.
            float kfGd_k = rawA * (-gS * SsD(u.Lake3.X, u.Lake3.Y, d) + gA * SsD(0f, u.Lake3.Z, d));

            // The vertex is moved back by d against (NX,NZ), so every point on one crest-normal
            // line shares the same shore coordinates.
            float shoreX = v.X - d * crestX, shoreZ = v.Z - d * crestZ;
            float shoreP01 = WW_TAU * Frac(u.LakeShore.X * shoreX + 0.31f);
            float shoreP02 = WW_TAU * Frac(u.LakeShore.X * shoreX);
            float shoreM01 = WW_TAU * Frac(u.LakeShore.Y * shoreZ + 0.17f + 0.53f);
            float shoreM02 = WW_TAU * Frac(u.LakeShore.Y * shoreZ + 0.17f);
            float shoreT = WW_TAU * Frac(u.LakeShore.Z * (shoreX + shoreZ));
            // shoreAmpX offsets carrier 1 along the shore and shoreAmpZ offsets carrier 2, which
            // bends the crests.
            float shoreAmpX = u.LakeShoreAmp.X * Sin(shoreP02) + u.LakeShoreAmp.Y * Sin(shoreM02) + u.LakeShoreAmp.Z * Sin(shoreT);
            float shoreAmpZ = u.LakeShoreAmp.X * Sin(shoreP01) + u.LakeShoreAmp.Y * Sin(shoreM01) + u.LakeShoreAmp.Z * Sin(shoreT);
            float shoreTauTerm = u.LakeShoreAmp.Z * Cos(shoreT) * WW_TAU * u.LakeShore.Z;
            // shoreGradX and shoreGradZ are the x and z derivatives of shoreAmpX. The FalseTau
            // pair below is the gradient of shoreAmpZ.
            float shoreGradX = u.LakeShoreAmp.X * Cos(shoreP02) * WW_TAU * u.LakeShore.X + shoreTauTerm;
            float shoreGradZ = u.LakeShoreAmp.Y * Cos(shoreM02) * WW_TAU * u.LakeShore.Y + shoreTauTerm;
            float shoreFalseTauGradX = u.LakeShoreAmp.X * Cos(shoreP01) * WW_TAU * u.LakeShore.X + shoreTauTerm;
            float shoreFalseTauGradZ = u.LakeShoreAmp.Y * Cos(shoreM01) * WW_TAU * u.LakeShore.Y + shoreTauTerm;

            // The two carriers, each with its own steepening and skew.
            float p1 = WW_TAU * Frac(f.Phase.X
                + u.Lake2.X * tau + shoreAmpX);
            // Lake2.W is a fixed phase offset of the second carrier relative to the first.
            float p2 = WW_TAU * Frac(f.Phase.Y + u.Lake2.W
                + u.Lake2.Y * tau + shoreAmpZ);
            float profile1, dpdt1, gamma1;
            WwProfile(p1, qm1, jump1, out profile1, out dpdt1, out gamma1);
            float profile2, dpdt2;
            WwProfile(p2, qm2, jump2, out profile2, out dpdt2, out _);
            // Carrier 1 keeps unit weight and carrier 2 is scaled by Lake2.Z, both faded by their
            // resolution ramps.
            float k1Eff = q1, k2Eff = u.Lake2.Z * q2;
            float plun = kf1 * (k1Eff * profile1 + k2Eff * profile2);
            float fSafe1 = 1f / fcr;
            // gn is the part of the shore-offset gradient along the crest normal.
            float gn = shoreGradX * crestX + shoreGradZ * crestZ;
            float gn2 = shoreFalseTauGradX * crestX + shoreFalseTauGradZ * crestZ;
            // The phase gradient treats tau as growing by 1/fcr per unit distance along (NX,NZ).
            // The shore term has its crest-normal part removed, because the shore coordinates are
            // constant along that direction.
            float Tp1 = WW_TAU * (u.Lake2.X * crestX * fSafe1 + shoreGradX - crestX * gn);
            float Tp1z = WW_TAU * (u.Lake2.X * crestZ * fSafe1 + shoreGradZ - crestZ * gn);
            float Tp2 = WW_TAU * (u.Lake2.Y * crestX * fSafe1 + shoreFalseTauGradX - crestX * gn2);
            float Tp2z = WW_TAU * (u.Lake2.Y * crestZ * fSafe1 + shoreFalseTauGradZ - crestZ * gn2);
            float kwNorm = k1Eff * profile1 + k2Eff * profile2;
            // The height gradient is kf1 times the profile slopes plus d(kf1)/dd times the profile
            // along the crest normal.
            float omega1 = kf1 * (k1Eff * dpdt1 * Tp1 + k2Eff * dpdt2 * Tp2) + kfGd_k * kwNorm * crestX;
            float omega2 = kf1 * (k1Eff * dpdt1 * Tp1z + k2Eff * dpdt2 * Tp2z) + kfGd_k * kwNorm * crestZ;

            // The lip: the crest bulge of both carriers raised to the sixth
            // power, live only in the breaking band of the steepness.
            float lipMask = Ss(0.55f, 0.85f, ak) * (1f - Ss(1.1f, 1.6f, ak));
            // The lip mask rises between ak 0.55 and 0.85 and falls between 1.1 and 1.6.
            float lipOuter = u.Lake5.Z * lipMask;
            // The carriers are re-evaluated half a radian further along the phase, which moves the
            // lip bulge off the plunge crest.
            WwProfile(p1 + 0.5f, qm1, jump1, out float e11, out float d11, out float m11);
            WwProfile(p2 + 0.5f, qm2, jump2, out float e12, out float d12, out float m12);
            // Adding the mean back gives sin w, so hold lies in [0,1]. h1Sq·h1 is then hold⁶.
            float hold1 = (e11 + m11 + 1f) * 0.5f, hold2 = (e12 + m12 + 1f) * 0.5f;
            float h1 = hold1 * hold1, h2 = hold2 * hold2;
            float h1Sq = h1 * h1, h2Sq = h2 * h2;
            // The lip needs 12 to 24 steps per cycle to show, a stricter limit than the carriers.
            float lipAmp1 = k1Eff * Ss(12f, 24f, q1k);
            float lipAmp2 = k2Eff * Ss(12f, 24f, q2k);
            float lipWeight = lipAmp1 * h1Sq * h1 + lipAmp2 * h2Sq * h2;
            // The derivative of hold⁶ is 6·hold⁵·(dp/2), which is the 3·h1Sq·hold1·d11 written
            // here.
            float lipSlope1 = lipAmp1 * 3f * h1Sq * hold1 * d11;
            float lipSlope2 = lipAmp2 * 3f * h2Sq * hold2 * d12;
            float lipGx = lipSlope1 * Tp1 + lipSlope2 * Tp2;
            float lipGz = lipSlope1 * Tp1z + lipSlope2 * Tp2z;

            // The standing component near the shore line.
            float rawA2 = u.Lake4.W * env;
            // Linear from 0 at d = −Lake3.W up to 1 at d = 0.
            float standLow = Sat(1f + d / u.Lake3.W);            // deep-crest fade
            float standHigh = 1f - Ss(0.5f, 2f, d);              // shallow fade
            float standF = standLow * standHigh;
            // The product-rule derivative of standF with respect to d. The linear ramp has slope
            // 1/Lake3.W only inside its range.
            float standDf = (d > -u.Lake3.W && d < 0f ? 1f / u.Lake3.W : 0f) * standHigh - standLow * SsD(0.5f, 2f, d);
            // The standing wave rides the phase of carrier 1 with fixed steepening 0.6 and skew
            // Lake4.Z. Tp1 then supplies its spatial gradient.
            WwProfile(p1, 0.6f, u.Lake4.Z, out float standP, out float standDp, out _);
            // cosN maps the profile to roughly [0,1]. sinN is its phase derivative, taken without
            // the clamp.
            float cosN = Sat(0.5f + 0.5f * standP / 1.5f);
            float sinN = 0.5f * standDp / 1.5f;
            float standKf = rawA2 * standF * cosN;
            float standWave = rawA2 * (standF * sinN * Tp1 + cosN * standDf * crestX);
            float standWaveZ = rawA2 * (standF * sinN * Tp1z + cosN * standDf * crestZ);

            // Above dry ground the standing height blends onto the ramp
            // down from the shore line.
            float dry = Math.Max(-H, 0f);
            // dmin sits 0.03 above dry ground.
            float dmin = dry + 0.03f;
            // rampS goes from 0 at the shore line to 1 at 0.5 beyond it.
            float rampS = Ss(0f, 0.5f, -d);
            float rampSd = -SsD(0f, 0.5f, -d);
            float invRamp = dry / Math.Max(-d, 0.5f);
            float rampX = -invRamp * crestX, rampZ = -invRamp * crestZ;
            // The next two lines form a soft minimum of the standing height and dmin over a band
            // of width 0.02. Outside the band dT is exactly the smaller value. At hWaveD = 0,
            // blendW is 1 and dT is dmin − 0.005.
            float hWaveD = standKf - dmin;
            float blendW = Math.Max(0.02f - Math.Abs(hWaveD), 0f) / 0.02f;
            float dT = Math.Min(standKf, dmin) - blendW * blendW * 0.02f * 0.25f;
            // The gradient follows the standing wave when it is the lower value, the dry ramp
            // otherwise, and half of each at the crossing.
            float psiGrad = hWaveD < 0f ? 1f - blendW * 0.5f : blendW * 0.5f;
            float psiVGX = psiGrad * standWave + (1f - psiGrad) * rampX;
            float psiVGZ = psiGrad * standWaveZ + (1f - psiGrad) * rampZ;
            float mfP = standKf - dT;
            // At rampS = 1 the height is dT, so well past the shore line the standing wave never
            // rises more than 0.03 above dry ground.
            float standY = standKf - rampS * mfP;
            float standGx = standWave - rampS * (standWave - psiVGX) - mfP * rampSd * crestX;
            float standGz = standWaveZ - rampS * (standWaveZ - psiVGZ) - mfP * rampSd * crestZ;

            // Carrier-1 crest foam, damped by the profile's mean offset.
            float foam1 = Sat(profile1 / (1f + Math.Abs(gamma1)));
            float foam2 = foamKf * Ss(0.2f, 0.9f, foam1);
            float swashHeight = 3.7f * env;
            float activeDepth = Math.Max(H, 0f);
            // shallow is 1 at zero depth and 0 at swashHeight and deeper.
            float shallow = Sat(1f - activeDepth / Math.Max(swashHeight, 0.0001f));
            // Sat(rawA/0.02) reaches 1 at rawA = 0.02, so foam stays off where the train has
            // almost no amplitude.
            float activeFoam = shallow * Sat(rawA / 0.02f) * (0.15f + 0.6f * foam1);
            float standFoam = 0.8f * standF * cosN * shallow;

            dy = plun + standY;
            gx = omega1 + standGx;
            gz = omega2 + standGz;
            foam = Sat(lakeScale * (gA * Math.Max(foam2, activeFoam) + standFoam));
            breaking = foamKf * lakeScale * gA * Sat(rawA / 0.02f);
            lip = lipOuter * kf1 * lipWeight;
            lipGradX = lipOuter * (kf1 * lipGx + kfGd_k * lipWeight * crestX);
            lipGradZ = lipOuter * (kf1 * lipGz + kfGd_k * lipWeight * crestZ);
            // The lip direction points against the crest normal, not along it.
            lipDirX = -crestX;
            lipDirZ = -crestZ;
        }

        // ── Advected two-phase noise ────────────────────────────────────────
        private static void WwDualNoise(float x, float z, float vx, float vz, float o,
            float gox, float goz, float phase, float cycle,
            float jumpX, float jumpZ, float jumpScale, float scale,
            out float n, out float gx, out float gz)
        {
            // The two layers are half a cycle apart.
            float fb = phase + o + 0f;
            float fbA = fb + 0.5f;
            float ph1 = Frac(fb);
            float ph2 = Frac(fbA);
            // Triangle weights are zero at each wrap, so each layer restarts unseen. Because w1 +
            // w2 is always 1: at ph1 = 0, w1 is 0 and w2 is 1.
            float w1 = 1f - Math.Abs(2f * ph1 - 1f);
            float w2 = 1f - Math.Abs(2f * ph2 - 1f);
            // The cycle index picks a new offset for each restart, so the restarted pattern does
            // not repeat in place.
            float b1 = (float)Math.Floor(fb);
            float b2 = (float)Math.Floor(fbA);
            float h1 = Frac(jumpX + b1 * 0.2127f);
            float k1 = Frac(jumpZ + b1 * 0.3743f);
            float h2 = Frac(jumpX + b2 * 0.2127f) + 0.5f;
            float k2 = Frac(jumpZ + b2 * 0.3743f) + 0.5f;
            // Each layer is carried backwards along the velocity by its progress through the
            // cycle, centred on ph = 0.5.
            float px1 = x - vx * (ph1 - 0.5f) * cycle + h1 * jumpScale;
            float pz1 = z - vz * (ph1 - 0.5f) * cycle + k1 * jumpScale;
            float px2 = x - vx * (ph2 - 0.5f) * cycle + h2 * jumpScale;
            float pz2 = z - vz * (ph2 - 0.5f) * cycle + k2 * jumpScale;
            WwChopNoise(px1, pz1, scale, out float a, out float fx1, out float fz1);
            WwChopNoise(px2, pz2, scale, out float b, out float fx2, out float fz2);
            // The phase varies in space through o, whose gradient is (gox, goz). The chain rule
            // therefore removes the advection term times that gradient.
            float tau1 = (fx1 * vx + fz1 * vz) * cycle;
            float tau2 = (fx2 * vx + fz2 * vz) * cycle;
            fx1 -= tau1 * gox;
            fz1 -= tau1 * goz;
            fx2 -= tau2 * gox;
            fz2 -= tau2 * goz;
            // The two triangle weights are renormalised by their length so
            // the variance stays constant through the crossfade.
            float s1 = Sign(2f * ph1 - 1f);
            float s2 = Sign(2f * ph2 - 1f);
            // The derivatives of the triangle weights: dw/dx is −2·Sign(2ph−1)·gox.
            float dHx = -2f * s1 * gox;
            float dHz = -2f * s1 * goz;
            float dTx = -2f * s2 * gox;
            float dTz = -2f * s2 * goz;
            // The length is at least √0.5 because the weights sum to 1. At ph1 = 0.25 both weights
            // are 0.5, rn is √2 and n is (a+b)/√2.
            float rn = 1f / Sqrt(w1 * w1 + w2 * w2);
            float numer = a * w1 + b * w2;
            float rn3 = numer * rn * rn * rn;
            n = numer * rn;
            // The quotient-rule gradient of numer/length, with the weight derivatives included.
            gx = rn * (fx1 * w1 + fx2 * w2 + a * dHx + b * dTx) - rn3 * (w1 * dHx + w2 * dTx);
            gz = rn * (fz1 * w1 + fz2 * w2 + a * dHz + b * dTz) - rn3 * (w1 * dHz + w2 * dTz);
        }

        // ── Rivers: shore transition, flow noise, rollers and jump ──────────
        private static void WwRiver(in WaveVertex v, in WaveFrame f, WaveUniforms u,
            out float dy, out float gx, out float gz, out float foam)
        {
            // All outs start at zero for the early return at 434.
            dy = 0; gx = 0; gz = 0; foam = 0;
            float depth = v.D, crestX = v.NX, crestZ = v.NZ;
            float velX = v.VelX, velZ = v.VelZ;
            float psi = v.Psi;
            float seamWidth = v.SeamW;
            float turbulence = v.Turbulence;
            float plungeShock = v.Plunge;
            float vmag = Sqrt(velX * velX + velZ * velZ);
            // The river body fades in between depth 0.3 and 2, and dWeight is its slope.
            float riverWeight = Ss(0.3f, 2f, depth);
            float dWeight = SsD(0.3f, 2f, depth);

            // Eshape.
            float vShape = Ss(0.25f, 1.2f, vmag);
            // The body amplitude is capped at River0.Z and is zero below speed 0.25.
            float A = Math.Min(u.River0.X * vmag + u.River0.Y * turbulence, u.River0.Z) * vShape;

            // Eseam: flow path handoffs.
            float fr = vmag / Sqrt(WW_G * Math.Max(v.H, 0.1f));
            float seamSmooth = Ss(0.5f, 0.9f, fr);
            float Wseam = Ss(u.River1.Y, u.River1.Z, vmag) * seamWidth * seamSmooth;

            // Hydraulic jump height.
            float xc = vmag / Sqrt(WW_G * Math.Max(v.H, 1f));
            float Wt = Ss(1f, 1.3f, xc);
            // In the oblique-jump regime the body noise is reduced by up to 40%.
            A *= 1f - 0.4f * Wt;
            // The jump height is capped at 35% of the water depth H.
            float hmax = Math.Min(u.River1.X * (0.4f + 0.6f * turbulence) * (1f + 3f * Wt), 0.35f * Math.Max(v.H, 0f));
            float Hj = hmax * Wseam;

            // Surface rollers from turbulence and plunge.
            float plungeRoot = Sqrt(Math.Max(plungeShock, 0f));
            float Arol = u.River2.X * Math.Max(turbulence * turbulence, plungeRoot);
            float invCell = v.Spacing > 0f ? 1f / (0.957f * v.Spacing) : 0f;
            // Fine rollers appear only as the cell spacing shrinks, with invCell running from 3 to
            // 6.
            float Brol = u.River2.W * Math.Max(turbulence, plungeRoot) * Ss(3f, 6f, invCell);
            float Adtr = Math.Min(u.River3.X * vmag + u.River3.Y * turbulence, u.River3.Z);
            // The shore transition: live from just above the bank down to
            // where the river body takes over.
            float dryFade = Sat(2f + 2f * depth / u.River3.W);
            float wetFade = 1f - riverWeight;
            float Btr = dryFade * wetFade;

            if (Adtr > 0f && Btr > 0f)
            {
                float transform_px = v.X - depth * crestX, transform_pz = v.Z - depth * crestZ;
                // Only the velocity along the shore advects the transition noise, because its
                // coordinates are projected onto the shore line.
                float velN = velX * crestX + velZ * crestZ;
                float tangX = velX - velN * crestX, tangZ = velZ - velN * crestZ;
                float trU = WW_TAU * Frac(0.021f * transform_px);
                float trV = WW_TAU * Frac(0.017f * transform_pz);
                // trO varies the noise timing over space. trCx and trCz are its exact x and z
                // derivatives.
                float trO = 2f * (0.5f + 0.25f * Sin(trU) + 0.25f * Sin(trV)) + 0.25f;
                float trCx = 0.5f * Cos(trU) * WW_TAU * 0.021f;
                float trCz = 0.5f * Cos(trV) * WW_TAU * 0.017f;
                // This uses the same phase, cycle and jump offsets as the roller noise at 499.
                WwDualNoise(transform_px, transform_pz, tangX, tangZ, trO, trCx, trCz, f.Phase2.X, u.River2.Y, f.Jump.Z, f.Jump.W, u.River1.W, 0.8f, out float tn, out float tgx, out float tgz);
                float tgn = tgx * crestX + tgz * crestZ;
                // A quadratic term skews the noise toward its crests. shapeD is d(shape)/d(tn).
                float shape = tn + 0.3f * (tn * tn - 0.5f);
                float shapeD = 1f + 0.6f * tn;
                // The derivative of Btr with respect to depth: the slope of the dry ramp inside
                // its linear range times wetFade, minus dryFade times the river fade-in slope.
                float dryD = (depth > -u.River3.W && depth < -0.5f * u.River3.W ? 2f / u.River3.W : 0f) * wetFade - dryFade * dWeight;
                float trY = Adtr * Btr * shape;
                // The noise gradient loses its crest-normal part, matching the projected
                // coordinates.
                float trGx = Adtr * (Btr * shapeD * (tgx - crestX * tgn) + shape * dryD * crestX);
                float trGz = Adtr * (Btr * shapeD * (tgz - crestZ * tgn) + shape * dryD * crestZ);

                // Above dry ground the height blends onto the ramp down from
                // the shore line.
                float dry = Math.Max(-v.H, 0f);
                float dmin = dry + 0.03f;
                float rampS = Ss(0f, 0.5f, -depth);
                float rampSd = -SsD(0f, 0.5f, -depth);
                float invRampL = dry / Math.Max(-depth, 0.5f);
                float hWaveD = trY - dmin;
                float blendW = Math.Max(0.02f - Math.Abs(hWaveD), 0f) / 0.02f;
                float dT = Math.Min(trY, dmin) - blendW * blendW * 0.02f * 0.25f;
                float psiGrad = hWaveD < 0f ? 1f - blendW * 0.5f : blendW * 0.5f;
                float psiVGX = psiGrad * trGx - (1f - psiGrad) * invRampL * crestX;
                float psiVGZ = psiGrad * trGz - (1f - psiGrad) * invRampL * crestZ;
                float mfP = trY - dT;
                dy = trY - rampS * mfP;
                gx = trGx - rampS * (trGx - psiVGX) - mfP * rampSd * crestX;
                gz = trGz - rampS * (trGz - psiVGZ) - mfP * rampSd * crestZ;
            }

            float cliff = Ss(0f, 1.2f, depth);
            float cliffSd = SsD(0f, 1.2f, depth);
            // Past this return only the shore transition remains in dy, gx and gz, and foam stays
            // zero.
            if (!(cliff > 0f) || !(A + Hj + Arol + Brol > 0f)) return;

            float rU = WW_TAU * Frac(0.021f * v.X);
            float rV = WW_TAU * Frac(0.017f * v.Z);
            float riffleO = 2f * (0.5f + 0.25f * Sin(rU) + 0.25f * Sin(rV));
            float riffleCx = 0.5f * Cos(rU) * WW_TAU * 0.021f;
            float riffleCy = 0.5f * Cos(rV) * WW_TAU * 0.017f;
            WwDualNoise(v.X, v.Z, velX, velZ, riffleO, riffleCx, riffleCy, f.Phase.Z, u.River0.W, f.Jump.X, f.Jump.Y, u.River1.W, 0.7f, out float fburn, out float fbpx, out float fbpz);
            float fineN = 0f, fbpGx = 0f, fbpGz = 0f;
            // The fine layer runs half a cycle out of step with the base noise and is skipped when
            // Brol is zero.
            if (Brol > 0f)
                WwDualNoise(v.X, v.Z, velX, velZ, riffleO + 0.5f, riffleCx, riffleCy, f.Phase.Z, u.River0.W, f.Jump.X, f.Jump.Y, u.River1.W, 3f, out fineN, out fbpGx, out fbpGz);

            // The jump's standing wave, its wavelength from the flow speed
            // clamped to [2, 9].
            float cpw = Clamp(WW_TAU * vmag * vmag / WW_G, 2f, 9f);
            // The standing crest phase follows psi, with a small time wobble scaled by psi.
            float cwp = psi + 0.1f * Sin(WW_TAU * Frac(f.Phase.W + 0.05f * psi));
            float cpv = 0.8f * cpw;
            float cpx = WW_TAU * Frac(depth / cpv);
            // cph modulates the crests between 0.3 and 1 along depth, with period cpv.
            float cph = 0.65f + 0.35f * Cos(cpx);
            float cpTh = WW_TAU * Frac(cwp);
            float spacingAdj = v.Spacing > 0f ? cpw / v.Spacing : 0f;
            // The crest steepening needs 10 to 24 spacings per wavelength. A quarter turn is added
            // below, so the profile follows a cosine.
            float spreadGradm = 0.6f * Ss(0.5f, 1.2f, fr) * Sat((spacingAdj - 10f) / 14f);
            WwProfile(cpTh + 1.5707964f, spreadGradm, 0f, out float crn, out float dprn, out _);

            // The oblique cross waves of a strong jump.
            float dcw = cpw / 2f;
            float dcHalf = dcw / 2f;
            // The squared spread is clamped to [0, 9], so dcd is at most 3. If xc is 1.5 and
            // dcHalf is large, dcd is about 1.118.
            float dcx = Math.Max(Math.Min(Math.Min(xc * xc - 1f, dcHalf * dcHalf - 1f), 9f), 0f);
            float dcd = Sqrt(dcx);
            float lateral = v.Lateral;
            WwChopNoise(v.X, v.Z, 0.15f, out float sn1, out float sdx1, out float sdz1);
            // The second noise samples rotated coordinates (−z, x). rot2 turns its gradient back
            // into world x and z.
            WwChopNoise(-v.Z, v.X, 0.15f, out float sn2, out float sdx2, out float sdz2);
            float rot2x = sdz2;
            float rot2z = -sdx2;
            // Each lobe is driven by the other noise. lobeD is its slope, 0.9, inside the
            // unclamped range.
            float lobe1 = 0.6f + 0.9f * sn2;
            float lobe2 = 0.6f + 0.9f * sn1;
            float lobe1S = Sat(lobe1);
            float lobe2S = Sat(lobe2);
            float lobe1D = lobe1 > 0f && lobe1 < 1f ? 0.9f : 0f;
            float lobe2D = lobe2 > 0f && lobe2 < 1f ? 0.9f : 0f;
            // The two oblique families are mirrored across the lateral coordinate.
            float th1 = 2f * cwp - dcd * lateral / dcw + 0.15f * sn1;
            float th2 = 2f * cwp + dcd * lateral / dcw + 0.15f * sn2;
            float obliqueSpacing = v.Spacing > 0f ? dcw / Sqrt(1f + dcx) / v.Spacing : 0f;
            float obliqueKap = 0.85f * Ss(0.5f, 1.2f, fr) * Sat((obliqueSpacing - 10f) / 14f);
            WwProfile(WW_TAU * Frac(th1) + 1.5707964f, obliqueKap, 0f, out float dph1n, out float dpr1, out float dm1);
            WwProfile(WW_TAU * Frac(th2) + 1.5707964f, obliqueKap, 0f, out float dph2n, out float dpr2, out float dm2);
            // Floor(th + 0.5) indexes the crest, so riv is one constant per crest and switches
            // some crests off.
            float riv = Sat(0.5f + 0.8f * Sin(WW_TAU * Frac((float)Math.Floor(th1 + 0.5f) * 0.618034f)));
            float riv2 = Sat(0.5f + 0.8f * Sin(WW_TAU * Frac((float)Math.Floor(th2 + 0.5f) * 0.618034f + 0.5f)));
            // With riv at 0 the crest flattens to the constant −0.5(1 + dm). With riv at 1 it is
            // lifted by 0.5(1 + dm).
            dph1n = riv * (dph1n + 1f + dm1) - 0.5f * (1f + dm1);
            dph2n = riv2 * (dph2n + 1f + dm2) - 0.5f * (1f + dm2);
            dpr1 = riv * dpr1;
            dpr2 = riv2 * dpr2;
            float oblique = 0.5f * (dph1n * lobe1S + dph2n * lobe2S);
            float jumpY = crn * cph * (1f - Wt) + oblique * Wt;
            float jumpFoam = Sat(crn * cph) * (1f - Wt) + Sat(dph1n) * Sat(dph2n) * lobe1S * lobe2S * Wt;
            // Dividing by the speed here and multiplying by velX and velZ later turns the phase
            // slope into a gradient along the flow direction.
            float alongV = (dprn * WW_TAU * cph / cpw * (1f - Wt) + 0.5f * (dpr1 * lobe1S + dpr2 * lobe2S) * WW_TAU / dcw * Wt) / Math.Max(vmag, 0.0001f);
            // The standing term uses the derivative of cph along depth. The oblique term uses the
            // lateral phase slope of the two mirrored families.
            float alongN = -crn * 0.35f * Sin(cpx) * WW_TAU / cpv * (1f - Wt) + 0.5f * (dpr1 * lobe1S - dpr2 * lobe2S) * WW_TAU * dcd / dcw * Wt;
            // This matches 0.15 times 2π, the factor of the 0.15·sn terms in th1 and th2 once the
            // phase is in radians.
            const float noisePhase = 0.9424779f;
            float np1 = 0.5f * Wt * (dpr1 * lobe1S * noisePhase);
            float np2 = 0.5f * Wt * (dpr2 * lobe2S * noisePhase);
            float nl1 = 0.5f * Wt * dph1n * lobe1D;
            float nl2 = 0.5f * Wt * dph2n * lobe2D;
            // sn1 enters both th1 and lobe2, so its gradient gets np1 + nl2. sn2 takes the rotated
            // gradient with np2 + nl1.
            float jumpGx = alongV * velX + alongN * crestX + (np1 + nl2) * sdx1 + (np2 + nl1) * rot2x;
            float jumpGz = alongV * velZ + alongN * crestZ + (np1 + nl2) * sdz1 + (np2 + nl1) * rot2z;

            WwDualNoise(v.X, v.Z, velX, velZ, riffleO, riffleCx, riffleCy, f.Phase2.X, u.River2.Y, f.Jump.Z, f.Jump.W, u.River1.W, 0.6f, out float rolN, out float rolGx, out float rolGz);
            float rolPos = Math.Max(rolN, 0f);
            // Only positive noise forms rollers. The −0.25 keeps a resting roller from lifting the
            // surface by its full square.
            float roller = rolPos * rolPos - 0.25f;
            float rollerGx = 2f * rolPos * rolGx;
            float rollerGz = 2f * rolPos * rolGz;
            float body = A * fburn + Brol * fineN + Arol * roller;
            float jump = Hj * jumpY;

            dy += riverWeight * body + cliff * jump;
            // The river and cliff fades also vary with depth, so their slopes times the height are
            // added along the crest normal.
            gx += riverWeight * (A * fbpx + Brol * fbpGx + Arol * rollerGx) + dWeight * body * crestX + cliff * Hj * jumpGx + cliffSd * jump * crestX;
            gz += riverWeight * (A * fbpz + Brol * fbpGz + Arol * rollerGz) + dWeight * body * crestZ + cliff * Hj * jumpGz + cliffSd * jump * crestZ;
            foam = Sat(Sat(turbulence * (0.3f + 0.7f * jumpFoam * Wseam) + 0.5f * Sat(roller) * Math.Max(turbulence, plungeRoot)) * riverWeight * u.River2.Z);
        }

        // ── Driver ───────────────────────────────────────────────────────────
        private static WaveResult WwDisplace(in WaveVertex v, in WaveFrame f, WaveUniforms u)
        {
            // The gate is linear from a rest normal Y of 0.75 up to 0.95. For example, 0.85 gives
            // 0.5, and the result is then faded by the fall value exactly as in FallGate.
            float gate = Sat((v.RestNormalY - 0.75f) / 0.2f) * (1f - Ss(0f, 0.65f, v.Fall));
            // Steep or fallen vertices return no displacement at all, including on a NaN gate.
            if (!(gate > 0f)) return WaveResult.Zero;

            // Lakes and rivers are both evaluated and simply summed. Each returns zeros where it
            // does not apply.
            WwLake(in v, in f, u, out float dyL, out float gxL, out float gzL, out float foamL, out float breakL, out float lip, out float lnx, out float lnz, out float ldx, out float ldz);
            WwRiver(in v, in f, u, out float dyR, out float gxR, out float gzR, out float foamR);

            float dy = gate * (dyL + dyR);
            float gx = gate * (gxL + gxR);
            float gz = gate * (gzL + gzR);
            float foam = Sat(foamL + foamR) * gate;
            float breaking = breakL * gate;
            float lipS = lip * gate;
            // Only the lip gradients are gated. The lip direction is passed on as computed.
            float lipGx = lnx * gate;
            float lipGz = lnz * gate;

            // Soft cap on the height; the slopes shrink with it.
            float gm = Math.Abs(dy);
            // Above 0.35 the height approaches 0.48 and never reaches it. At |dy| = 0.48, t is 1,
            // cap is 0.415 and kSc is 0.25, which is the slope of the cap curve at that point.
            if (gm > 0.35f)
            {
                float t = (gm - 0.35f) / 0.13f;
                float cap = 0.35f + 0.13f * t / (1f + t);
                dy = (dy < 0f ? -cap : cap);
                float kSc = 1f / ((1f + t) * (1f + t));
                gx *= kSc;
                gz *= kSc;
            }

            return new WaveResult(dy, gx, gz, foam, breaking, lipS, lipGx, lipGz, ldx, ldz);
        }

        // ── Normal reconstruction (wwNormal) ────────────────────────────────
        private static Float3 WwNormal(Float3 restNormal,
            float gradX, float gradZ, float lipDirX, float lipDirZ, float lipGradX, float lipGradZ)
        {
            // dn is the cross product of the lip and body gradients. It tilts the x/z components
            // along the lip direction, while the lip's own gradient projected on that direction
            // lifts Y, and a 1e-06 offset is added to Y before normalising.
            float dn = lipGradX * gradZ - lipGradZ * gradX;
            return new Float3(
                restNormal.X - gradX + lipDirZ * dn,
                restNormal.Y + lipDirX * lipGradX + lipDirZ * lipGradZ + 1e-06f,
                restNormal.Z - gradZ - lipDirX * dn).Normalized();
        }
    }
}
