using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Shared spray-particle plumbing: the streak material, the spray-system constructor and the emit/size math used
    /// by every source: rapids spray (<see cref="WhitewaterSpray"/>), waterfall landings, and the pipe outlet pour.
    /// </summary>
    public static class SprayParticles
    {
        /// <summary>The material's spray texture property.</summary>
        private static readonly int SprayTexProperty = Shader.PropertyToID("_SprayTex");

        /// <summary>How much of the current a rapids throw carries downstream.</summary>
        public const float RapidsRate = 0.8f;
        /// <summary>Rapids spray pool size.</summary>
        public const int RapidsMaxParticles = 60;
        /// <summary>Spray impact pool size.</summary>
        public const int ImpactMaxParticles = 400;

        /// <summary>Every spray's life.</summary>
        private const float Life = 1f;
        /// <summary>Particle gravity.</summary>
        private const float Gravity = 1f;
        /// <summary>Limit-velocity drag.</summary>
        private const float Drag = 2f;
        /// <summary>Hard speed cap.</summary>
        private const float MaxSpeed = 8.5f;

        /// <summary>
        /// A reused buffer for custom data, which avoids an allocation on each emit. It is shared,
        /// so emits must stay on one thread.
        /// </summary>
        private static readonly List<Vector4> s_custom = new List<Vector4>();

        /// <summary>A spray tint material instance; null without a shader or texture.</summary>
        public static Material CreateMaterial(Shader shader, Texture2D sprayTex)
        {
            if (shader == null || sprayTex == null)
            {
                return null;
            }

            var m = new Material(shader) { name = "RiversAndLakesSpray (runtime)" };
            m.SetTexture(SprayTexProperty, sprayTex);
            return m;
        }

        /// <summary>A spray emitter under a parent: script-emitted, world-space, fading in and out over its life, carrying each particle's surface height in its custom stream.</summary>
        public static ParticleSystem CreateSystem(Transform parent, string name, Material material, int maxParticles)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var system = go.AddComponent<ParticleSystem>();
            // Clearing first keeps the system from emitting anything before it is configured; all
            // emission is done by script, since the emission and shape modules are disabled below.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.duration = Life;
            main.loop = true;
            main.playOnAwake = false;
            main.startColor = Color.white;
            main.gravityModifier = Gravity;
            // World space keeps particles where they were thrown even if the parent group moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = maxParticles;

            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;

            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(1f, 1.15f)));

            var color = system.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            var drag = system.limitVelocityOverLifetime;
            drag.enabled = true;
            drag.limit = MaxSpeed;
            drag.dampen = 1f;
            drag.drag = Drag;
            drag.multiplyDragByParticleSize = false;
            drag.multiplyDragByParticleVelocity = false;

            // Custom1 carries one float per particle, the water surface height, which reaches the
            // shader through the Custom1X vertex stream. This vertex stream list must match the
            // material shader's inputs.
            var custom = system.customData;
            custom.enabled = true;
            custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            custom.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 1);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortMode = ParticleSystemSortMode.Distance;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.StableRandomX,
                ParticleSystemVertexStream.AgePercent,
                ParticleSystemVertexStream.SizeX,
                ParticleSystemVertexStream.Custom1X,
                ParticleSystemVertexStream.Rotation,
            });

            system.Play();
            return system;
        }

        /// <summary>The displayed spray size for a birth at <paramref name="lifeFraction"/>: 0.34x growing to 1.1x by 0.9, then 0.83x at 1, scaled by <see cref="ThrowScale"/>.</summary>
        public static float SplashSize(float lifeFraction, float rise)
        {
            float t = Mathf.Clamp01(lifeFraction);
            // For example, at t = 0.45 the size is 0.72, and at t = 0.95 it is 0.965, before
            // multiplying by ThrowScale.
            return (t < 0.9f
                ? Mathf.Lerp(0.34f, 1.1f, t / 0.9f)
                : Mathf.Lerp(1.1f, 0.83f, (t - 0.9f) / 0.1f)) * ThrowScale(rise);
        }

        /// <summary>A spray throw's size multiplier by how far up it is thrown: 0.5x up to 1 m, 1.6x by 3.5 m.</summary>
        public static float ThrowScale(float rise)
        {
            // At rise 2.25 this gives 1.05x; below 1 m it holds at 0.5x.
            return Mathf.Lerp(0.5f, 1.6f, Mathf.Clamp01((rise - 1f) / 2.5f));
        }

        /// <summary>A spray throw's brightness/opacity multiplier by how far up it is thrown: 0.6 up to 1 m, 1 by 3.5 m.</summary>
        public static float ThrowStrength(float rise)
        {
            return Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((rise - 1f) / 2.5f));
        }

        /// <summary>One spray emission with an explicit size and strength, surface valid until the particle dies.</summary>
        public static void EmitSplash(ParticleSystem system, Vector3 position, Vector3 velocity,
            float surface, float size, float strength)
        {
            EmitSplash(system, position, velocity, surface, size, strength, Color.white);
        }

        /// <summary>As above, tinted.</summary>
        public static void EmitSplash(ParticleSystem system, Vector3 position, Vector3 velocity,
            float surface, float size, float strength, Color tint)
        {
            if (system == null)
            {
                return;
            }

            var p = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startLifetime = Life,
                startSize = size,
                rotation = UnityEngine.Random.Range(0f, 360f),
                startColor = (Color32)new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(strength)),
            };

            // The stream carries the surface for this one particle.
            int before = system.particleCount;
            system.Emit(p, 1);
            int after = system.particleCount;
            if (after <= before)
            {
                return;
            }

            s_custom.Clear();
            system.GetCustomParticleData(s_custom, ParticleSystemCustomData.Custom1);
            // The s_custom.Count bound protects against the data list being shorter than the
            // particle count.
            for (int i = before; i < after && i < s_custom.Count; i++)
            {
                s_custom[i] = new Vector4(surface, 0f, 0f, 0f);
            }

            system.SetCustomParticleData(s_custom, ParticleSystemCustomData.Custom1);
        }

        /// <summary>One rapids-spray emission: thrown up from the surface and carried downstream.</summary>
        public static void Emit(ParticleSystem system, Vector3 surface, Vector3 current, float rise, float strength, float jitter)
        {
            var lateral = Random.insideUnitCircle * 0.5f;
            // Upward speed is between 1 and 3.5, so for callers passing a rise of 0, ThrowScale
            // spans 0.5x to 1.05x.
            float up = Mathf.Clamp(rise, 0f, 1f) + Random.Range(1f, 2.5f);
            // The spawn point is lifted 0.07 m above the surface.
            var position = surface + new Vector3(Random.Range(-jitter, jitter), 0.07f, Random.Range(-jitter, jitter));
            EmitSplash(system, position, current * RapidsRate + new Vector3(lateral.x, up, lateral.y),
                surface.y, SplashSize(Random.value, up), 0.5f + 0.5f * Mathf.Clamp01(strength));
        }
    }
}
