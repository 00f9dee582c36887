/*
 * Gathers the wave model's tuning numbers as public float constants, grouped by the comment
 * headings into gates, spectrum, breaking, shore, foam, bank, channels, limits, anti-aliasing,
 * fall, lip, hydraulic and finish values. Because they are const, C# copies each value into every
 * compiled caller, so a change reaches another assembly only after that assembly is rebuilt.
 */
using System.Runtime.CompilerServices;

namespace RiversAndLakes.Core.Waves
{
    public static class WaveConstants
    {
        /// <summary>
        /// WW_TAU is 2π at float precision, one full turn in radians.
        /// </summary>
        public const float WW_TAU = 6.2831855f;
        /// <summary>
        /// WW_G is standard gravitational acceleration in metres per second squared.
        /// </summary>
        public const float WW_G = 9.81f;

        // gates
        public const float WW_GATE_NY0 = 0.75f;
        /// <summary>
        /// WW_GATE_NY0 plus this span is 0.95.
        /// </summary>
        public const float WW_GATE_NY_SPAN = 0.2f;

        // spectrum
        public const float WW_MEAN_K1 = -0.505f;
        public const float WW_MEAN_K3 = 0.064f;
        public const float WW_MEAN_S2 = -0.139f;
        public const float WW_MEAN_S4 = 0.019f;
        /// <summary>
        /// At 1e-12 this floor is far below float resolution near 1 (about 1.2e-7), so it only
        /// changes values that are already close to zero.
        /// </summary>
        public const float WW_SMIN_EPS = 1e-12f;
        public const float WW_R_EPS = 1e-4f;

        // breaking onset
        public const float WW_BRK_R0 = 0.85f;
        /// <summary>
        /// WW_BRK_R0 plus this span is 1.15, so the pair straddles 1.
        /// </summary>
        public const float WW_BRK_SPAN = 0.3f;

        // shore fields
        public const float WW_SHORE_OFF_X = 0.31f;
        public const float WW_SHORE_OFF_Z0 = 0.17f;
        public const float WW_SHORE_OFF_Z = 0.53f;

        // foam
        public const float WW_SW_PULSE = 1.5f;
        public const float WW_SW_KAPPA = 0.6f;
        public const float WW_SW_BAND0 = 0.5f;
        public const float WW_SW_BAND1 = 2f;
        public const float WW_SHEET_T = 0.03f;
        public const float WW_SHEET_BAND = 0.5f;
        public const float WW_SHEET_SMOOTH = 0.02f;
        public const float WW_CREST_FOAM0 = 0.2f;
        public const float WW_CREST_FOAM1 = 0.9f;
        public const float WW_SURF_AW = 0.02f;
        public const float WW_SURF_BASE = 0.15f;
        public const float WW_SURF_CREST = 0.6f;
        public const float WW_HB_K = 3.7f;
        public const float WW_SW_FOAM = 0.8f;

        // bank
        public const float WW_BANK0 = 0.3f;
        public const float WW_BANK1 = 2f;
        public const float WW_SURGE_K = 0.8f;
        public const float WW_SURGE_SKEW = 0.3f;
        public const float WW_MOVE0 = 0.25f;
        public const float WW_MOVE1 = 1.2f;

