using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;

namespace WeaponSafety;

internal static class Chip
{
    internal static float _lastCenterX;
    internal static float _lastTargetWidth;
    internal const float IconGap = 8f;

    internal static GameObject _chip;
    internal static Vector3 _chipStartScale;
    internal static float _rowHeightPx;
    internal static bool _chipSearchedHud;
    internal static bool _loggedChipFail;
    internal static bool _loggedChipCalled;
    internal static bool _loggedChipRect;
    internal static Material _ownMaterial;
    internal static Material _chipMaterial;
    internal static float _nextChipSearch = -9999f;

    internal static void ManageChip(Transform clone, Camera cam)
    {
        if (!_loggedChipCalled)
        {
            _loggedChipCalled = true;
            var ownRect = HudGeometry.ScreenRectOf(clone, cam, out var ownRaw);
            WeaponSafetyGUI.LogInfo($"[chip] ManageChip running: ref=" +
                $"{(HudScan._referenceText != null ? $"'{HudScan._referenceText.text}'" : "null")}, " +
                $"rows={HudScan._rows.Count}, our-box=" +
                (ownRect ? $"{HudGeometry.F(ownRaw.width)}x{HudGeometry.F(ownRaw.height)} at " +
                           $"({HudGeometry.F(ownRaw.center.x)}, {HudGeometry.F(ownRaw.center.y)})" : "NO RECT") + ".");
        }
        // Panel searches are retried at most every 2 seconds of unscaled time so a missing panel
        // does not cost a hierarchy walk each frame, even while the game is paused.
        if (_chip == null && Time.unscaledTime >= _nextChipSearch)
        {
            _nextChipSearch = Time.unscaledTime + 2f;
            CreateChip(clone, cam);
        }
        var chip = _chip;
        if (chip == null) return;
        if (!chip.activeSelf) chip.SetActive(true);

        // --- Geometry target: text box + margins + extra padding ---
        if (!HudGeometry.ScreenRectOf(clone, cam, out var textRect) || textRect.width < 2f || textRect.height < 2f)
            return;

        // Margin scales with screen height against a 1080 px reference: 14 px at 1080, 28 px at
        // 2160.
        float baseMargin = Anchors.BaseChipPadding * cam.pixelHeight / 1080f;
        float extra = HudGeometry.ExtraPadding(cam);
        // A negative stored margin means none was measured from their panel, so the scaled default
        // is used.
        float leftMargin = (_marginLeft >= 0f ? _marginLeft : baseMargin) + extra;
        float rightMargin = (_marginRight >= 0f ? _marginRight : baseMargin) + extra;

        float targetW = Mathf.Max(40f, textRect.width + leftMargin + rightMargin);
        // Unequal margins shift the center toward the wider side: left 10 and right 30 move it 10
        // px right of the text center.
        float targetCX = textRect.center.x + (rightMargin - leftMargin) * 0.5f;
        float targetCY = textRect.center.y;

        // NEVER over the flashlight icon: while its box is recent, the right edge of the chip
        // cannot go past the left edge of the icon box (minus a small gap); the left edge stays.
        if (Time.unscaledTime - Anchors._iconBoxStamp < 2f)
        {
            float limitX = Anchors._iconBox.xMin - IconGap;
            float chipLeft = targetCX - targetW * 0.5f;
            float chipRight = chipLeft + targetW;
            // The half-pixel tolerance keeps the chip from being clipped by rounding noise every
            // frame.
            if (chipRight > limitX + 0.5f)
            {
                // Clipping keeps the left edge fixed and moves the center left by half the removed
                // width, e.g. a 300 px chip clipped by 40 px becomes 260 px with its center 20 px
                // further left.
                float clip = chipRight - limitX;
                // The 40 px floor can still let the right edge pass the limit when the icon is
                // very close to the text's left side.
                targetW = Mathf.Max(40f, limitX - chipLeft);
                targetCX = chipLeft + targetW * 0.5f;
                // log on change (debug)
                if (Mathf.Abs(clip - _previousClip) > 1f)
                {
                    _previousClip = clip;
                    WeaponSafetyGUI.LogDebug($"[chip] chip clipped {HudGeometry.F(clip)} px on the right " +
                        $"so it does not invade the flashlight icon " +
                        $"(limit x={HudGeometry.F(limitX)}, sun box {HudGeometry.F(Anchors._iconBox.xMin)}-{HudGeometry.F(Anchors._iconBox.xMax)}).");
                }
            }
        }

        _lastCenterX = targetCX;
        _lastTargetWidth = targetW;
        // The height copied from their panel wins; the text height plus margins is used only when
        // no panel height was recorded.
        float targetH = _chipStartHeight > 0f ? _chipStartHeight : textRect.height + 2f * baseMargin;
        // Row cap: the background is never higher than one of their rows.
        if (_rowHeightPx > 0f && _rowHeightPx < targetH) targetH = _rowHeightPx;

        // --- Adjust (position, then up to 3 scaling passes measured on screen) ---
        var tr = chip.transform;
        // The chip is placed slightly farther from the camera than the text so it renders behind
        // it; the same depth is reused for the centering correction below.
        float textZ = cam.WorldToScreenPoint(clone.position).z;
        tr.position = cam.ScreenToWorldPoint(new Vector3(targetCX, targetCY, textZ + 0.3f));
        // Scaling is measured on screen rather than computed, because perspective and parent
        // scales make world size unknown; each pass multiplies scale by target/current, e.g.
        // target 200 px over current 160 px gives ratio 1.25. Three passes are a cap; the loop
        // stops early once both ratios are within 0.4%.
        for (int pass = 0; pass < 3; pass++)
        {
            // A vanished or degenerate rect would make the ratios infinite or zero, so the frame
            // is abandoned instead of scaling.
            if (!HudGeometry.ScreenRectOf(tr, cam, out var cur) || cur.width < 1f || cur.height < 1f) return;
            float ratioX = targetW / cur.width;
            float ratioY = targetH / cur.height;
            if (Mathf.Abs(ratioX - 1f) < 0.004f && Mathf.Abs(ratioY - 1f) < 0.004f) break;
            var s = tr.localScale;
            tr.localScale = new Vector3(s.x * ratioX, s.y * ratioY, s.z);
        }
        // Final correction of the centering (the scale transforms the pivot).
        if (HudGeometry.ScreenRectOf(tr, cam, out var finalRect))
        {
            float errX = targetCX - finalRect.center.x;
            float errY = targetCY - finalRect.center.y;
            if (Mathf.Abs(errX) > 0.4f || Mathf.Abs(errY) > 0.4f)
            {
                // The screen error is converted to a world offset by unprojecting two points at
                // the same depth, so the correction stays valid under perspective.
                var w0 = cam.ScreenToWorldPoint(new Vector3(finalRect.center.x, finalRect.center.y, textZ + 0.3f));
                var w1 = cam.ScreenToWorldPoint(new Vector3(finalRect.center.x + errX, finalRect.center.y + errY, textZ + 0.3f));
                tr.position += (w1 - w0);
            }
        }
        var textRenderer = clone.GetComponent<Renderer>();
        var chipRenderer = tr.GetComponent<Renderer>();
        if (chipRenderer != null)
        {
            chipRenderer.sortingOrder = ModConfig.SortingOrder.Value - 1;
            if (textRenderer != null)
            {
                chipRenderer.sortingLayerID = textRenderer.sortingLayerID;
                // The chip must sort below the text even when the configured order would put it
                // level or above; the lower of the two values is kept.
                if (textRenderer.sortingOrder - 1 < chipRenderer.sortingOrder)
                    chipRenderer.sortingOrder = textRenderer.sortingOrder - 1;
            }
        }
        // Sibling order only matters when both share a parent; placing the chip just before the
        // text draws it first.
        if (tr.parent == clone.parent)
            tr.SetSiblingIndex(Mathf.Max(0, clone.GetSiblingIndex() - 1));

        if (HudLog.IsDebug) ChipDiagnostics.DiagnoseChip(clone, tr, cam);

        // Lifetime log (debug only): the final rect.
        if (!_loggedChipRect)
        {
            _loggedChipRect = true;
            if (HudGeometry.ScreenRectOf(tr, cam, out var chipRect))
                WeaponSafetyGUI.LogDebug($"[chip] our chip = {HudGeometry.F(chipRect.width)}x{HudGeometry.F(chipRect.height)} " +
                    $"at ({HudGeometry.F(chipRect.xMin)}, {HudGeometry.F(chipRect.yMin)})-({HudGeometry.F(chipRect.xMax)}, {HudGeometry.F(chipRect.yMax)}); " +
                    $"text at ({HudGeometry.F(textRect.xMin)}, {HudGeometry.F(textRect.xMax)}) width {HudGeometry.F(textRect.width)}; " +
                    $"target width={HudGeometry.F(targetW)} centerX={HudGeometry.F(targetCX)}.");
        }
    }

