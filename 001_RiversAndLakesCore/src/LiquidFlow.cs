namespace RiversAndLakes.Core
{
    /// <summary>
    /// How one liquid moves: its roughness, the speeds it reaches, how thick it is and whether it
    /// foams, crusts over or carries waves. Water uses the plain channel values the flow code was
    /// written for; lava is slow, thick and laminar, and grows a crust instead of foam.
    /// </summary>
    public sealed class LiquidFlow
    {
        /// <summary>
        /// Plain water: the channel defaults of FlowField and FlowBody (Manning's n 0.035, speeds
        /// 0.4 to 5 with a gain of 9 per square root of slope).
        /// </summary>
        public static readonly LiquidFlow Water = new LiquidFlow(
            0.035f, 0.4f, 9f, 5f,
            1f, 0f, false, true, 0f, true, 1f);

        /// <summary>
        /// Lava: about four times as rough as a natural channel, a tenth of water's speed on the
        /// same slope, twenty times as viscous with a laminar drag, no foam or waves, and a crust
        /// that takes half a minute to form. It carries a quarter of the discharge of water.
        /// </summary>
        public static readonly LiquidFlow Lava = new LiquidFlow(
            0.15f, 0.05f, 0.9f, 1.2f,
            20f, 0.01f, true, false, 30f, false, 0.25f);

        private LiquidFlow(float manningN, float minFlowSpeed, float slopeSpeedGain, float maxFlowSpeed,
            float viscosityScale, float laminarViscosity, bool frictionControlled, bool aerates,
            float crustTime, bool waves, float dischargeScale)
        {
            ManningN = manningN;
            MinFlowSpeed = minFlowSpeed;
            SlopeSpeedGain = slopeSpeedGain;
            MaxFlowSpeed = maxFlowSpeed;
            ViscosityScale = viscosityScale;
            LaminarViscosity = laminarViscosity;
            FrictionControlled = frictionControlled;
            Aerates = aerates;
            CrustTime = crustTime;
            Waves = waves;
            DischargeScale = dischargeScale;
        }

        /// <summary>The rules of the liquid's canonical form.</summary>
        public static LiquidFlow Of(Liquid liquid)
        {
            return Liquids.Canonical(liquid) == Liquid.Lava ? Lava : Water;
        }

        /// <summary>Manning roughness of a channel carrying this liquid.</summary>
        public float ManningN { get; }
        /// <summary>Flow floor on level ground, units per second.</summary>
        public float MinFlowSpeed { get; }
        /// <summary>Extra speed per square root of slope, units per second.</summary>
        public float SlopeSpeedGain { get; }
        /// <summary>Flow ceiling, units per second.</summary>
        public float MaxFlowSpeed { get; }
        /// <summary>Multiplier on the solver's numerical viscosity.</summary>
        public float ViscosityScale { get; }
        /// <summary>Kinematic viscosity of the laminar drag; 0 for a turbulent liquid, which has none.</summary>
        public float LaminarViscosity { get; }
        /// <summary>
        /// Every sloped cell runs at its friction-limited depth, without the steepness test that
        /// water must pass first.
        /// </summary>
        public bool FrictionControlled { get; }
        /// <summary>The liquid takes up air: it foams, churns and plunges.</summary>
        public bool Aerates { get; }
        /// <summary>Seconds a crust takes to form on the surface; 0 for a liquid without one.</summary>
        public float CrustTime { get; }
        /// <summary>The surface carries waves and ripples.</summary>
        public bool Waves { get; }
        /// <summary>Share of water's discharge that a channel of the same width carries.</summary>
        public float DischargeScale { get; }
    }
}
