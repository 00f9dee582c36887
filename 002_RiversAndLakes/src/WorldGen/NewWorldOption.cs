using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RiversAndLakes.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RiversAndLakes.WorldGen;

/// <summary>
/// Offers the new-world dialog's "Rivers and Lakes" option: a row below the seed
/// field, made from a copy of one of the game's own drop-downs, labelled and filled
/// with the installed water generators followed by "None". The choice is written to
/// a pending file named after the world, which TakePending reads when the world
/// first loads.
/// </summary>
internal static class NewWorldOption
{
    /// <summary>The label; ASCII, outside the game's own translation keys.</summary>
    const string Caption = "Rivers and Lakes";

    /// <summary>The last item of the drop-down.</summary>
    const string NoneName = "None";

    /// <summary>The height of the added row.</summary>
    const float RowHeight = 32f;

    /// <summary>The row's distance below the seed field's bottom edge.</summary>
    const float RowGap = 8f;

    static RectTransform s_row;

    /// <summary>The drop-down the player picks the generator with; null until the dialog is built.</summary>
    static TMP_Dropdown s_dropdown;

    /// <summary>
    /// Set once and never cleared: the row is not built again after a failure.
    /// </summary>
    static bool s_failed;

    /// <summary>
    /// Children of the dialog's panel that existed right after the game's own
    /// Awake had run, before other patches could add to it; what is not in here
    /// counts as another mod's.
    /// </summary>
    static HashSet<int> s_vanillaChildren;

    /// <summary>
    /// The generator ids, position-for-position with the drop-down's entries;
    /// "None" holds the place one past the last.
    /// </summary>
    static readonly List<string> s_choices = new();