    /// <summary>
    /// Starts at the minimum float so the first clip always differs by more than 1 px and is
    /// logged.
    /// </summary>
    internal static float _previousClip = float.MinValue;

    // Margins of their panel around the text, measured on creation.
    internal static float _marginLeft = -1f, _marginRight = -1f;

    /// <summary>
    /// Replaces the copy's material with a flat tinted one on the GUI text shader; if there is no
    /// SpriteRenderer or the shader is missing, the copy keeps its original look.
    /// </summary>
    internal static void ApplyAlwaysOnTop(GameObject copy)
    {
        var sr = copy.GetComponent<SpriteRenderer>();
        if (sr == null) { WeaponSafetyGUI.LogInfo("[chip] no SpriteRenderer: keeping the original material."); return; }

        var shader = Shader.Find("GUI/Text Shader");
        if (shader == null)
        { WeaponSafetyGUI.LogInfo("[chip] 'GUI/Text Shader' not found: keeping the original material."); return; }

        // --- Inspection (diagnostic: what is its material/sprite really) ---
        var originalMat = sr.sharedMaterial;
        var colorSprite = sr.color;
        string origDesc = "no material";
        if (originalMat != null)
        {
            string texDesc = "none";
            if (originalMat.mainTexture != null)
                texDesc = $"'{originalMat.mainTexture.name}' {originalMat.mainTexture.width}x{originalMat.mainTexture.height}";
            string propUsed = originalMat.HasProperty("_Color")
                ? $"{HudGeometry.F(originalMat.GetColor("_Color").r)}," +
                  $"{HudGeometry.F(originalMat.GetColor("_Color").g)}," +
                  $"{HudGeometry.F(originalMat.GetColor("_Color").b)}"
                : "?";
            origDesc = $"'{originalMat.name}' shader={originalMat.shader?.name} " +
                       $"tex={texDesc} _Color=({propUsed})";
        }
        var spr = sr.sprite;
        string sprDesc = spr == null ? "NO SPRITE (no mesh: that would leave it invisible)" :
            $"'{spr.name}' " +
            $"rect={HudGeometry.F(spr.textureRect.width)}x{HudGeometry.F(spr.textureRect.height)} of " +
            (spr.texture != null
                ? $"'{spr.texture.name}' {spr.texture.width}x{spr.texture.height} " +
                  $"readable={spr.texture.isReadable}"
                : "null texture");
        string mask = sr.maskInteraction.ToString();
        if (sr.maskInteraction != SpriteMaskInteraction.None)
            WeaponSafetyGUI.LogDebug("[chip] the sprite had maskInteraction=" + mask + " (invisible without SpriteMask): set to None.");

        // --- Color of the frame: alpha-weighted average of the sprite texture read back from the GPU,
        // with a rule-based fallback when that read fails. ---
        Color tint;
        float avgAlpha = 1f;
        string source;
        // The out values may be partly filled on failure; tint is overwritten by the rule and
        // source keeps the failure cause inside the new label.
        if (!ReadSpriteTexture(spr, colorSprite, out tint, out avgAlpha, out source))
        {
            tint = FallbackTint(colorSprite);
            source = "rule (" + source + ")";
        }
        // DIAGNOSTIC: fully opaque MAGENTA frame that marks where the chip is painted.
        bool magenta = ModConfig.DebugChipMagenta.Value;
        if (magenta)
        {
            tint = Color.magenta;
            source = "MAGENTA-test " + source;
        }
        // Configured alpha is clamped to 0..1; the magenta test ignores it so the frame is always
        // fully visible.
        float finalAlpha = magenta ? 1f : Mathf.Clamp01(ModConfig.ChipAlpha.Value);

        // --- Own material: a 1x1 opaque white texture tinted with the material color (with its own
        // alpha) and a white vertex color, instead of the original sprite texture and material. ---
        var mat = new Material(shader);
        // A chip's material outlives its GameObject: the previous chip's one is freed here.
        if (_chipMaterial != null) UnityEngine.Object.Destroy(_chipMaterial);
        _chipMaterial = mat;
        // A white 1x1 texture makes every pixel equal to the material colour, so the sprite's own
        // texture and shape no longer show.
        mat.mainTexture = OpaqueTexture();
        mat.SetColor("_Color", new Color(tint.r, tint.g, tint.b, finalAlpha));
        mat.SetTextureScale("_MainTex", Vector2.one);
        mat.SetTextureOffset("_MainTex", Vector2.zero);
        sr.material = mat;
        sr.maskInteraction = SpriteMaskInteraction.None;
        sr.color = new Color(1f, 1f, 1f, 1f); // white vertex color: pure tint with our own alpha
        WeaponSafetyGUI.LogDebug(
            $"[chip] own material '{shader.name}' (ZTest Always, opaque " +
            $"1x1 texture, white vertex) tint=({HudGeometry.F(tint.r)}, {HudGeometry.F(tint.g)}, {HudGeometry.F(tint.b)}) alpha={HudGeometry.F(finalAlpha * 100f)}% source={source} " +
            $"avgSpriteAlpha={HudGeometry.F(avgAlpha * 100f)}% " +
            $"colorSprite=({HudGeometry.F(colorSprite.r)}, {HudGeometry.F(colorSprite.g)}, {HudGeometry.F(colorSprite.b)}, a={HudGeometry.F(colorSprite.a)}) mask={mask}. " +
            $"| original: {origDesc} | sprite: {sprDesc}");
    }

