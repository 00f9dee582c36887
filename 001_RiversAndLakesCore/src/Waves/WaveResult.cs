/*
 * An immutable ten-float result. It holds height, gradient, foam and breaking for the surface,
 * then a lip value with its own gradient and direction. The short constructor zero-fills the five
 * lip fields, and Zero is all ten zeros.
 */
namespace RiversAndLakes.Core.Waves
{
    /// <summary>One evaluation's surface, foam and lip values.</summary>
    public readonly struct WaveResult
    {
        public readonly float Dy;     // surface height
        public readonly float GradX;  // surface gradient
        public readonly float GradZ;
        public readonly float Foam;
        public readonly float Breaking;
        // lip lanes
        public readonly float Lip;
        public readonly float LipGradX;   // lip gradient
        public readonly float LipGradZ;
        public readonly float LipDirX;    // lip direction
        public readonly float LipDirZ;

        /// <summary>
        /// Chains to the full constructor with every lip lane 0, so surface-only results read as
        /// having no lip.
        /// </summary>
        public WaveResult(float dy, float gradX, float gradZ, float foam, float breaking) :
            this(dy, gradX, gradZ, foam, breaking, 0f, 0f, 0f, 0f, 0f) { }

        public WaveResult(float dy, float gradX, float gradZ, float foam, float breaking,
            float lip, float lipGradX, float lipGradZ, float lipDirX, float lipDirZ)
        {
            Dy = dy; GradX = gradX; GradZ = gradZ; Foam = foam; Breaking = breaking;
            Lip = lip; LipGradX = lipGradX; LipGradZ = lipGradZ; LipDirX = lipDirX; LipDirZ = lipDirZ;
        }

        /// <summary>
        /// A computed property: each read builds a fresh value equal to default(WaveResult).
        /// </summary>
        public static WaveResult Zero => new WaveResult(0f, 0f, 0f, 0f, 0f);
    }
}
