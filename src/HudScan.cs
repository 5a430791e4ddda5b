/*
 * Finds the parts of the player HUD that other code anchors to or copies style from: the inventory
 * rows, the flashlight icon, a styled reference text inside a row, and a template text.
 * RefreshRows runs at most once per second of unscaled time. It rebuilds the shared _rows list
 * from _stableHudRoot (or _inventoryRoot), then refreshes the flashlight icon and the reference
 * text, which both depend on that list. FindTemplate gathers every TMP text under the layer's
 * roots and picks one through a chain of fallbacks, recording which stage won in
 * Indicator._templateOrigin. DumpStructure and DescribeNode build debug text describing the
 * hierarchy, and DumpStructure logs it only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeaponSafety;

internal static class HudScan
{
    /// <summary>
    /// Compared against PUI_InventoryItem.CurrentState in SearchWeaponText, so that items in this
    /// state are searched before all others.
    /// </summary>
    private const ePUI_InventortyItemState WieldedState = (ePUI_InventortyItemState)2;

    /// <summary>
    /// Set after the candidate list has been logged, so FindTemplate writes that dump at most once
    /// while the flag stays true.
    /// </summary>
    internal static bool _loggedTemplates;

    /// <summary>
    /// When _stableHudRoot is set, RefreshRows scans it in preference to _inventoryRoot.
    /// </summary>
    internal static Transform _stableHudRoot, _template;

    /// <summary>
    /// Walks up from t, including t itself, to the first node whose name starts with "InvItem", and
    /// returns that node's parent. For t at List/InvItem3/Label the result is List. Returns null if
    /// no ancestor matches.
    /// </summary>
    internal static Transform InventoryRootOf(Transform t)
    {
        for (var p = t; p != null; p = p.parent)
            if (p.name.StartsWith("InvItem", StringComparison.OrdinalIgnoreCase))
                return p.parent;
        return null;
    }

    /// <summary>
    /// Row transforms rebuilt by RefreshRows. Entries are added only after a Contains check, so the
    /// list holds no duplicates. RowOf and InsideRow read it.
    /// </summary>
    internal static readonly List<Transform> _rows = new List<Transform>();

    internal static Transform _inventoryRoot;
    /// <summary>
    /// The unscaled time before which RefreshRows returns early. It starts at 0, so the first call
    /// always scans.
    /// </summary>
    internal static float _nextRowRefresh;

    /// <summary>
    /// The flashlight sprite chosen by RefreshFlashlightIcon. _flashlightIconAlt holds the other
    /// sprite only when that sprite is also active.
    /// </summary>
    internal static Transform _flashlightIcon;
    internal static Transform _flashlightIconAlt;
    internal static string _previousIconName = "";
    /// <summary>
    /// Set by DumpStructure so the structure dump is written at most once.
    /// </summary>
    internal static bool _loggedStructure;

    /// <summary>
    /// A TMP text inside a row, chosen by FindReferenceText through style scoring. It is kept
    /// across refreshes for as long as it stays active and inside a row.
    /// </summary>
    internal static TMP_Text _referenceText;

    // --- Flashlight icon: read from PUI_InventoryIconDisplay.FlashLightIcon ---

    internal static void RefreshFlashlightIcon(Transform root)
    {
        // Both icon fields are cleared before the scan, so an exception or a HUD with no icon
        // displays leaves them null.
        try
        {
            _flashlightIcon = null;
            _flashlightIconAlt = null;

            // Each icon display holds a FlashLightIcon with an Enabled and a Disabled sprite.
            var items = root.GetComponentsInChildren<PUI_InventoryIconDisplay>(true);
            if (items == null) return;
            var count = items.Length;
            for (var i = 0; i < count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                // If reading FlashLightIcon or its sprites throws, the catch below ends the whole
                // scan with both fields still null.
                var s = item.FlashLightIcon;

                var en = s.Enabled != null ? s.Enabled.transform : null;
                var dis = s.Disabled != null ? s.Disabled.transform : null;

                // Keep whichever is active; if both are inactive, take Enabled.
                Transform picked =
                    (en != null && en.gameObject.activeInHierarchy) ? en :
                    (dis != null && dis.gameObject.activeInHierarchy) ? dis :
                    (en ?? dis);

                // The first display that yields any sprite wins, and later displays are not
                // examined. Displays whose Enabled and Disabled are both null are skipped.
                if (picked != null)
                {
                    _flashlightIcon = picked;
                    // Example: with both sprites active, Enabled is picked and Disabled becomes
                    // the alt. With only Disabled active, Disabled is picked and the alt stays
                    // null.
                    var other = ReferenceEquals(picked, en) ? dis : en;
                    _flashlightIconAlt = (other != null && other.gameObject.activeInHierarchy) ? other : null;
                    return;
                }
            }
        }
        catch (Exception e)
        {
            // Logs the failure once only, because this method runs on every row refresh.
            if (!Anchors._loggedIconFail)
            {
                Anchors._loggedIconFail = true;
                WeaponSafetyGUI.LogInfo("Could not read the flashlight icon (" + e.GetType().Name
                    + "): using the list as the anchor.");
            }
        }
    }

    internal static void RefreshRows()
    {
        // Throttles scanning to once per second. Inside that window the previous _rows stay in
        // place, because the list is cleared only after this check passes.
        if (Time.unscaledTime < _nextRowRefresh) return;
        _nextRowRefresh = Time.unscaledTime + 1f;
        _rows.Clear();

        var root = _stableHudRoot != null ? _stableHudRoot : _inventoryRoot;
        if (root == null) return;

        RefreshFlashlightIcon(root);

        // Rows found by component type come first. CollectByName then adds rows recognised only by
        // their "InvItem" name.
        var items = root.GetComponentsInChildren<PUI_InventoryItem>(true);
        if (items != null)
        {
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null) continue;
                var t = item.transform;
                if (!_rows.Contains(t)) _rows.Add(t);
            }
        }

        CollectByName(root, _rows);
        // Must run after _rows is rebuilt, because FindReferenceText keeps or rejects a text
        // through InsideRow, which reads _rows.
        FindReferenceText();
    }

    internal static void FindReferenceText()
    {
        // Keeps the current text if it is still usable, which skips rescoring every row.
        if (_referenceText != null && _referenceText.isActiveAndEnabled && InsideRow(_referenceText.transform))
            return;

        TMP_Text best = null;
        var bestScore = -1;
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (row == null || !row.gameObject.activeInHierarchy) continue;

            var texts = row.GetComponentsInChildren<TMP_Text>(true);
            if (texts == null) continue;

            for (var j = 0; j < texts.Length; j++)
            {
                var text = texts[j];
                if (text == null) continue;
                // Skips the label whose name is "WeaponSafety_Status", so the search never picks
                // it as its own style source.
                if (text.name == "WeaponSafety_Status") continue;
                if (string.IsNullOrEmpty(text.text)) continue;

                // Each text starts at 1, gains 8 for sharing Indicator._text's font, 4 for an
                // outline width above 0 and 2 for a visible underlay, for a maximum of 15.
                // Example: a text with an outline and an underlay but a different font scores 7
                // and loses to a same-font text with neither effect, which scores 9. Because the
                // comparison below is strict, ties keep the earliest text.
                var score = 1;
                if (Indicator._text != null && text.font != null && text.font == Indicator._text.font)
                    score += 8;

                var material = text.fontSharedMaterial;
                if (material != null)
                {
                    if (material.HasProperty("_OutlineWidth") && material.GetFloat("_OutlineWidth") > 0f)
                        score += 4;
                    if (material.HasProperty("_UnderlayColor") && material.GetColor("_UnderlayColor").a > 0f)
                        score += 2;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = text;
                }
            }
        }

        // Set to null when no active row holds a non-empty text.
        _referenceText = best;
    }

    internal static bool InsideRow(Transform t) => RowOf(t) != null;

    /// <summary>
    /// Depth-first search. A child whose name starts with "InvItem" is added and not descended
    /// into; any other child is searched recursively. The root's own name is never tested.
    /// </summary>
    internal static void CollectByName(Transform root, List<Transform> target)
    {
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child.name.StartsWith("InvItem", StringComparison.OrdinalIgnoreCase))
            {
                if (!target.Contains(child)) target.Add(child);
            }
            else
            {
                CollectByName(child, target);
            }
        }
    }

    internal static void DumpStructure(Transform row, Camera cam)
    {
        // The flag is never cleared here, so only the first row passed in is ever dumped.
        if (_loggedStructure) return;
        _loggedStructure = true;

        var sb = new StringBuilder(4096);
        sb.Append("[chip] ROW ").Append(HudGeometry.PathOf(row)).Append(":\n");
        DumpBranch(row, sb, 0, cam);

        var listRoot = _inventoryRoot;
        if (listRoot != null)
        {
            sb.Append("[chip] children of the list root ").Append(HudGeometry.PathOf(listRoot)).Append(":\n");
            for (var i = 0; i < listRoot.childCount; i++)
                sb.Append("  - ").Append(DescribeNode(listRoot.GetChild(i), cam)).Append('\n');
        }

        WeaponSafetyGUI.LogDebug(sb.ToString());
    }

    internal static void DumpBranch(Transform t, StringBuilder sb, int depth, Camera cam)
    {
        // Stops below depth 5, so a branch prints at most six levels, each indented two spaces per
        // level.
        if (t == null || depth > 5) return;
        sb.Append(' ', depth * 2).Append(DescribeNode(t, cam)).Append('\n');
        for (var i = 0; i < t.childCount; i++)
            DumpBranch(t.GetChild(i), sb, depth + 1, cam);
    }

    /// <summary>
    /// Walks up from t, including t itself, and returns the first ancestor listed in _rows, or
    /// null. Each step is a linear Contains search.
    /// </summary>
    internal static Transform RowOf(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            if (_rows.Contains(t)) return t;
        }
        return null;
    }

    internal static string DescribeNode(Transform t, Camera cam)
    {
        var sb = new StringBuilder(t.name);
        if (!t.gameObject.activeSelf) sb.Append(" [inactive]");

        // The screen rectangle is printed only when a camera is given, the rectangle can be
        // computed, and it is wider than 1.
        if (cam != null && HudGeometry.ScreenRectOf(t, cam, out Rect rect) && rect.width > 1f)
        {
            sb.Append(" screen=(").Append(HudGeometry.F(rect.xMin)).Append('-').Append(HudGeometry.F(rect.xMax))
              .Append(", ").Append(HudGeometry.F(rect.yMin)).Append('-').Append(HudGeometry.F(rect.yMax))
              .Append(") ").Append(HudGeometry.F(rect.width)).Append('x').Append(HudGeometry.F(rect.height));
        }

        // Counts TMP texts on t and all of its descendants, inactive ones included.
        var tmpCount = t.GetComponentsInChildren<TMP_Text>(true).Length;
        if (tmpCount > 0) sb.Append(" [tmp=").Append(tmpCount).Append(']');

        sb.Append(" pos=(").Append(HudGeometry.F(t.localPosition.x)).Append(", ")
          .Append(HudGeometry.F(t.localPosition.y)).Append(", ")
          .Append(HudGeometry.F(t.localPosition.z)).Append(") scale=(")
          .Append(HudGeometry.F(t.localScale.x)).Append(", ")
          .Append(HudGeometry.F(t.localScale.y)).Append(", ")
          .Append(HudGeometry.F(t.localScale.z)).Append(')');

        var rectTransform = t as RectTransform;
        if (rectTransform != null)
            sb.Append(" [rect ").Append(HudGeometry.F(rectTransform.rect.width)).Append('x')
              .Append(HudGeometry.F(rectTransform.rect.height)).Append(']');

        var renderer = t.GetComponent<Renderer>();
        if (renderer != null)
        {
            sb.Append(" [").Append(renderer.GetType().Name);
            var spriteRenderer = renderer as SpriteRenderer;
            if (spriteRenderer != null && spriteRenderer.sprite != null)
                sb.Append(' ').Append(spriteRenderer.sprite.name);
            sb.Append(" size=").Append(HudGeometry.F(renderer.bounds.size.x)).Append('x')
              .Append(HudGeometry.F(renderer.bounds.size.y));
            sb.Append(" vis=").Append(renderer.enabled);
            sb.Append(" sort=").Append(renderer.sortingOrder).Append(']');
        }

        var image = t.GetComponent<Image>();
        if (image != null)
            sb.Append(" [Image sprite=").Append(image.sprite != null ? image.sprite.name : "null")
              .Append(" vis=").Append(image.enabled).Append(']');

        var tmp = t.GetComponent<TMP_Text>();
        if (tmp != null)
            sb.Append(" [TMP '").Append(tmp.text).Append("' size=").Append(HudGeometry.F(tmp.fontSize))
              .Append(" vis=").Append(tmp.enabled).Append(']');

        return sb.ToString();
    }

    /// <summary>
    /// Prefers the movement root. Reading it may throw through interop, and the exception is only
    /// logged; then CanvasTrans is used, and if that is null, Root.
    /// </summary>
    internal static Transform FindStableRoot(PlayerGuiLayer layer)
    {
        try
        {
            var movementRoot = layer.m_movementRoot;
            if (movementRoot != null && movementRoot.transform != null)
                return movementRoot.transform;
        }
        catch (Exception e)
        {
            HudLog.Debug("[WeaponSafety] m_movementRoot unavailable: " + e.Message);
        }

        var canvas = layer.CanvasTrans;
        return canvas != null ? canvas : layer.Root;
    }

    internal static TMP_Text FindTemplate(PlayerGuiLayer layer, out string report)
    {
        // A non-blank StyleTemplate turns on filter mode. The filter is matched as a
        // case-insensitive substring of each candidate's path.
        var filter = ModConfig.StyleTemplate.Value;
        var hasFilter = !string.IsNullOrWhiteSpace(filter);

        var roots = new List<Transform>();
        AddRoot(roots, layer.CanvasTrans);
        AddRoot(roots, layer.Root);
        // AddRoot drops nulls and duplicates, and the order of the roots decides the order in
        // which candidates are scanned.
        if (GuiManager.Current != null) AddRoot(roots, GuiManager.Current.m_root);

        var candidates = new List<TMP_Text>();
        foreach (var root in roots) Collect(root, candidates);

        // Main-menu and watermark texts are removed only without a filter, so a filter can still
        // target any path.
        if (!hasFilter)
            candidates.RemoveAll(t => t == null || IsTextOutsidePlayerHud(HudGeometry.PathOf(t.transform)));

        if (ModConfig.DebugTemplates.Value && !_loggedTemplates)
        {
            _loggedTemplates = true;
            var index = 0;
            foreach (var text in candidates)
                WeaponSafetyGUI.LogDebug($"[HUD {++index}] {HudGeometry.PathOf(text.transform)} [{text.GetType().Name}] "
                    + $"size={text.fontSize} color={text.color} align={text.alignment} "
                    + $"active={text.gameObject.activeInHierarchy} text='{text.text}'");
            WeaponSafetyGUI.LogDebug($"[WeaponSafety] {candidates.Count} TMP texts in the HUD.");
        }

        TMP_Text chosen = null;
        // Reset here, then overwritten by whichever stage below produces the result.
        Indicator._templateOrigin = "none";

        if (hasFilter)
        {
            chosen = Pick(candidates, t => HudGeometry.PathOf(t.transform).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            Indicator._templateOrigin = "filter '" + filter + "'";
        }

        // The typed search runs only when there is no filter. A filter that matches nothing skips
        // it and goes straight to the name heuristics.
        if (chosen == null && !hasFilter)
        {
            try
            {
                chosen = FindWeaponText(layer);
                Indicator._templateOrigin = chosen != null ? "typed (weapon text)" : "typed, no result";
            }
            catch (Exception e)
            {
                Indicator._templateOrigin = "typed failed, scan";
                if (!Indicator._loggedTypedFail)
                {
                    Indicator._loggedTypedFail = true;
                    HudLog.Warning($"[WeaponSafety] Typed search for the weapon text failed; "
                        + $"using the scan. {e.GetType().Name}: {e.Message}");
                }
            }
        }

        if (chosen == null)
        {
            // Tries path keywords first, then any non-empty text, then any candidate at all. Each
            // stage prefers active texts through Pick.
            var byName = Pick(candidates, t => MatchesAny(HudGeometry.PathOf(t.transform),
                "archetype", "weapon", "gun", "ammo", "detailed", "wielded"));
            if (byName != null)
            {
                chosen = byName;
                Indicator._templateOrigin = "name heuristic";
            }
            else
            {
                var withText = Pick(candidates, t => !string.IsNullOrEmpty(t.text));
                if (withText != null)
                {
                    chosen = withText;
                    Indicator._templateOrigin = "first candidate with text";
                }
                else
                {
                    chosen = Pick(candidates, _ => true);
                    Indicator._templateOrigin = "any candidate";
                }
            }
        }

        // Pick returns an inactive text only when no active text matched. In that case the method
        // returns null and the reason goes into the report.
        if (chosen != null && !chosen.gameObject.activeInHierarchy)
        {
            report = BuildReport(layer, roots, candidates, chosen) + " | reason: the template is not active in the hierarchy";
            return null;
        }

        report = BuildReport(layer, roots, candidates, chosen);
        return chosen;
    }

    internal static bool IsTextOutsidePlayerHud(string path) =>
        path.IndexOf("MainMenuLayer", StringComparison.OrdinalIgnoreCase) >= 0
        || path.IndexOf("WatermarkLayer", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Rejects nulls and duplicates, so roots keep the order in which they were first added.
    /// </summary>
    internal static void AddRoot(List<Transform> roots, Transform t)
    {
        if (t == null) return;
        foreach (var existing in roots)
            if (existing == t) return;
        roots.Add(t);
    }

    /// <summary>
    /// 3D TextMeshPro texts are added before UGUI texts, and Pick prefers earlier entries in the
    /// list.
    /// </summary>
    internal static void Collect(Transform root, List<TMP_Text> into)
    {
        foreach (var text in root.GetComponentsInChildren<TextMeshPro>(true))
            if (text != null && !into.Contains(text)) into.Add(text);
        foreach (var text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (text != null && !into.Contains(text)) into.Add(text);
    }

    /// <summary>
    /// Returns the first active text that matches the predicate; if none is active, the first
    /// inactive match; if nothing matches, null.
    /// </summary>
    internal static TMP_Text Pick(List<TMP_Text> candidates, Func<TMP_Text, bool> predicate)
    {
        TMP_Text fallback = null;
        foreach (var candidate in candidates)
        {
            if (candidate == null || !predicate(candidate)) continue;
            if (candidate.gameObject.activeInHierarchy) return candidate;
            if (fallback == null) fallback = candidate;
        }
        return fallback;
    }

    /// <summary>
    /// Searches the inventory root first, then the layer root, then the canvas. The first non-null
    /// result wins.
    /// </summary>
    internal static TMP_Text FindWeaponText(PlayerGuiLayer layer)
    {
        var inventory = layer.Inventory;
        var inventoryRoot = inventory != null ? inventory.m_root : null;

        var found = SearchWeaponText(inventoryRoot);
        if (found != null) return found;

        found = SearchWeaponText(layer.Root);
        if (found != null) return found;

        return SearchWeaponText(layer.CanvasTrans);
    }

    internal static TMP_Text SearchWeaponText(Transform root)
    {
        if (root == null) return null;

        // The first pass looks only at items in WieldedState, and the second looks at every item.
        // Both passes return only active texts, so an inactive text that PickItem falls back to is
        // never returned here.
        foreach (var item in root.GetComponentsInChildren<PUI_InventoryItem>(true))
        {
            if (item == null || item.CurrentState != WieldedState) continue;
            var text = PickItem(item);
            if (text != null && text.gameObject.activeInHierarchy) return text;
        }

        foreach (var item in root.GetComponentsInChildren<PUI_InventoryItem>(true))
        {
            if (item == null) continue;
            var text = PickItem(item);
            if (text != null && text.gameObject.activeInHierarchy) return text;
        }

        return null;
    }

    /// <summary>
    /// Tries the selected archetype name, the slim archetype name, then the selected detailed name.
    /// The first active one is returned; otherwise the first non-null one is returned.
    /// </summary>
    internal static TMP_Text PickItem(PUI_InventoryItem item)
    {
        if (item == null) return null;

        TMP_Text fallback = null;
        var texts = new TMP_Text[] { item.m_selected_archetypeName, item.m_slim_archetypeName, item.m_selected_detailedName };
        foreach (var text in texts)
        {
            if (text == null) continue;
            if (text.gameObject.activeInHierarchy) return text;
            if (fallback == null) fallback = text;
        }
        return fallback;
    }

    /// <summary>
    /// Builds a one-line summary: per-root counts of 3D and UGUI texts, the number of candidates,
    /// the chosen path, and the inventory root with its item count.
    /// </summary>
    internal static string BuildReport(PlayerGuiLayer layer, List<Transform> roots, List<TMP_Text> candidates, TMP_Text chosen)
    {
        var sb = new StringBuilder();
        sb.Append("Diagnostic: ");
        sb.Append("roots=[").Append(roots.Count).Append("] ");

        foreach (var root in roots)
        {
            var count3d = root.GetComponentsInChildren<TextMeshPro>(true).Length;
            var countUgui = root.GetComponentsInChildren<TextMeshProUGUI>(true).Length;
            sb.Append(HudGeometry.PathOf(root)).Append(" tmp3d=").Append(count3d)
              .Append(" tmpUGUI=").Append(countUgui).Append("; ");
        }

        sb.Append("| candidates=").Append(candidates.Count);
        sb.Append(" | chosen=").Append(chosen == null ? "none" : HudGeometry.PathOf(chosen.transform));

        var inventory = layer.Inventory;
        if (inventory == null)
        {
            sb.Append(" | Inventory=null");
        }
        else
        {
            var inventoryRoot = inventory.m_root;
            sb.Append(" | inventoryRoot=").Append(inventoryRoot == null ? "null" : HudGeometry.PathOf(inventoryRoot));
            if (inventoryRoot != null)
            {
                var items = 0;
                foreach (var item in inventoryRoot.GetComponentsInChildren<PUI_InventoryItem>(true))
                    if (item != null) items++;
                sb.Append(" items=").Append(items);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Case-insensitive substring test that returns true at the first needle found. With no needles
    /// it returns false.
    /// </summary>
    internal static bool MatchesAny(string haystack, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}