    /// <summary>Done once at plugin start, after the generators are registered.</summary>
    internal static void Apply(Harmony harmony)
    {
        try
        {
            MethodInfo onOpen = AccessTools.Method(typeof(FejdStartup), "OnWorldNew");
            MethodInfo onDone = AccessTools.Method(typeof(FejdStartup), "OnNewWorldDone", new[] { typeof(bool) });
            // Both methods are required; if either is missing, nothing is patched.
            if (onOpen == null || onDone == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] worldgen: vanilla's new-world dialog changed; its rivers-and-lakes option is not offered");
                return;
            }

            // Records the panel's own children before other patches add to it.
            MethodInfo awake = AccessTools.Method(typeof(FejdStartup), "Awake");
            // Without Awake no snapshot is taken, so every graphic counts as the game's own and no
            // text is skipped as another mod's.
            if (awake != null)
            {
                harmony.Patch(awake, null, new HarmonyMethod(typeof(NewWorldOption), nameof(AfterAwake)) { priority = Priority.First });
            }
            harmony.Patch(onOpen, postfix: new HarmonyMethod(typeof(NewWorldOption), nameof(AfterOpen)));
            harmony.Patch(onDone, new HarmonyMethod(typeof(NewWorldOption), nameof(BeforeDone)), new HarmonyMethod(typeof(NewWorldOption), nameof(AfterDone)));
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: the new-world dialog's option could not be added: " + error.Message);
        }
    }

    static void AfterAwake(FejdStartup __instance)
    {
        try
        {
            // Cleared first so a failed lookup leaves no ids behind from an earlier dialog.
            s_vanillaChildren = null;
            RectTransform seed = SeedField(__instance);
            if (seed == null || seed.parent == null)
            {
                return;
            }
            s_vanillaChildren = new HashSet<int>();
            for (int i = 0; i < seed.parent.childCount; i++)
            {
                s_vanillaChildren.Add(seed.parent.GetChild(i).gameObject.GetInstanceID());
            }
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>Builds the row the first time, refills its drop-down and places it below the seed field.</summary>
    static void AfterOpen(FejdStartup __instance)
    {
        try
        {
            RectTransform row = Ensure(__instance);
            if (row == null)
            {
                return;
            }
            // Refilled on every open, so positions in s_choices always match the entries currently
            // shown.
            Fill(s_dropdown);

            RectTransform seed = SeedField(__instance);
            if (seed != null)
            {
                Place(row, seed);
            }
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>
    /// One entry per installed generator, in registry order, then "None"; the
    /// drop-down opens on the "default" generator, or on "None" if there is none.
    /// </summary>
    static void Fill(TMP_Dropdown dropdown)
    {
        s_choices.Clear();
        var titles = new List<string>();
        int current = -1;
        foreach (WaterGeneratorRegistry.Entry generator in WaterGeneratorRegistry.All)
        {
            if (generator.Id == WaterGeneratorRegistry.DefaultId)
            {
                current = s_choices.Count;
            }
            s_choices.Add(generator.Id);
            titles.Add(generator.DisplayName);
        }
        titles.Add(NoneName);
        dropdown.ClearOptions();
        dropdown.AddOptions(titles);
        // One past the last generator is "None", so with no "default" generator the drop-down
        // opens on "None".
        dropdown.SetValueWithoutNotify(current >= 0 ? current : s_choices.Count);
        dropdown.RefreshShownValue();
    }

    /// <summary>The world before the dialog's click is handled.</summary>
    static void BeforeDone(FejdStartup __instance, out World __state) => __state = __instance.m_world;

    /// <summary>
    /// Once a new world has been made, records its generator choice for when it
    /// first loads; with "None" picked, any pending choice under its name is deleted.
    /// </summary>
    static void AfterDone(FejdStartup __instance, World __state)
    {
        try
        {
            World world = __instance.m_world;
            // The click made no new world if the world is unchanged.
            if (s_dropdown == null || world == null || world == __state)
            {
                return;
            }

            int index = s_dropdown.value;
            // Picking "None" (index equal to s_choices.Count) deletes any leftover choice stored
            // under the same name and uid.
            if (index < 0 || index >= s_choices.Count)
            {
                Forget(world.m_name, world.m_uid);
                return;
            }

            // The mode, the seed and the generator id, one per line.
            string path = PendingPath(world.m_name, world.m_uid);
            // Creates the folders on the first write and does nothing when they exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // TakePending reads only the first and third lines; the seed line is not read back.
            File.WriteAllText(path, WorldGenMode.Generated + "\n" + world.m_seedName + "\n" + s_choices[index] + "\n");
            Plugin.Log.LogInfo($"[RiversAndLakes] worldgen: new world '{world.m_name}' will generate rivers and lakes ({s_choices[index]}) when it first loads");
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: could not record the new world's choice: " + error.Message);
        }
    }

    /// <summary>
    /// Reads the world's pending mode and generator id; "default" where the file
    /// names no valid id. An unreadable mode deletes the file and yields false.
    /// </summary>
    internal static bool TakePending(string world, long uid, out WorldGenMode mode, out string generator)
    {
        mode = WorldGenMode.Default;
        generator = WaterGeneratorRegistry.DefaultId;
        if (string.IsNullOrEmpty(world))
        {
            return false;
        }

        string path = PendingPath(world, uid);
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(path);
            string value = lines.Length > 0 ? lines[0].Trim() : string.Empty;
            // Enum.TryParse also accepts numbers, so IsDefined rejects values outside the enum.
            // Default is refused as well.
            if (!Enum.TryParse(value, out mode) || mode == WorldGenMode.Default || !Enum.IsDefined(typeof(WorldGenMode), mode))
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] worldgen: ignored an unreadable pending choice for '{world}' ({value})");
                File.Delete(path);
                mode = WorldGenMode.Default;
                return false;
            }
            // An empty or missing third line falls back to "default" silently.
            string named = lines.Length > 2 ? lines[2].Trim() : string.Empty;
            if (IsId(named))
            {
                generator = named;
            }
            else if (named.Length > 0)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] worldgen: the pending choice for '{world}' names no generator ({named}); the default generator");
            }
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] worldgen: could not read the pending choice for '{world}': {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// 1 to 32 characters, made of lowercase ASCII letters, digits, '_' and '-'.
    /// </summary>
    static bool IsId(string id) =>
        id.Length >= 1 && id.Length <= 32 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');

    /// <summary>Deletes a world's pending choice without reading it.</summary>
    internal static void Forget(string world, long uid)
    {
        if (string.IsNullOrEmpty(world))
        {
            return;
        }
        try
        {
            string path = PendingPath(world, uid);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }

    static string PendingPath(string world, long uid)
    {
        var safe = new System.Text.StringBuilder();
        foreach (char c in world)
        {
            // Anything but letters, digits, '-' and '_' becomes '_', so a name can add no path
            // separator. The uid keeps apart worlds whose names clean up to the same text, for
            // example "My World" with uid 42 becomes "My_World-42.choice".
            safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return Path.Combine(Paths.BepInExRootPath, "RiversAndLakes", "worldgen", "pending", safe + "-" + uid.ToString(CultureInfo.InvariantCulture) + ".choice");
    }

    /// <summary>The seed field of the dialog; null if the dialog has none.</summary>
    static RectTransform SeedField(FejdStartup startup) =>
        AccessTools.Field(typeof(FejdStartup), "m_newWorldSeed")?.GetValue(startup) is Component seed && seed != null ? seed.transform as RectTransform : null;

    /// <summary>
    /// A complete drop-down of the game's own, taken from the settings prefab:
    /// its template, caption and item text all lie inside it.
    /// </summary>
    static TMP_Dropdown GameDropdown(FejdStartup startup)
    {
        GameObject popup = startup.m_settingsPrefab;
        if (popup == null)
        {
            return null;
        }
        foreach (TMP_Dropdown candidate in popup.GetComponentsInChildren<TMP_Dropdown>(true))
        {
            // Template, caption and item text must all lie inside the drop-down, so that the
            // copy's references point into the copy itself.
            if (candidate != null && candidate.template != null && candidate.captionText != null && candidate.itemText != null &&
                candidate.template.IsChildOf(candidate.transform) && candidate.captionText.transform.IsChildOf(candidate.transform) && candidate.itemText.transform.IsChildOf(candidate.template))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the row once: a copy of the game's drop-down and a label, made under
    /// an inactive holder so the copies stay inert while they are set up, then
    /// moved into the dialog right after the seed field.
    /// </summary>
    static RectTransform Ensure(FejdStartup startup)
    {
        // Unity reports destroyed objects as null, so a row lost with an earlier dialog is built
        // again.
        if (s_row != null && s_dropdown != null)
        {
            return s_row;
        }
        // Once Ensure or Fail has given up, the row is never built again in this session.
        if (s_failed)
        {
            return null;
        }

        RectTransform seed = SeedField(startup);
        TMP_Dropdown source = GameDropdown(startup);
        if (seed == null || seed.parent is not RectTransform parent || source == null)
        {
            s_failed = true;
            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: the new-world dialog has no seed field or the game no dropdown to copy; its option is not offered");
            return null;
        }

        // Copies made under an inactive holder run none of their scripts until the row is moved
        // into the active panel.
        var holder = new GameObject("RiversAndLakesHolder", typeof(RectTransform));
        holder.SetActive(false);
        holder.transform.SetParent(parent, false);
        try
        {
            var row = (RectTransform)new GameObject("RiversAndLakesGenerator", typeof(RectTransform)).transform;
            row.gameObject.layer = parent.gameObject.layer;
            row.SetParent(holder.transform, false);
            // Gives the row its height when the panel is a layout group.
            var sizing = row.gameObject.AddComponent<LayoutElement>();
            sizing.minHeight = RowHeight;
            sizing.preferredHeight = RowHeight;

            GameObject copy = Object.Instantiate(source.gameObject, row, false);
            copy.name = "Generator";
            // The drop-down in the prefab may itself be inactive; it is marked active so it shows
            // once it leaves the holder.
            copy.SetActive(true);
            // The game's own scripts are removed from the copy while it is still inactive.
            Strip(copy);
            var dropdown = copy.GetComponent<TMP_Dropdown>();
            DropTitles(dropdown);
            // A fresh event drops the listeners the copy carried over from the game's drop-down.
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dropdown.interactable = true;
            var crect = (RectTransform)copy.transform;
            crect.anchorMin = Vector2.zero;
            crect.anchorMax = Vector2.one;
            crect.pivot = new Vector2(0.5f, 0.5f);
            crect.offsetMin = Vector2.zero;
            crect.offsetMax = Vector2.zero;
            crect.localScale = Vector3.one;
            RectTransform caption = dropdown.captionText.rectTransform;
            caption.anchorMin = Vector2.zero;
            caption.anchorMax = Vector2.one;
            caption.offsetMin = new Vector2(10f, 3f);
            caption.offsetMax = new Vector2(-10f, -3f);

            MakeLabel(startup, seed, row, dropdown);

            Navigate(seed, dropdown);

            // Moving the row under the active panel activates the copies, after all scripts and
            // texts have been removed.
            row.SetParent(parent, false);
            row.SetSiblingIndex(seed.GetSiblingIndex() + 1);

            s_row = row;
            s_dropdown = dropdown;
            return row;
        }
        finally
        {
            // On success the row has already left the holder; on an exception the half-built row
            // is destroyed along with it.
            Object.Destroy(holder);
        }
    }

    /// <summary>
    /// Removes every behaviour of a copy except those of Unity, TMPro and the
    /// game's GUI framework, and its button sounds.
    /// </summary>
    static void Strip(GameObject copy)
    {
        foreach (MonoBehaviour component in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (component == null)
            {
                continue;
            }
            Type type = component.GetType();
            string space = type.Namespace ?? string.Empty;
            if (space.StartsWith("UnityEngine", StringComparison.Ordinal) || space.StartsWith("TMPro", StringComparison.Ordinal) || space == "GUIFramework" || type.Name == "ButtonSfx")
            {
                continue;
            }
            // Removal is immediate so the scripts are gone before the copy becomes active.
            // Components whose script could not load appear as null and are skipped above.
            Object.DestroyImmediate(component);
        }
    }

    /// <summary>
    /// Removes every text of the copied drop-down other than its caption and what
    /// lies inside its template, such as a title the original carried.
    /// </summary>
    static void DropTitles(TMP_Dropdown dropdown)
    {
        foreach (TMP_Text candidate in dropdown.GetComponentsInChildren<TMP_Text>(true))
        {
            if (candidate != null && candidate != dropdown.captionText && !candidate.transform.IsChildOf(dropdown.template))
            {
                // The array is a snapshot, so texts under an already destroyed object come back as
                // null and are skipped.
                Object.DestroyImmediate(candidate.gameObject);
            }
        }
    }

    /// <summary>
    /// The row's label: a copy of the seed field's own label, sized and offset as
    /// that one is, or, where there is none, a copy of the drop-down's caption
    /// placed left of the field in the dialog's toggle colour.
    /// </summary>
    static void MakeLabel(FejdStartup startup, RectTransform seed, RectTransform row, TMP_Dropdown dropdown)
    {
        var parent = (RectTransform)seed.parent;
        Rect seedRect = LocalRect(parent, seed);
        TMP_Text source = SeedLabel(parent, seedRect);
        Vector2 size;
        float offset;
        if (source != null)
        {
            Rect sourceRect = LocalRect(parent, source.rectTransform);
            size = sourceRect.size;
            // The label keeps its horizontal distance from the field's centre. A label centred at
            // -150 beside a field centred at 50 gives an offset of -200.
            offset = sourceRect.center.x - seedRect.center.x;
        }
        else
        {
            size = new Vector2(120f, RowHeight);
            // Without a label, one 120 wide is placed with its right edge 12 left of the field. A
            // field 200 wide gives -100 - 12 - 60 = -172.
            offset = -seedRect.width * 0.5f - 12f - size.x * 0.5f;
        }

        GameObject copy = Object.Instantiate((source != null ? source : dropdown.captionText).gameObject, row, false);
        copy.name = "Label";
        copy.SetActive(true);
        Strip(copy);
        var label = copy.GetComponent<TMP_Text>();
        label.text = Caption;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        if (source == null)
        {
            label.color = startup.m_toggleColor;
            label.horizontalAlignment = HorizontalAlignmentOptions.Right;
        }
        // Autosizing capped at the copied size means the text only ever shrinks.
        if (!label.enableAutoSizing)
        {
            label.fontSizeMax = label.fontSize;
            label.enableAutoSizing = true;
        }
        // Lets the caption shrink to fit the label's width.
        label.fontSizeMin = Math.Min(label.fontSizeMin, 10f);
        RectTransform r = label.rectTransform;
        r.anchorMin = new Vector2(0.5f, 0.5f);
        r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.localScale = Vector3.one;
        r.sizeDelta = size;
        r.anchoredPosition = new Vector2(offset, 0f);
    }

    /// <summary>
    /// The seed field's label: the nearest active text of the game's own on the
    /// field's height that ends left of the field (or overlaps it by at most a few
    /// units); other mods' texts are skipped.
    /// </summary>
    static TMP_Text SeedLabel(RectTransform parent, Rect seedRect)
    {
        TMP_Text best = null;
        float bestGap = float.MaxValue;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.GetComponent<TMP_Text>() is not { } text || !child.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Without a snapshot, every text is considered.
            if (s_vanillaChildren != null && !s_vanillaChildren.Contains(child.gameObject.GetInstanceID()))
            {
                continue;
            }
            Rect rect = LocalRect(parent, text.rectTransform);
            // Its centre must lie within the field's height, and it may overlap the field by up to
            // 4. The smallest gap wins, and on a tie the first one is kept.
            float gap = seedRect.xMin - rect.xMax;
            if (rect.center.y < seedRect.yMin || rect.center.y > seedRect.yMax || gap < -4f || gap >= bestGap)
            {
                continue;
            }
            best = text;
            bestGap = gap;
        }
        return best;
    }

    /// <summary>
    /// Where the seed field uses explicit navigation, puts the drop-down between
    /// it and whatever came below it: up of the drop-down is the seed field, down
    /// of the seed field is the drop-down, and controls whose up was the seed field
    /// now go up to the drop-down. Otherwise the drop-down gets no navigation.
    /// </summary>
    static void Navigate(RectTransform seed, TMP_Dropdown dropdown)
    {
        if (seed.GetComponent<Selectable>() is not { } field || field.navigation.mode != Navigation.Mode.Explicit)
        {
            dropdown.navigation = new Navigation { mode = Navigation.Mode.None };
            return;
        }
        // Navigation is a struct, so every change has to be assigned back to its owner.
        Navigation original = field.navigation;
        // The drop-down inherits whatever the seed field used to go down to.
        dropdown.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = field, selectOnDown = original.selectOnDown };
        foreach (Selectable selectable in seed.parent.GetComponentsInChildren<Selectable>(true))
        {
            if (selectable == field || selectable == dropdown || selectable.transform.IsChildOf(dropdown.transform))
            {
                continue;
            }
            Navigation navigation = selectable.navigation;
            if (navigation.mode == Navigation.Mode.Explicit && navigation.selectOnUp == field)
            {
                navigation.selectOnUp = dropdown;
                selectable.navigation = navigation;
            }
        }
        original.selectOnDown = dropdown;
        field.navigation = original;
    }

    /// <summary>
    /// Puts the row under the seed field. Where it overlaps another mod's controls
    /// it moves to the nearest free spot inside the panel; failing that the panel
    /// is made taller once and the row placed again.
    /// </summary>
    static void Place(RectTransform rect, RectTransform seed, bool mayGrow = true)
    {
        // Inside a layout group, the group places the row by its sibling index and LayoutElement
        // height instead.
        if (seed.parent is not RectTransform parent || parent.GetComponent<LayoutGroup>() != null)
        {
            return;
        }
        rect.anchorMin = seed.anchorMin;
        rect.anchorMax = seed.anchorMax;
        rect.pivot = new Vector2(seed.pivot.x, 1f);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, seed.rect.width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RowHeight);
        // With the row's pivot at its top edge, this puts the row's top RowGap below the seed
        // field's bottom edge. For example, a field 40 high with pivot y 0.5 at y 100 has its
        // bottom at 80, so the row's top sits at 72.
        Vector2 home = seed.anchoredPosition + new Vector2(0f, -seed.rect.height * (1f - seed.pivot.y) - RowGap);
        rect.anchoredPosition = home;

        Rect panel = LocalRect(parent, parent);
        // Visible graphics of the panel, split into other mods' and the game's own.
        var foreign = new List<Rect>();
        var vanilla = new List<Rect>();
        foreach (Graphic graphic in parent.GetComponentsInChildren<Graphic>(false))
        {
            if (graphic.transform == parent || graphic.transform.IsChildOf(rect))
            {
                continue;
            }
            Rect other = LocalRect(parent, graphic.rectTransform);
            if (graphic.color.a < 0.01f || other.width <= 0f || other.height <= 0f)
            {
                continue;
            }
            // Graphics covering at least 60% of the panel both ways count as backgrounds;
            // otherwise every spot would collide. In a 400 by 300 panel, a 250 by 190 image is
            // skipped.
            if (other.width >= panel.width * 0.6f && other.height >= panel.height * 0.6f)
            {
                continue;
            }
            // Judged by the panel's child it hangs under.
            Transform top = graphic.transform;
            // The snapshot holds only the panel's direct children, so each graphic is judged by
            // the direct child it hangs under.
            for (; top.parent != null && top.parent != parent; top = top.parent) { }
            (s_vanillaChildren != null && !s_vanillaChildren.Contains(top.gameObject.GetInstanceID()) ? foreign : vanilla).Add(other);
        }
        // The footprint is the union of the row's visible graphics, which includes the label left
        // of the field. The row rect is used only when it draws nothing.
        Rect drawn = Footprint(parent, rect);

        // Overlapping only the game's own controls leaves the row at home.
        bool hits = Hits(drawn, foreign);
        if (!hits)
        {
            return;
        }

        // Candidate tops just above and below every control, nearest to the row first.
        var tops = new List<float>();
        foreach (List<Rect> blockers in new[] { foreign, vanilla })
        {
            foreach (Rect blocker in blockers)
            {
                // Two tops per control are considered: one leaves the row's top 6 below the
                // control, the other leaves the row's bottom 6 above it.
                tops.Add(blocker.yMin - 6f);
                tops.Add(blocker.yMax + 6f + drawn.height);
            }
        }
        // Nearest to the row's current top first, so the smallest move that fits wins.
        tops.Sort((a, b) => Math.Abs(a - drawn.yMax).CompareTo(Math.Abs(b - drawn.yMax)));

        // Any stops at the first fitting top, and setting the position is its side effect. With
        // respectVanilla false, only other mods' controls are avoided.
        bool beside(bool respectVanilla) => tops.Any(top =>
        {
            Rect wanted = new Rect(drawn.xMin, top - drawn.height, drawn.width, drawn.height);
            if (wanted.yMin < panel.yMin || wanted.yMax > panel.yMax || Hits(wanted, foreign) || (respectVanilla && Hits(wanted, vanilla)))
            {
                return false;
            }
            // Drawn was measured with the row at home, so this shifts home by the distance between
            // the chosen top and the measured top.
            rect.anchoredPosition = home + new Vector2(0f, top - drawn.yMax);
            Plugin.Log.LogInfo($"[RiversAndLakes] worldgen: moved the new-world option {top - drawn.yMax:0} units clear of another mod's controls");
            return true;
        });

        if (beside(true))
        {
            return;
        }

        // Foreign is never empty here, because the row only moves after hitting a foreign control.
        // The row is tried 6 under the lowest one; shortfall is how far its bottom would then
        // reach past the panel's bottom, plus a 6 margin. For example, a panel bottom of -150,
        // below = -130 and height 32 give -150 - (-162) + 6 = 18.
        float below = foreign.Min(r => r.yMin) - 6f;
        float shortfall = panel.yMin - (below - drawn.height) + 6f;
        foreach (Rect other in vanilla)
        {
            // Game controls centred under that line move down with Grow. One that reaches into the
            // row's band raises the growth until its top lands 6 under the row.
            if (other.center.y < below && other.yMax > below - drawn.height - 6f)
            {
                shortfall = Math.Max(shortfall, other.yMax - (below - drawn.height) + 6f);
            }
        }
        // The panel grows at most once, since the second pass runs with mayGrow false and then has
        // to place the row without growing.
        if (mayGrow && shortfall > 0f && Grow(parent, rect, shortfall, below))
        {
            Plugin.Log.LogInfo($"[RiversAndLakes] worldgen: made the new-world dialog {shortfall:0} units taller for the option");
            Place(rect, seed, mayGrow: false);
            return;
        }
        // Last resort: the game's own controls are ignored and only other mods' ones are avoided.
        if (!beside(false))
        {
            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: no free spot in the new-world dialog beside another mod's controls; the option overlaps them");
        }
    }

    static Rect Footprint(RectTransform parent, RectTransform rect)
    {
        Rect footprint = LocalRect(parent, rect);
        bool any = false;
        foreach (Graphic graphic in rect.GetComponentsInChildren<Graphic>(false))
        {
            Rect sub = LocalRect(parent, graphic.rectTransform);
            footprint = any ? Rect.MinMaxRect(Math.Min(footprint.xMin, sub.xMin), Math.Min(footprint.yMin, sub.yMin), Math.Max(footprint.xMax, sub.xMax), Math.Max(footprint.yMax, sub.yMax)) : sub;
            any = true;
        }
        return footprint;
    }

    /// <summary>
    /// Makes the panel taller downward by the needed amount, provided it holds a
    /// vertically stretched background image. Its fixed-height rows keep their
    /// place on screen, except those whose centre lies below the given line, which
    /// move down by the same amount.
    /// </summary>
    static bool Grow(RectTransform parent, RectTransform skip, float need, float belowY)
    {
        bool looksLikeRoot = false;
        for (int i = 0; i < parent.childCount && !looksLikeRoot; i++)
        {
            // Growing is allowed only if a child image with a sprite stretches over the panel's
            // full height, so that the background grows with it.
            looksLikeRoot = parent.GetChild(i) is RectTransform { } r && r.GetComponent<Image>() is { sprite: not null } && r.anchorMin.y == 0f && r.anchorMax.y == 1f;
        }
        if (!looksLikeRoot)
        {
            return false;
        }

        var below = new List<RectTransform>();
        var tops = new List<float>();
        var kept = new List<bool>();
        var corners = new Vector3[4];
        for (int i = 0; i < parent.childCount; i++)
        {
            // Only fixed-height children are moved, since vertically stretched ones follow the
            // panel's new size on their own. The row is skipped because it is placed again
            // afterwards.
            if (parent.GetChild(i) is not RectTransform row || !row.gameObject.activeInHierarchy || row.anchorMin.y != row.anchorMax.y || row == skip)
            {
                continue;
            }
            row.GetWorldCorners(corners);
            below.Add(row);
            tops.Add(corners[1].y);
            kept.Add(parent.InverseTransformPoint((corners[0] + corners[2]) * 0.5f).y < belowY);
        }

        // The height grows by need. The vertical position drops by need * (1 - pivot y), so the
        // top edge stays put and all growth goes downward. With pivot y 0.5 and need 20, the panel
        // moves down 10.
        parent.sizeDelta += new Vector2(0f, need);
        parent.anchoredPosition -= new Vector2(0f, need * (1f - parent.pivot.y));
        // Need is in the panel's local units, while the rows are moved in world space, so it is
        // scaled by the panel's world scale.
        float scale = parent.lossyScale.y;
        for (int i = 0; i < below.Count; i++)
        {
            below[i].GetWorldCorners(corners);
            float target = tops[i] - (kept[i] ? need * scale : 0f);
            // Each row gets back the world top it had before the resize, and rows centred under
            // the line go down by need.
            below[i].position += new Vector3(0f, target - corners[1].y, 0f);
        }
        return true;
    }

    static bool Hits(Rect wanted, List<Rect> drawn)
    {
        foreach (Rect other in drawn)
        {
            if (wanted.Overlaps(other))
            {
                return true;
            }
        }
        return false;
    }

    static Rect LocalRect(RectTransform parent, RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Corners 0 and 2 are opposite corners; taking min and max keeps the rect valid under a
        // flipped scale.
        Vector3 a = parent.InverseTransformPoint(corners[0]);
        Vector3 b = parent.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    static void Fail(Exception error)
    {
        if (!s_failed)
        {
            s_failed = true;
            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: the new-world dialog's option could not be made: " + error.Message);
        }
    }
}
