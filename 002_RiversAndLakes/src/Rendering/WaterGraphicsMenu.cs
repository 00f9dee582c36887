using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace RiversAndLakes.Rendering
{
    // Water quality rows on Valheim's Graphics settings page: a preset row and
    // the Custom rows the preset writes into. The water's settings are separate
    // from the game's own quality settings and never touch them.
    //
    // The rows are clones of the page's quality slider prefab, added after the
    // page builds its dynamic quality settings. The chosen values are saved
    // when Ok is pressed, not while a slider is dragged.
    internal static class WaterGraphicsMenu
    {
        // Row 0 is the preset; rows 1..6 follow WaterQuality.Levels.
        private const int PresetRow = 0;
        // The preset row's Custom entry.
        private const int CustomPreset = (int)WaterQualityPreset.Custom;

        /// <summary>
        /// The order is load-bearing: the row indices 1..6 used by SetLevels, Commit and Get must
        /// match these entries, and every Values list must line up with its enum's numbering.
        /// </summary>
        private static readonly Row[] s_rows =
        {
            new Row { Label = "Water quality",   Values = new[] { "Auto", "Low", "Medium", "High", "Ultra", "Custom" } },
            new Row { Label = "Reflections",     Values = new[] { "Off", "Screen", "Screen + lake mirror" } },
            new Row { Label = "Wave detail",     Values = new[] { "Off", "Low", "Medium", "High" } },
            new Row { Label = "Simulation",      Values = new[] { "Off", "Ripples", "Ripples + flow" } },
            new Row { Label = "Simulation area", Values = new[] { "Small", "Medium", "Large" } },
            new Row { Label = "Caustics",        Values = new[] { "Off", "On" } },
            new Row { Label = "Surface detail",  Values = new[] { "Simple", "Full" } },
        };

        // The group row above the water sliders. Built from a plain row with the
        // slider disabled, every child but the label hidden and the label larger.
        private const string Header = "Rivers and Lakes";
        private const float HeaderFontSize = 20f;
        private const float HeaderHeight = 30f;

        // One settings page at a time, and the Ok hook checks it before it saves
        // anything.
        private static GraphicsSettings s_owner;

        // Applying moves the sliders back to the stored values, and every move
        // resets the preset to Custom - the user's job, not the applier's.
        private static bool s_setting;

        public static void Apply(Harmony harmony)
        {
            try
            {
                var create = AccessTools.Method(typeof(GraphicsSettings), "CreateDynamicGraphicsQualitySettings");
                var ok = AccessTools.Method(typeof(GraphicsSettings), "OnOkAsync");
                var navigation = AccessTools.Method(typeof(GraphicsSettings), "UpdateNavigation");
                if (create == null || ok == null || navigation == null)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] graphics menu: a GraphicsSettings member was not found; the water quality rows are left out ([Graphics] in the config still applies)");
                    return;
                }
                harmony.Patch(create, postfix: new HarmonyMethod(AccessTools.Method(typeof(WaterGraphicsMenu), nameof(CreatePostfix))));
                harmony.Patch(ok, postfix: new HarmonyMethod(AccessTools.Method(typeof(WaterGraphicsMenu), nameof(OkPostfix))));
                harmony.Patch(navigation, postfix: new HarmonyMethod(AccessTools.Method(typeof(WaterGraphicsMenu), nameof(NavigationPostfix))));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] graphics menu: could not hook GraphicsSettings ({e.Message}); the water quality rows are left out ([Graphics] in the config still applies)");
            }
        }

        private static void CreatePostfix(GraphicsSettings __instance)
        {
            try { Build(__instance); }
            catch (Exception e)
            {
                // A failed build leaves no owner, so the Ok and navigation hooks ignore the
                // half-made page.
                s_owner = null;
                Plugin.Log.LogWarning($"[RiversAndLakes] graphics menu: could not add the water quality rows: {e}");
            }
        }

        private static void OkPostfix(GraphicsSettings __instance)
        {
            // Pages other than the one that built the rows are ignored, so they never save the
            // sliders' stale values.
            if (__instance != s_owner || s_owner == null) return;
            try { Commit(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[RiversAndLakes] graphics menu: could not save the water quality: {e}"); }
        }

        private static void Build(GraphicsSettings menu)
        {
            GameObject prefab = menu.m_qualitySliderPrefab;
            // When the config was never bound there is nothing to load or save, so the page stays
            // as it is.
            if (prefab == null || WaterQuality.Preset == null) return;        // Config never bound this session
            Transform parent = prefab.transform.parent;

            // The toggle grid is shrunk to the rows it holds, then the header and
            // the water rows are added below it.
            FitToggleGrid(menu);
            MakeHeader(prefab, parent);

            for (int i = 0; i < s_rows.Length; i++)
            {
                Row row = s_rows[i];
                GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
                go.name = "RiversAndLakes " + row.Label;
                // Sibling order is layout order: each row goes after the header, and they keep the
                // order of s_rows.
                go.transform.SetAsLastSibling();    // below the grid, clear of Valheim's rows

                row.Slider = go.GetComponent<Slider>();
                Transform info = go.transform.Find("Info");
                row.ValueText = info != null ? info.Find("Value")?.GetComponent<TMP_Text>() : null;
                // The prefab's warning has nothing to say about the water rows.
                if (info != null) info.Find("Warning")?.gameObject.SetActive(false);

                var label = go.transform.Find("Label")?.GetComponent<TMP_Text>();
                if (row.Slider == null || label == null)
                {
                    // A menu without the prefab's parts offers no half-built rows.
                    UnityEngine.Object.Destroy(go);
                    // The throw ends the build before s_owner is set, and CreatePostfix logs it;
                    // rows already added stay on the page.
                    throw new InvalidOperationException("the quality slider prefab has no Slider or Label");
                }
                label.text = row.Label;

                // Off the prefab: the game routes its own sliders to its own
                // handlers, and none of those answers to a WaterQuality knob.
                // Every persistent listener is disarmed as well as removed.
                for (int c = 0; c < row.Slider.onValueChanged.GetPersistentEventCount(); c++)
                    row.Slider.onValueChanged.SetPersistentListenerState(c, UnityEngine.Events.UnityEventCallState.Off);
                row.Slider.onValueChanged.RemoveAllListeners();
                row.Slider.wholeNumbers = true;
                row.Slider.minValue = 0;
                row.Slider.maxValue = row.Values.Length - 1;
                // The index is copied into a fresh local so each closure keeps its own row.
                int which = i;
                row.Slider.onValueChanged.AddListener(_ => OnMoved(which));

                // Only now, every element configured.
                go.SetActive(true);
            }

            s_owner = menu;
            // Load runs after the listeners are attached and after s_owner is set; Set holds
            // s_setting, so loading never flips the preset to Custom.
            Load();
            Resize(menu);
        }

        private static void FitToggleGrid(GraphicsSettings menu)
        {
            GridLayoutGroup grid = menu.m_toggleGridLayoutGroup;
            if (grid == null || grid.constraint != GridLayoutGroup.Constraint.FixedColumnCount ||
                grid.constraintCount < 1)
                return;
            int held = 0;
            foreach (Transform child in grid.transform)
                if (child.gameObject.activeSelf) held++;
            if (held == 0) return;
            // Ceiling division. For example, 7 active toggles in 3 columns give 3 rows.
            int rows = (held + grid.constraintCount - 1) / grid.constraintCount;
            float height = grid.padding.vertical + rows * grid.cellSize.y + (rows - 1) * grid.spacing.y;
            RectTransform gridRect = (RectTransform)grid.transform;
            // The grid only ever shrinks here, so content larger than the computed height is never
            // clipped.
            if (height < gridRect.rect.height)
                gridRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        // A plain value row stripped to its label: the slider is disabled and
        // every other child is hidden.
        private static void MakeHeader(GameObject prefab, Transform parent)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
            go.name = "RiversAndLakes Header";
            go.transform.SetAsLastSibling();

            Slider slider = go.GetComponent<Slider>();
            if (slider != null) { slider.interactable = false; slider.enabled = false; }

            TMP_Text text = null;
            foreach (Transform child in go.transform)
            {
                if (child.name == "Label") text = child.GetComponent<TMP_Text>();
                else child.gameObject.SetActive(false);
            }
            if (text != null)
            {
                text.text = Header;
                text.fontSize = HeaderFontSize;
                // The header has a fixed height, so the larger text must stay on one line.
                text.textWrappingMode = TextWrappingModes.NoWrap;   // one line, and nothing to reflow
            }

            RectTransform rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, HeaderHeight);
            go.SetActive(true);
        }

        // Links the water rows into the page's gamepad navigation: the page's
        // own controls that led down to nowhere or to the Back and Ok buttons
        // lead to the first water row, the rows chain to each other and down to
        // Back, and Back and Ok lead up to the last row.
        private static void NavigationPostfix(GraphicsSettings __instance, Button backButton, Button okButton)
        {
            if (__instance != s_owner || s_owner == null) return;
            try
            {
                Selectable first = s_rows[0].Slider;
                Selectable last = s_rows[s_rows.Length - 1].Slider;

                Selectable reset = null;
                // reset ends as the last control in the page's chain, which becomes the first
                // water row's Up target; with no controls it stays null.
                foreach (Selectable prev in VanillaChain(__instance))
                {
                    reset = prev;
                    Navigation nav = prev.navigation;
                    if (nav.mode != Navigation.Mode.Explicit) continue;
                    // Links that already lead somewhere other than Back or Ok are kept; only dead
                    // ends and links to the buttons are redirected.
                    if (nav.selectOnDown != null && nav.selectOnDown != backButton && nav.selectOnDown != okButton) continue;
                    nav.selectOnDown = first;
                    prev.navigation = nav;
                }

                for (int i = 0; i < s_rows.Length; i++)
                {
                    Navigation nav = s_rows[i].Slider.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.selectOnUp = i > 0 ? s_rows[i - 1].Slider : reset;
                    nav.selectOnDown = i + 1 < s_rows.Length ? s_rows[i + 1].Slider : backButton;
                    s_rows[i].Slider.navigation = nav;
                }

                foreach (Button button in new[] { backButton, okButton })
                {
                    if (button == null) continue;
                    Navigation nav = button.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.selectOnUp = last;
                    button.navigation = nav;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] graphics menu: could not chain the water rows for the gamepad: {e.Message}");
            }
        }

        // The page's own dynamic quality controls, sliders first, then toggles;
        // only the active and enabled ones.
        private static IEnumerable<Selectable> VanillaChain(GraphicsSettings menu)
        {
            foreach (Slider slider in menu.m_dynamicQualitySliders)
                if (slider != null && slider.isActiveAndEnabled) yield return slider;
            foreach (Toggle toggle in menu.m_dynamicQualityToggles)
                if (toggle != null && toggle.isActiveAndEnabled) yield return toggle;
        }

        // The list root is sized to hold all its active children, so the added
        // rows fit in it.
        private static void Resize(GraphicsSettings menu)
        {
            RectTransform root = menu.m_listRoot;
            if (root == null) return;
            float spacing = menu.m_verticalLayoutGroup != null ? menu.m_verticalLayoutGroup.spacing : 0f;
            float height = 0f;
            for (int i = 0; i < root.childCount; i++)
            {
                if (!(root.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                // Spacing is added after every child, the last one included. For example, 3
                // children of 40 with spacing 5 give 135.
                height += child.rect.height + spacing;
            }
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private static void Load()
        {
            Set(PresetRow, (int)WaterQuality.Preset.Value);
            SetLevels(new WaterQuality.Levels
            {
                Reflections = WaterQuality.Reflections.Value,
                WaveDetail = WaterQuality.WaveDetail.Value,
                Simulation = WaterQuality.Simulation.Value,
                SimulationArea = WaterQuality.SimulationArea.Value,
                Caustics = WaterQuality.CausticsOn.Value,
                SurfaceDetail = WaterQuality.SurfaceDetail.Value,
            });
        }

        private static void SetLevels(WaterQuality.Levels levels)
        {
            Set(1, (int)levels.Reflections);
            Set(2, (int)levels.WaveDetail);
            Set(3, (int)levels.Simulation);
            Set(4, (int)levels.SimulationArea);
            Set(5, levels.Caustics ? 1 : 0);
            Set(6, (int)levels.SurfaceDetail);
        }

        private static void Set(int row, int value)
        {
            Row r = s_rows[row];
            bool wasSetting = s_setting;
            s_setting = true;
            // SetValueWithoutNotify raises no event, so OnMoved is not called; the flag still
            // covers any path that does notify. The previous value is restored so nested calls
            // keep the outer state.
            try { r.Slider.SetValueWithoutNotify(Mathf.Clamp(value, 0, r.Values.Length - 1)); }
            finally { s_setting = wasSetting; }
            // The label is refreshed by hand because no change event fires.
            Show(row);
        }

        private static int Get(int row) => Mathf.RoundToInt(s_rows[row].Slider.value);

        private static void Show(int row)
        {
            Row r = s_rows[row];
            if (r.ValueText == null) return;
            int value = Mathf.Clamp(Get(row), 0, r.Values.Length - 1);
            // Auto names the tier it resolves to, so the player can see what Auto means on this
            // machine.
            if (row == PresetRow && value == 0)
                r.ValueText.text = $"Auto ({WaterQuality.AutoTier})";
            else
                r.ValueText.text = r.Values[value];
        }

        private static void OnMoved(int row)
        {
            Show(row);
            // Moves made by the code show the new value, but they must not cascade into a preset
            // change.
            if (s_setting) return;
            if (row == PresetRow)
            {
                // A preset other than Custom fills the rows with its levels;
                // Auto uses the tier picked for the hardware.
                var preset = (WaterQualityPreset)Get(PresetRow);
                // SetLevels runs under s_setting, so filling the rows does not bounce the preset
                // back to Custom.
                if (preset != WaterQualityPreset.Custom) SetLevels(WaterQuality.Tier(preset == WaterQualityPreset.Auto ? WaterQuality.AutoTier : preset));
            }
            else if (Get(PresetRow) != CustomPreset)
            {
                // Editing any level row by hand means the rows no longer match a preset.
                Set(PresetRow, CustomPreset);
            }
        }

        // Stores the chosen preset, and the rows as well when it is Custom.
        private static void Commit()
        {
            var preset = (WaterQualityPreset)Get(PresetRow);
            if (preset != WaterQualityPreset.Custom)
            {
                // A named preset stores only the preset; the Custom rows keep their earlier values
                // for when Custom is picked again.
                WaterQuality.Preset.Value = preset;
                return;
            }

            // The rows only write while Custom is chosen. Every row is offered
            // from its own legal values.
            WaterQuality.Preset.Value = WaterQualityPreset.Custom;
            // The casts rely on the slider ranges, which are clamped to each row's Values length,
            // matching each enum's range.
            WaterQuality.SetRows(new WaterQuality.Levels
            {
                Reflections = (WaterReflections)Get(1),
                WaveDetail = (WaterWaveDetail)Get(2),
                Simulation = (WaterSimulation)Get(3),
                SimulationArea = (WaterSimulationArea)Get(4),
                Caustics = Get(5) == 1,
                SurfaceDetail = (WaterSurfaceDetail)Get(6),
            });
        }

        private sealed class Row
        {
            public string Label;
            public string[] Values;
            public Slider Slider;
            public TMP_Text ValueText;
        }
    }
}
