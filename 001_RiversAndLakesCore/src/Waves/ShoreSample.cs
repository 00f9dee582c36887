/*
 * Eleven public float fields per shore point; WaveVertex.FromSample copies most of them.
 */
namespace RiversAndLakes.Core.Waves
{
    public struct ShoreSample
    {
        public float D, Tau, NX, NZ, H, LakeScale, Coherence, Speed, Turbulence, Plunge, TauSlope;
    }
}