    // Frame color by rule (fallback when the GPU read fails).
    internal static Color FallbackTint(Color colorSprite)
    {
        // Only the brightest channel decides: black gives dark gray, a mid colour such as (0.5,
        // 0.2, 0.2) is kept, and anything at 0.9 or above falls back to dark gray.
        float max = Mathf.Max(colorSprite.r, Mathf.Max(colorSprite.g, colorSprite.b));
        if (max <= 0f) return new Color(0.13f, 0.13f, 0.13f, 1f);   // black element: dark gray
        return max < 0.9f ? new Color(colorSprite.r, colorSprite.g, colorSprite.b, 1f)  // colored: the element itself
                          : new Color(0.13f, 0.13f, 0.13f, 1f);                          // bright: dark gray
    }

    // 1x1 opaque white texture shared by all the chips (never destroyed).
    internal static Texture2D _opaqueTexture;
    internal static Texture2D OpaqueTexture()
    {
        // Created once and cached; DestroyChip does not release it.
        if (_opaqueTexture != null) return _opaqueTexture;
        _opaqueTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "WeaponSafety_OpaqueTexture" };
        _opaqueTexture.SetPixel(0, 0, Color.white);
        _opaqueTexture.Apply(false, false);
        return _opaqueTexture;
    }

    // GPU read of the sprite: blit of its texture to a temporary RenderTexture and read back of the
    // sprite rect: alpha-weighted average color (multiplied by the sprite color) and average alpha
    // coverage over the rect. Returns false with the cause in source if nothing usable was read.
    internal static bool ReadSpriteTexture(Sprite sprite, Color colorSprite, out Color tint, out float avgAlpha, out string source)
    {
        tint = default; avgAlpha = 0f; source = "";
        try
        {
            if (sprite == null) { source = "null sprite"; return false; }
            var tex = sprite.texture;
            if (tex == null) { source = "null texture"; return false; }
            Rect rect;
            // If the texture rect cannot be read, or is smaller than one pixel, the whole texture
            // is sampled instead.
            try { rect = sprite.textureRect; } catch (Exception) { rect = new Rect(0, 0, tex.width, tex.height); }
            if (rect.width < 1f || rect.height < 1f) rect = new Rect(0, 0, tex.width, tex.height);
            // The rect is clamped inside the texture so ReadPixels never reads past its edges.
            rect.x = Mathf.Clamp(rect.x, 0f, tex.width - 1f);
            rect.y = Mathf.Clamp(rect.y, 0f, tex.height - 1f);
            rect.width = Mathf.Min(rect.width, tex.width - rect.x);
            rect.height = Mathf.Min(rect.height, tex.height - rect.y);

            // The blit copies through a RenderTexture so textures that are not CPU-readable can
            // still be read back.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                read = new Texture2D(Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height), TextureFormat.RGBA32, false);
                read.ReadPixels(rect, 0, 0);
                read.Apply();
            }
            finally
            {
                // The active RenderTexture is restored and the temporary released even if the read
                // throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            Color[] pixels = read.GetPixels();
            UnityEngine.Object.Destroy(read);
            float sumA = 0f, sumR = 0f, sumG = 0f, sumB = 0f;
            for (int i = 0, n = pixels.Length; i < n; i++)
            {
                float a = pixels[i].a;
                if (a <= 0.01f) continue;
                sumA += a;                 // nearly transparent pixels do not contribute
                sumR += pixels[i].r * a;
                sumG += pixels[i].g * a;
                sumB += pixels[i].b * a;
            }
            // Average alpha counts every pixel, including skipped transparent ones, so it measures
            // coverage; the colour sum divides only by the summed alpha.
            avgAlpha = pixels.Length > 0 ? sumA / pixels.Length : 0f;
            if (sumA <= 0f)
            {
                source = $"transparent texture ({tex.width}x{tex.height}, rect {HudGeometry.F(rect.width)}x{HudGeometry.F(rect.height)})"; return false;
            }
            // The alpha-weighted average is multiplied by the sprite colour, matching how the
            // renderer tints the sprite.
            tint = new Color(
                Mathf.Clamp01((sumR / sumA) * colorSprite.r),
                Mathf.Clamp01((sumG / sumA) * colorSprite.g),
                Mathf.Clamp01((sumB / sumA) * colorSprite.b),
                1f);
            source = $"GPU texture {tex.width}x{tex.height} (rect {HudGeometry.F(rect.width)}x{HudGeometry.F(rect.height)})";
            return true;
        }
        catch (Exception ex)
        {
            source = $"exception {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    internal static void CreateChip(Transform clone, Camera cam)
    {
        var referenceText = HudScan._referenceText;
        var row = referenceText != null ? HudScan.RowOf(referenceText.transform) : null;

        var referenceRect = default(Rect);
        bool textOk = referenceText != null && HudGeometry.ScreenRectOf(referenceText.transform, cam, out referenceRect);
        bool referenceOk = textOk;
        // If their text is not visible on the panel, the row works as a reference.
        if (!referenceOk && row != null) referenceOk = HudGeometry.ScreenRectOf(row, cam, out referenceRect);
        if (!referenceOk)
        {
            if (!_loggedChipFail)
            {
                _loggedChipFail = true;
                WeaponSafetyGUI.LogInfo($"[chip] Failed attempt: no reference rect (ref=" +
                    $"{(referenceText == null ? "null" : $"'{referenceText.text}'")}, " +
                    $"row={(row == null ? "null" : HudGeometry.PathOf(row))}, rows={HudScan._rows.Count}). " +
                    $"Dumping structure:");
                if (row != null) HudScan.DumpStructure(row, cam);
            }
            return;
        }

        // Real height of a row (so the background is not higher than one of their rows).
        _rowHeightPx = row != null && HudGeometry.ScreenRectOf(row, cam, out var rowR) ? rowR.height : 0f;

        // Their panel: 1) under the row, 2) under their inventory, 3) if not, once under the HUD root.
        Transform best = default;
        float bestArea = float.MaxValue;
        if (row != null)
            SearchChipUnder(row, cam, referenceRect, ref best, ref bestArea);
        if (HudScan._inventoryRoot != null)
            SearchChipUnder(HudScan._inventoryRoot, cam, referenceRect, ref best, ref bestArea);
        // The HUD root is searched only once per session flag, since it is the widest and slowest
        // search.
        if (best == null && !_chipSearchedHud && HudScan._stableHudRoot != null)
        {
            _chipSearchedHud = true;
            SearchChipUnder(HudScan._stableHudRoot, cam, referenceRect, ref best, ref bestArea);
        }
        if (best == null)
        {
            if (!_loggedChipFail)
            {
                _loggedChipFail = true;
                WeaponSafetyGUI.LogInfo($"[chip] List panel not found: the indicator " +
                    $"still has no background (search at ({HudGeometry.F(referenceRect.xMin)}, {HudGeometry.F(referenceRect.yMin)})-" +
                    $"{HudGeometry.F(referenceRect.xMax)}, {HudGeometry.F(referenceRect.yMax)}, rows={HudScan._rows.Count}). " +
                    $"Structure in case it has to be pointed at manually:");
                if (row != null) HudScan.DumpStructure(row, cam);
            }
            return;
        }

        var panel = best;

        // Screen box of their panel: its height and its margins around the text are kept for fitting.
        if (!HudGeometry.ScreenRectOf(panel, cam, out var panelRect)) panelRect = default;
        _chipStartHeight = panelRect.height;
        float marginLeft = Anchors.BaseChipPadding, marginRight = Anchors.BaseChipPadding;
        // Margins are measured only from a real text box and a panel wider than 10 px; otherwise
        // they are marked unknown with -1.
        if (textOk && panelRect.width > 10f)
        {
            marginLeft = Mathf.Max(0f, referenceRect.xMin - panelRect.xMin);
            marginRight = Mathf.Max(0f, panelRect.xMax - referenceRect.xMax);
            _marginLeft = marginLeft;
            _marginRight = marginRight;
        }
        else { _marginLeft = _marginRight = -1f; }

        // --- Template: their panel copied next to our text, behind it ---
        var copy = UnityEngine.Object.Instantiate(panel.gameObject, clone.parent, false);
        copy.name = "WeaponSafety_Fondo";
        _chipStartScale = copy.transform.localScale;
        // Scripts on the copy are disabled, including inactive children, so their layout does not
        // fight the per-frame scaling.
        foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null) mb.enabled = false;  // their scripts could fight our scaling
        ApplyAlwaysOnTop(copy);
        _chip = copy;
        WeaponSafetyGUI.LogInfo($"[chip] Cloned from '{HudGeometry.PathOf(panel)}' " +
            $"(box={HudGeometry.F(panelRect.width)}x{HudGeometry.F(panelRect.height)}, row={HudGeometry.F(_rowHeightPx)}, " +
            $"margins left={HudGeometry.F(marginLeft)} right={HudGeometry.F(marginRight)}, startScale=" +
            $"({HudGeometry.F(_chipStartScale.x)}, {HudGeometry.F(_chipStartScale.y)}, {HudGeometry.F(_chipStartScale.z)})). " +
            $"It is fitted to the text every frame.");
        if (!ChipDiagnostics._loggedRowChips)
        {
            ChipDiagnostics._loggedRowChips = true;
            ChipDiagnostics.LogRowChips(cam, panelRect);
        }
    }

    // Smallest visible element without text that overlaps at least half of the text box
    // and lies in the right half and lower part of the screen.
    internal static void SearchChipUnder(Transform root, Camera cam, Rect text, ref Transform best, ref float bestArea)
    {
        var all = root.GetComponentsInChildren<Transform>(true);
        if (all == null) return;
        // A candidate must cover at least half of the text box area; overlap is the product of the
        // clipped x and y extents.
        float minOverlap = text.width * text.height * 0.5f;
        foreach (var t in all)
        {
            if (t == null) continue;
            if (!t.gameObject.activeInHierarchy) continue;
            // Our own objects are skipped so the search never picks an earlier chip.
            if (t.name.StartsWith("WeaponSafety", StringComparison.Ordinal)) continue;
            if (t.GetComponent<TMP_Text>() != null) continue;
            // Any element containing text is skipped, so a whole row or list never wins over the
            // panel behind it.
            if (t.childCount > 0 && t.GetComponentsInChildren<TMP_Text>(true).Length > 0) continue;
            // Plain containers have no visual: they are only chosen if they have their own renderer.
            if (!(t is RectTransform) && t.GetComponent<Renderer>() == null) continue;
            if (!HudGeometry.ScreenRectOf(t, cam, out var r)) continue;
            if (r.width < 8f || r.height < 8f) continue;
            // Restricts candidates to the right half and roughly the lower part of the screen
            // (center below 45% of its height; screen y grows upward).
            if (r.center.x < cam.pixelWidth * 0.5f || r.center.y > cam.pixelHeight * 0.45f) continue;
            float ox = Mathf.Max(0f, Mathf.Min(r.xMax, text.xMax) - Mathf.Max(r.xMin, text.xMin));
            float oy = Mathf.Max(0f, Mathf.Min(r.yMax, text.yMax) - Mathf.Max(r.yMin, text.yMin));
            if (ox * oy < minOverlap) continue;
            float area = r.width * r.height;
            // The smallest qualifying area wins across all searched roots, since bestArea is
            // shared between calls.
            if (area < bestArea) { bestArea = area; best = t; }
        }
    }

    internal static float _chipStartHeight; // screen height of their panel at its creation

    internal static void HideChip()
    {
        if (_chip != null && _chip.activeSelf) _chip.SetActive(false);
    }

    /// <summary>
    /// Resets the measured margins, height, log flags and timers so the next ManageChip recreates
    /// the chip immediately.
    /// </summary>
    internal static void DestroyChip()
    {
        if (_chip != null) UnityEngine.Object.Destroy(_chip);
        _chip = null;
        _marginLeft = _marginRight = -1f;
        _chipStartHeight = 0f;
        _loggedChipRect = false;
        ChipDiagnostics._loggedRowChips = false;
        ChipDiagnostics._previousChipState = null;
        ChipDiagnostics._nextChipDiag = 0f;
        _nextChipSearch = 0f;
        ChipDiagnostics._sceneSweepCache = "";
        ChipDiagnostics._nextSceneSweep = -9999f;
    }
}
