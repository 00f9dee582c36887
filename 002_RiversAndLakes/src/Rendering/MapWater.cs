/*
 * Draws the plan's water into the minimap's height, forest-mask and biome textures, and puts the
 * old colours back when that water goes away. Each Tick checks that the map and its textures are
 * ready. A new raster of the registry's documents is started on a worker task when needed, and a
 * finished one is picked up on the main thread by LandJob. Apply then stamps the landed pixel
 * array into the textures. It keeps each pixel's original colours in s_stamped so they can be
 * written back later. Any exception in TickCore, or textures that cannot be read, turns the
 * feature off until restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>Paints the plan's rivers and lakes onto the world map and minimap (client only).</summary>
    /// <remarks>
    /// Water is drawn into the map's height, forest mask and biome textures. Before a pixel is stamped its
    /// original colours are picked up, and they are put back as soon as the water leaves that pixel or the
    /// map water is turned off.
    /// </remarks>
    internal static class MapWater
    {
        /// <summary>
        /// Water pixels get a height of MapSeaLevel minus a depth clamped to MinDepth..MaxDepth,
        /// and never higher than the land's own height.
        /// </summary>
        public const float MapSeaLevel = 30f;
        public const float MinDepth = 1f;
        public const float MaxDepth = 6f;

        /// <summary>
        /// A null entry counts as on (see the wanted check in TickCore).
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Only one raster runs at a time; s_jobSize and s_jobPixel hold the map geometry it was
        /// started with, and are copied to the target fields when it lands.
        /// </summary>
        private static Task<MapWaterRaster.Pixel[]> s_job;
        /// <summary>
        /// Set when the map goes away while a raster is running, so its result is thrown away
        /// instead of landing.
        /// </summary>
        private static bool s_discardJob;
        private static int s_jobSize;
        private static float s_jobPixel;
        /// <summary>
        /// The last landed raster. It is reapplied only while s_targetSize and s_targetPixel still
        /// match the map.
        /// </summary>
        private static MapWaterRaster.Pixel[] s_target;
        private static int s_targetSize;
        private static float s_targetPixel;
        private static Minimap s_map;
        private static Texture2D s_height;
        private static Texture2D s_mask;
        private static Texture2D s_biome;
        /// <summary>
        /// Update counts taken right after this code's own texture writes, so only a rewrite from
        /// elsewhere makes TickCore start over.
        /// </summary>
        private static uint s_heightCount;
        private static uint s_maskCount;
        private static uint s_biomeCount;
        /// <summary>
        /// Nothing in this class clears the flag once it is set.
        /// </summary>
        private static bool s_failed;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Map", "DrawWater", true,
                "Draw the rivers and lakes of Rivers and Lakes on the world map and minimap (lava in orange; this client).");
            // A toggle only asks for a restamp; TickCore then either restores every pixel (off) or
            // applies s_target again (on).
            Enabled.SettingChanged += delegate { s_restamp = true; };
        }

        public static void Refresh()
        {
            // Picked up by the next TickCore that has no raster running, which starts a fresh one.
            s_registryChanged = true;
        }

        public static void Tick()
        {
            if (s_failed)
            {
                return;
            }
            try
            {
                TickCore();
            }
            catch (Exception error)
            {
                s_failed = true;
                Plugin.Log.LogError($"[RiversAndLakes] drawing plan water on the map failed; map water is off until restart: {error}");
            }
        }

        private static void TickCore()
        {
            Minimap map = Minimap.instance;
            if (map == null || !map.m_hasGenerated || map.m_heightTexture == null || map.m_forestMaskTexture == null || map.m_mapTexture == null)
            {
                // With no usable map, the saved originals are dropped, the target is cleared, any
                // running raster is marked for discarding, and a re-raster is forced for when the
                // map returns.
                Forget();
                s_target = null;
                s_discardJob = s_job != null;
                s_registryChanged = true;
                return;
            }

            // The map's textures are replaced when it is rebuilt, so start over whenever they or their
            // update counts change.
            if (map != s_map || map.m_heightTexture != s_height
                || map.m_forestMaskTexture != s_mask || map.m_mapTexture != s_biome
                || s_height.updateCount != s_heightCount || s_mask.updateCount != s_maskCount
                || s_biome.updateCount != s_biomeCount)
            {
                // The saved originals describe the old texture contents, so Forget drops them
                // without writing them back; its s_restamp makes the kept s_target draw again over
                // the new contents, reading fresh originals.
                Forget();
                s_map = map;
                s_height = map.m_heightTexture;
                s_mask = map.m_forestMaskTexture;
                s_biome = map.m_mapTexture;
                // GetPixel and SetPixel need readable textures, so without them the feature stops
                // for good.
                if (!s_height.isReadable || !s_mask.isReadable || !s_biome.isReadable)
                {
                    s_failed = true;
                    Plugin.Log.LogWarning("[RiversAndLakes] the map's textures are not readable: plan water is not drawn on the map.");
                    return;
                }
                RecordCounts();
            }

            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            LandJob();

            if (s_job == null && (s_registryChanged || s_jobSize != size || s_jobPixel != pixel))
            {
                // The registry's document list is copied into a new list before the worker task
                // starts, so the task does not read the registry's own collection.
                List<PlanDocument> documents = new List<PlanDocument>(PlanNetwork.Registry.Documents);
                s_jobSize = size;
                s_jobPixel = pixel;
                s_registryChanged = false;
                s_job = Task.Run(() => MapWaterRaster.Rasterize(documents, size, pixel));
            }

            bool wanted = Enabled == null || Enabled.Value;
            if (!wanted)
            {
                // Apply with an empty target restores every stamped pixel, because Covers is false
                // for all of them.
                if (s_stamped.Count > 0)
                {
                    Apply(Array.Empty<MapWaterRaster.Pixel>());
                }
            }
            else if (s_restamp && s_target != null && s_targetSize == size && s_targetPixel == pixel)
            {
                s_restamp = false;
                Apply(s_target);
            }
        }

        private static void LandJob()
        {
            if (s_job == null || !s_job.IsCompleted)
            {
                return;
            }
            // A raster started for a map that has since gone is dropped, even if it succeeded.
            if (s_discardJob)
            {
                s_discardJob = false;
                s_job = null;
                return;
            }
            if (s_job.Status == TaskStatus.RanToCompletion)
            {
                s_target = s_job.Result;
                s_targetSize = s_jobSize;
                s_targetPixel = s_jobPixel;
                s_restamp = true;
            }
            else
            {
                // A faulted or cancelled raster is only logged; the previous s_target stays in
                // use.
                Plugin.Log.LogError($"[RiversAndLakes] the map water raster failed: {s_job.Exception}");
            }
            s_job = null;
        }

        private static void Forget()
        {
            s_map = null;
            s_biome = null;
            s_mask = null;
            s_height = null;
            s_stamped.Clear();
            s_restamp = true;
        }

        private static void RecordCounts()
        {
            s_heightCount = s_height.updateCount;
            s_maskCount = s_mask.updateCount;
            s_biomeCount = s_biome.updateCount;
        }

        /// <summary>
        /// Binary search, so target must be sorted ascending by Index. Example: indices [3, 7, 12]
        /// and index 7: low 0, high 2, mid 1 hits 7 and returns true.
        /// </summary>
        private static bool Covers(MapWaterRaster.Pixel[] target, int index)
        {
            int low = 0;
            int high = target.Length - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int value = target[mid].Index;
                if (value == index)
                {
                    return true;
                }
                if (value < index)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return false;
        }

        /// <summary>
        /// The raster pixel last drawn at a spot, with the three colours the textures had there
        /// before the first stamp.
        /// </summary>
        private struct Stamp
        {
            public MapWaterRaster.Pixel Pixel;
            public Color Height;
            public Color Mask;
            public Color Biome;
        }

        private static readonly Color LavaColour = new Color(1.00f, 0.38f, 0.08f, 1f);
        private static bool s_registryChanged = true;
        private static bool s_restamp = true;
        /// <summary>
        /// Keyed by the flat pixel index y * size + x.
        /// </summary>
        private static readonly Dictionary<int, Stamp> s_stamped = new Dictionary<int, Stamp>();

        /// <summary>
        /// Works in three phases. First it restores stamped pixels the target no longer covers,
        /// then it stamps new or changed pixels, and finally it uploads and records counts only if
        /// something changed.
        /// </summary>
        private static void Apply(MapWaterRaster.Pixel[] target)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int size = s_map.m_textureSize;
            float pixel = s_map.m_pixelSize;
            int drawn = 0;
            int changed = 0;
            int restored = 0;

            int capacity = 4096;
            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated; the buffer doubles from 4096 as needed.
            int[] restoring = new int[capacity];
            int restoringCount = 0;
            foreach (KeyValuePair<int, Stamp> item in s_stamped)
            {
                if (!Covers(target, item.Key))
                {
                    if (restoringCount == capacity)
                    {
                        capacity += capacity;
                        Array.Resize(ref restoring, capacity);
                    }
                    restoring[restoringCount++] = item.Key;
                }
            }
            for (int point = 0; point < restoringCount; point++)
            {
                Stamp stamp = s_stamped[restoring[point]];
                // Example: size 2048 and index 4100 give x 4, y 2.
                int x = restoring[point] % size;
                int y = restoring[point] / size;
                s_height.SetPixel(x, y, stamp.Height);
                s_mask.SetPixel(x, y, stamp.Mask);
                s_biome.SetPixel(x, y, stamp.Biome);
                s_stamped.Remove(restoring[point]);
                restored++;
            }

            foreach (MapWaterRaster.Pixel pixelData in target)
            {
                int x = pixelData.Index % size;
                int y = pixelData.Index / size;
                Stamp stamp;
                if (s_stamped.TryGetValue(pixelData.Index, out stamp))
                {
                    // The same level and liquid as last time means nothing is written, so applying
                    // an unchanged raster again draws nothing.
                    if (stamp.Pixel.Level == pixelData.Level && stamp.Pixel.Liquid == pixelData.Liquid)
                    {
                        continue;
                    }
                    // The biome is reset to its original first because the water branch below
                    // never writes biome. Without this, a pixel turning from lava to water would
                    // stay orange.
                    s_biome.SetPixel(x, y, stamp.Biome);
                    changed++;
                }
                else
                {
                    // Originals are read before any write to a newly covered pixel.
                    stamp.Height = s_height.GetPixel(x, y);
                    stamp.Mask = s_mask.GetPixel(x, y);
                    stamp.Biome = s_biome.GetPixel(x, y);
                    drawn++;
                }
                stamp.Pixel = pixelData;
                s_stamped[pixelData.Index] = stamp;

                if (pixelData.Liquid == Liquid.Lava)
                {
                    // Lava keeps the land's original height, clears the mask and paints the biome
                    // orange.
                    s_height.SetPixel(x, y, stamp.Height);
                    s_mask.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                    s_biome.SetPixel(x, y, LavaColour);
                }
                else
                {
                    // Uses the saved original height, not the current texel, so restamping a pixel
                    // does not keep lowering it.
                    float natural = stamp.Height.r;
                    // Example: natural 32 and level 35 give depth Clamp(3, 1, 6) = 3 and height
                    // Min(32, 27) = 27. Level 20 gives depth 1 and height 29.
                    float depth = Mathf.Clamp(pixelData.Level - natural, MinDepth, MaxDepth);
                    float height = Mathf.Min(natural, MapSeaLevel - depth);
                    float worldX = MapWaterRaster.CentreOf(x, size, pixel);
                    float worldZ = MapWaterRaster.CentreOf(y, size, pixel);
                    s_height.SetPixel(x, y, new Color(height, 0f, 0f, 0f));
                    // Red, green and alpha of the mask go to 0; blue is 1 only where AshlandsTint
                    // reports the pixel centre as in the Ashlands.
                    s_mask.SetPixel(x, y, new Color(0f, 0f, AshlandsTint.InAshlands(worldX, worldZ) ? 1f : 0f, 0f));
                }
            }

            // With nothing drawn, changed or restored, the textures are not uploaded and nothing
            // is logged.
            if (drawn + changed + restored == 0)
            {
                return;
            }
            s_height.Apply();
            s_mask.Apply();
            s_biome.Apply();
            // Recorded after Apply so these writes are not mistaken for a map rebuild on the next
            // Tick.
            RecordCounts();
            Plugin.Log.LogInfo($"[RiversAndLakes] map water: {s_stamped.Count} pixels ({drawn} new, {changed} changed, "
                + $"{restored} restored) in {watch.ElapsedMilliseconds} ms.");
        }
    }
}