        // channels
        public const float WW_REGION_FX = 0.021f;
        public const float WW_REGION_FZ = 0.017f;
        public const float WW_JUMP_X = 0.2127f;
        public const float WW_JUMP_Z = 0.3743f;
        /// <summary>
        /// The three (x, z) pairs K0 to K2 line up by index with the three values C0 to C2.
        /// </summary>
        public const float WW_K0X = 0.29f;
        public const float WW_K0Z = 0.05f;
        public const float WW_K1X = -0.1f;
        public const float WW_K1Z = 0.19f;
        public const float WW_K2X = 0.21f;
        public const float WW_K2Z = -0.24f;
        public const float WW_C0 = 0f;
        public const float WW_C1 = 1.3f;
        public const float WW_C2 = 2.9f;
        /// <summary>
        /// Equals 1/√3 to float precision.
        /// </summary>
        public const float WW_INV_SQRT3 = 0.57735026f;
        public const float WW_ST_T0 = 0.4f;
        public const float WW_ST_T1 = 0.6f;
        public const float WW_SHIMMER = 0.1f;
        public const float WW_SHIMMER_PSI = 0.05f;
        /// <summary>
        /// WW_ST_X0 and WW_ST_X1 sum to 1.
        /// </summary>
        public const float WW_ST_X0 = 0.65f;
        public const float WW_ST_X1 = 0.35f;
        public const float WW_ST_XW = 0.8f;
        /// <summary>
        /// WW_LAMBDA_MIN and WW_LAMBDA_MAX span 2 to 9, a ratio of 4.5.
        /// </summary>
        public const float WW_LAMBDA_MIN = 2f;
        public const float WW_LAMBDA_MAX = 9f;
        public const float WW_SPEED_EPS = 1e-4f;
        public const float WW_BOIL_K = 0.6f;
        public const float WW_BOIL_MEAN = 0.25f;
        public const float WW_RFOAM_T = 0.3f;
        public const float WW_RFOAM_ST = 0.7f;
        public const float WW_RFOAM_BOIL = 0.5f;

        // limits
        public const float WW_LIMIT_KNEE = 0.35f;
        /// <summary>
        /// WW_LIMIT_KNEE sits 0.13 below WW_LIMIT_MAX.
        /// </summary>
        public const float WW_LIMIT_MAX = 0.48f;
        public const float WW_FLICKER_RATE = 0.23f;

        // anti-aliasing alpha fade
        public const float WW_AA_TSTEP_MIN = 1e-3f;
        public const float WW_AA_R0 = 3f;
        public const float WW_AA_R1 = 6f;
        public const float WW_AA_K0 = 10f;
        /// <summary>
        /// WW_AA_K0 plus this span is 24, the same value as WW_LIP_AA1.
        /// </summary>
        public const float WW_AA_KSPAN = 14f;
        public const float WW_CHOP_K = 0.7f;

        // fall gate
        public const float WW_FALL_GATE = 0.65f;

        // lip constants
        public const float WW_LIP_PHASE = 0.5f;
        public const float WW_LIP_R0 = 0.55f;
        public const float WW_LIP_R1 = 0.85f;
        public const float WW_LIP_R2 = 1.1f;
        public const float WW_LIP_R3 = 1.6f;
        public const float WW_LIP_AA0 = 12f;
        public const float WW_LIP_AA1 = 24f;

        /// <summary>
        /// This has the same value as the 1e-6f tangent-length floor that WaveVertex writes as a
        /// literal, so changing this constant alone does not move that threshold.
        /// </summary>
        public const float WW_NORMAL_EPS = 1e-6f;

        // hydraulic and finish constants
        public const float WW_FR_HMIN = 0.1f;
        /// <summary>
        /// WW_FR0 to WW_FR2 ascend 0.5, 0.9, 1.2, with only WW_FR2 above 1.
        /// </summary>
        public const float WW_FR0 = 0.5f;
        public const float WW_FR1 = 0.9f;
        public const float WW_FR2 = 1.2f;
        public const float WW_CHOP2_K = 3f;
        public const float WW_CHOP_KMAX = 0.319f;
        public const float WW_ST_KAPPA = 0.6f;
        public const float WW_OB_FR0 = 1f;
        public const float WW_OB_FR1 = 1.3f;
        public const float WW_OB_COT_MAX = 3f;
        public const float WW_OB_LPERP = 2f;
        public const float WW_ST_DEPTH = 0.35f;
        public const float WW_OB_HARM = 2f;
        public const float WW_OB_GAIN = 4f;
        public const float WW_OB_HMIN = 1f;
        public const float WW_ST_BANK1 = 1.2f;
        public const float WW_OB_JIT = 0.15f;
        public const float WW_OB_JK = 0.15f;
        public const float WW_OB_KAPPA = 0.85f;
        public const float WW_OB_MOD0 = 0.6f;
        public const float WW_OB_MOD1 = 0.9f;
        public const float WW_OB_CR1 = 0.8f;
        public const float WW_OB_CRR = 0.618034f; // 1/PHI
        public const float WW_OB_CHOP = 0.4f;
    }
}
