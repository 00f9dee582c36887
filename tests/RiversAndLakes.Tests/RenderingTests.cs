/*
 * Exercises the water-quality presets, the lake painted onto the minimap textures and the fall
 * voices of the water sounds. Each test touches shared statics: Plugin.Log, WaterQuality's bound
 * config, the plan registry and WaterSounds' volume. Each one puts back in a finally block what it
 * changed. The class sits in the "plug-in statics" collection so xUnit never runs it in parallel
 * with other classes that share those statics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiversAndLakes.Audio;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Rendering;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The rendering and sound jobs on the engine stand-in: the water-quality presets, the water
    /// drawn on the map and the fall voices of the water sounds.
    /// </summary>
    [Collection("plug-in statics")]
    public class RenderingTests
    {
        [Fact]
        public void WaterQualityPresetsSetTheirRowsAndAutoFollowsTheGamesShadowQuality()
        {
            // The ??= keeps a log source set by an earlier test and creates one only when none
            // exists.
            Plugin.Log ??= new ManualLogSource("tests");
            // A fresh folder under the temp path on every run, so the config file starts empty and
            // no saved setting from an earlier run leaks in.
            string folder = Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));
            WaterQuality.BindConfig(new ConfigFile(Path.Combine(folder, "test.cfg"), true));
            try
            {
                // Setting Preset alone is enough: the quality properties read straight after it
                // already reflect that preset's rows.
                WaterQuality.Preset.Value = WaterQualityPreset.Low;
                Assert.False(WaterQuality.ScreenReflections);
                Assert.Equal(0f, WaterQuality.TessellationEdge);
                Assert.False(WaterQuality.Ripples);
                Assert.False(WaterQuality.Caustics);

                WaterQuality.Preset.Value = WaterQualityPreset.Ultra;
                Assert.True(WaterQuality.LakeMirror);
                Assert.Equal(0.2f, WaterQuality.TessellationEdge);
                Assert.True(WaterQuality.Flow);
                Assert.Equal(512, WaterQuality.SimulationResolution);

                // A row changed by hand turns the preset to Custom.
                WaterQuality.CausticsOn.Value = false;
                Assert.Equal(WaterQualityPreset.Custom, WaterQuality.Preset.Value);

                // Auto follows the game's shadow quality: 2 is High, 1 Medium, 0 Low.
                GraphicsSettingsManager.Instance.SetShadowQuality(2);
                // Auto is chosen after shadow quality 2, so the High rows apply, and Simulation
                // reading RipplesAndFlow shows they were written into the config entries.
                WaterQuality.Preset.Value = WaterQualityPreset.Auto;
                Assert.Equal(WaterSimulation.RipplesAndFlow, WaterQuality.Simulation.Value);
                // Shadow quality changes while Auto is selected re-derive the rows without
                // touching Preset, as the last assertion confirms.
                GraphicsSettingsManager.Instance.SetShadowQuality(1);
                Assert.Equal(WaterQualityPreset.Medium, WaterQuality.AutoTier);
                Assert.Equal(WaterSimulation.Ripples, WaterQuality.Simulation.Value);
                Assert.Equal(WaterWaveDetail.Low, WaterQuality.WaveDetail.Value);
                GraphicsSettingsManager.Instance.SetShadowQuality(0);
                Assert.Equal(WaterReflections.Off, WaterQuality.Reflections.Value);
                Assert.Equal(WaterQualityPreset.Auto, WaterQuality.Preset.Value);
            }
            finally
            {
                // Shadow quality 2 is restored for later tests, since
                // GraphicsSettingsManager.Instance is one shared object.
                GraphicsSettingsManager.Instance.SetShadowQuality(2);
            }
        }

        [Fact]
        public void TheMapShowsALakesWaterAndLeavesTheLandBesideIt()
        {
            Plugin.Log ??= new ManualLogSource("tests");
            // A 40 m square lake spanning x and z from 0 to 40, with every knot's y at the lake
            // level of 40.
            var lake = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.Lake, HalfWidth = 2f };
            lake.Knots.Add(new PlanKnot(new Float3(0f, 40f, 0f), null));
            lake.Knots.Add(new PlanKnot(new Float3(40f, 40f, 0f), null));
            lake.Knots.Add(new PlanKnot(new Float3(40f, 40f, 40f), null));
            lake.Knots.Add(new PlanKnot(new Float3(0f, 40f, 40f), null));
            lake.Levels.Add(40f);
            // MapWater draws from this registry. The finally block loads an empty registry so the
            // lake does not outlive the test.
            PlanNetwork.ApplyFullRegistry(new List<PlanDocument> { lake }, "tests", PlanNetwork.RegistryChange.Load);

            var map = new GameObject("map").AddComponent<Minimap>();
            try
            {
                // 64 cells of 4 m cover 256 m. Every texture is uniform, so any pixel that differs
                // afterwards was changed by the water pass.
                map.m_textureSize = 64;
                map.m_pixelSize = 4f;
                map.m_heightTexture = Filled(64, 45f);
                map.m_forestMaskTexture = Filled(64, 1f);
                map.m_mapTexture = Filled(64, 0.5f);
                map.m_hasGenerated = true;
                // Refresh starts the redraw and Tick moves it forward. The loop polls the lake
                // cell until its height drops below MapSeaLevel, and fails after 30 seconds.
                MapWater.Refresh();

                // Cell 37 is centred on 22 m, inside the lake; cell 50 on 74 m, beside it.
                var clock = Stopwatch.StartNew();
                while (map.m_heightTexture.GetPixel(37, 37).r >= MapWater.MapSeaLevel)
                {
                    Assert.True(clock.Elapsed.TotalSeconds < 30, "the lake never reached the map");
                    MapWater.Tick();
                    Thread.Sleep(5);
                }
                // Inside the lake the forest mask is cleared, while the cell beside it keeps both
                // its height of 45 and its mask of 1.
                Assert.Equal(0f, map.m_forestMaskTexture.GetPixel(37, 37).r);
                Assert.Equal(45f, map.m_heightTexture.GetPixel(50, 37).r);
                Assert.Equal(1f, map.m_forestMaskTexture.GetPixel(50, 37).r);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(map.gameObject);
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Load);
            }
        }

        [Fact]
        public void ANearbyFallIsHeardOnAFallVoice()
        {
            Plugin.Log ??= new ManualLogSource("tests");
            // FallVolume is bound only when no earlier test bound it, because WaterSounds keeps it
            // in a static.
            if (WaterSounds.FallVolume == null)
                WaterSounds.BindConfig(new ConfigFile(Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"), "test.cfg"), true));
            // The current volume is saved so the finally block can restore it for other tests.
            float before = WaterSounds.FallVolume.Value;
            var group = new GameObject("sound group");
            // Tagged MainCamera and given a Camera, so Camera.main finds it. The test moves this
            // object to bring the fall near and far.
            var listener = new GameObject("listener") { tag = "MainCamera" };
            listener.AddComponent<Camera>();
            // A 6 m fall landing at (500, 30, 500), carrying 5 m³/s.
            var fall = new PlanVolumes.FallEmitter(new PlanChunks.ZoneKey(7, 7), new Float3(500f, 30f, 500f),
                new Float3(496f, 36f, 500f), Float3.UnitX, 3f, 6f);
            // Runs engine frames of 0.2 s each through EngineLoop.RunFrame and calls
            // WaterSounds.LateTick after each one.
            void Frames(int count)
            {
                for (int i = 0; i < count; i++) { UnityEngine.StandIn.EngineLoop.RunFrame(0.2f); WaterSounds.LateTick(); }
            }
            try
            {
                // The listener at (510, 31, 500) is 10 m east of and 1 m above the landing at
                // (500, 30, 500). One frame there is enough for the fall to get a voice.
                WaterSounds.AddFall(group, fall, fall.Foot, 3f, 5f);
                listener.transform.position = new Vector3(510f, 31f, 500f);
                Frames(1);
                Assert.Contains("fall drop", WaterSounds.Status());

                // Far away the fall gives up its voice.
                listener.transform.position = new Vector3(2000f, 31f, 2000f);
                Frames(1);
                Assert.DoesNotContain("fall drop", WaterSounds.Status());

                // Silenced by the waterfall volume, the fall keeps its voice, which stops; it is heard again
                // when the volume returns.
                listener.transform.position = new Vector3(510f, 31f, 500f);
                Frames(1);
                WaterSounds.FallVolume.Value = 0f;
                // Thirty frames of 0.2 s give 6 s of engine time before Status is read, which the
                // silenced voice needs in order to stop.
                Frames(30);
                Assert.DoesNotContain("fall drop", WaterSounds.Status());
                WaterSounds.FallVolume.Value = 1f;
                Frames(2);
                Assert.Contains("fall drop", WaterSounds.Status());
            }
            finally
            {
                // The volume is restored first, then the group's sounds and all remaining voices
                // are released, and only then are the objects destroyed.
                WaterSounds.FallVolume.Value = before;
                WaterSounds.Release(group);
                WaterSounds.ReleaseAll();
                UnityEngine.Object.DestroyImmediate(group);
                UnityEngine.Object.DestroyImmediate(listener);
            }
        }

        /// <summary>
        /// Builds a size-by-size texture with value in the red channel of every pixel, the channel
        /// the map test reads back. Apply commits the pixels.
        /// </summary>
        private static Texture2D Filled(int size, float value)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(value, 0f, 0f, 1f);
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
