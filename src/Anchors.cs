using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeaponSafety;
internal static class Anchors
{
    internal static bool _loggedAnchorFallback;
    internal static bool _loggedClamped;
    internal static Vector2 _anchorTarget;
    internal static bool _loggedIconFail;
    internal static bool _loggedPosFail;
    internal static string _anchorInfo = "not computed";
    internal static Rect _iconBox;
    internal static float _iconBoxStamp = -9999f;
    internal static float _iconDepth;
    internal static string _previousAnchorKind = "";
    internal const float BaseChipPadding = 14f;          // padding sin escalar (a resolución de referencia)

    internal static bool TryIconAnchor(Camera cam, out Vector2 target, out float z)
    {
        target = default;
        z = 0f;
        Transform icon = HudScan._flashlightIcon;
        if (icon != null && HudGeometry.ScreenRectOf(icon, cam, out Rect box))
        {
            Transform alt = HudScan._flashlightIconAlt;            // icono alternativo: si está activo, la caja une ambos
            string iName = icon.name;
            if (alt != null && alt.gameObject.activeInHierarchy && HudGeometry.ScreenRectOf(alt, cam, out Rect altBox))
            {
                box = Rect.MinMaxRect(Mathf.Min(box.xMin, altBox.xMin), Mathf.Min(box.yMin, altBox.yMin),
                                      Mathf.Max(box.xMax, altBox.xMax), Mathf.Max(box.yMax, altBox.yMax));
                iName = icon.name + " + " + alt.name;
            }
            if (!string.Equals(iName, HudScan._previousIconName, StringComparison.Ordinal))
            {
                HudScan._previousIconName = iName;
                WeaponSafetyGUI.LogDebug($"[indicator] anchor icon: '{iName}' " +
                    $"box=({HudGeometry.F(box.xMin)}, {HudGeometry.F(box.yMin)})-({HudGeometry.F(box.xMax)}, {HudGeometry.F(box.yMax)})");
            }
            // Solo se acepta el icono si está en la zona inferior-derecha de la pantalla.
            // Se recalcula en cada llamada. Screen y grows upward, so the lower part is the small y.
            if (box.center.x >= cam.pixelWidth * 0.5f && box.center.y <= cam.pixelHeight * 0.45f)
            {
                float iz = cam.WorldToScreenPoint(icon.position).z;
                // A depth of zero or less means the icon is behind the camera, and
                // ScreenToWorldPoint would place the clone wrongly; such a box is neither used nor
                // saved.
                if (iz > 0f)
                {
                    _iconBox = box;
                    _iconDepth = iz;
                    _iconBoxStamp = Time.unscaledTime;
                    // The target is the indicator's right edge, 8 px left of the icon's left edge,
                    // at the icon's vertical centre.
                    target = new Vector2(box.xMin - Chip.IconGap, box.center.y);
                    z = iz;
                    _anchorInfo = $"flashlight-icon (sun) box=({HudGeometry.F(box.xMin)}, {HudGeometry.F(box.yMin)})-" +
                        $"({HudGeometry.F(box.xMax)}, {HudGeometry.F(box.yMax)}) " +
                        $"target=({HudGeometry.F(target.x)}, {HudGeometry.F(target.y)}) gap={HudGeometry.F(Chip.IconGap)}";
                    return true;
                }
            }
        }
        // A remembered icon box is reused for 1.5 s after the icon is lost or leaves the region,
        // so a brief flicker does not make the indicator jump to the row anchor and back.
        if (Time.unscaledTime - _iconBoxStamp > 1.5f) return false;
        // Fallback: caja recordada del icono durante 1,5 s tras perderlo.
        target = new Vector2(_iconBox.xMin - Chip.IconGap, _iconBox.center.y);
        z = _iconDepth;
        _anchorInfo = $"flashlight-icon (sun, saved box {HudGeometry.F(Time.unscaledTime - _iconBoxStamp)} s) " +
            $"target=({HudGeometry.F(target.x)}, {HudGeometry.F(target.y)}) gap={HudGeometry.F(Chip.IconGap)}";
        return true;
    }

    // Posiciona clon → borde derecho = target (px), centrado vertical, a profundidad z. Un par de pasos
    // de corrección sobre el rect MEDIDO absorbe el anclaje del pivote.
    internal static void PlaceByRect(Transform clone, Camera cam, Vector2 target, float z)
    {
        clone.position = cam.ScreenToWorldPoint(new Vector3(target.x, target.y, z));
        for (int i = 0; i < 2; i++)
        {
            // Each pass measures the clone's real screen rect and shifts it by the remaining
            // error, so any pivot or anchor offset is cancelled without knowing it. Two passes is
            // the cap; a failed measure leaves the last position.
            if (!HudGeometry.ScreenRectOf(clone, cam, out Rect r)) return;
            float dx = target.x - r.xMax, dy = target.y - r.center.y;
            // Stop once both errors are under 0.05 px; a further move would change nothing
            // visible.
            if (Mathf.Abs(dx) < 0.05f && Mathf.Abs(dy) < 0.05f) return;
            Vector3 sp = cam.WorldToScreenPoint(clone.position);
            clone.position = cam.ScreenToWorldPoint(new Vector3(sp.x + dx, sp.y + dy, sp.z));
        }
    }

    // Anclaje → (x en px, altura) + profundidad a partir de los HudRow, medidos en pantalla,
    // recién llamado RefreshRows.
    //   • fila MÁS BAJA = la más próxima a la parte baja de la pantalla;
    //     la segunda más baja da el paso de interlineado.
    //   • REGIÓN: filas FUERA de la esquina inferior-derecha se ignoran.
    //   • GUARDIA de gap: por fuera de [6, 300] px → 33 px (escalado a 1080p).
    //   • FALLBACK del ancla: si no hay HudRows visibles, ancla en la plantilla.
    internal static bool TryGetAnchorScreen(Camera cam, Transform template, out Vector2 anchor, out float z)
    {
        anchor = default; z = 0f;
        Transform bottom = null, second = null;   // más baja y SEGUNDA más baja (estimador de paso)
        Vector3 bp = default, s2 = default;
        int visible = 0, skipped = 0;
        float regionX = cam.pixelWidth * 0.5f, regionY = cam.pixelHeight * 0.45f;
        for (int i = 0; i < HudScan._rows.Count; i++)
        {
            Transform r = HudScan._rows[i];
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            Vector3 sp = cam.WorldToScreenPoint(r.position);
            if (sp.z <= 0f) continue;
            // Rows that are visible but outside the lower-right region are counted as skipped only
            // for the log; rows behind the camera are not counted at all.
            if (sp.x < regionX || sp.y > regionY) { skipped++; continue; }    // fuera de la esquina inferior-derecha
            visible++;
            // Keeps the two lowest rows in one pass: a new lowest pushes the old lowest down to
            // second.
            if (bottom == null || sp.y < bp.y)
            { second = bottom; s2 = bp; bottom = r; bp = sp; }
            else if (second == null || sp.y < s2.y)
            { second = r; s2 = sp; }
        }
        if (bottom != null)
        {
            // With one row the gap is 0, so the guard replaces it with the default step.
            float gap = second != null ? s2.y - bp.y : 0f;                    // paso real = separación entre las dos más bajas
            // On a 1440-pixel-high camera the default step is 33 * 1440 / 1080 = 44 px.
            if (gap < 6f || gap > 300f) gap = 33f * cam.pixelHeight / 1080f;  // guardia
            // The anchor sits one row step below the lowest row, where the next row would be.
            anchor = new Vector2(bp.x, bp.y - gap);
            z = bp.z;
            _anchorInfo = $"rows={visible} (candidates={HudScan._rows.Count}, out-of-region={skipped}) " +
                $"bottom='{bottom.name}' screen=({HudGeometry.F(bp.x)}, {HudGeometry.F(bp.y)}) gap={HudGeometry.F(gap)} " +
                $"target=({HudGeometry.F(anchor.x)}, {HudGeometry.F(anchor.y)})";
            return true;
        }
        if (template != null)
        {
            Vector3 sp = cam.WorldToScreenPoint(template.position);
            if (sp.z > 0f)
            {
                anchor = new Vector2(sp.x, sp.y);
                z = sp.z;
                _anchorInfo = $"no HUD rows: anchor at template ({HudGeometry.F(sp.x)}, {HudGeometry.F(sp.y)})";
                if (!_loggedAnchorFallback)
                {
                    _loggedAnchorFallback = true;
                    WeaponSafetyGUI.LogInfo("[WeaponSafety] No list rows visible: the indicator uses the template as an anchor (fixed position).");
                }
                return true;
            }
        }
        _anchorInfo = "no anchor (no rows and no template)";
        return false;
    }

    internal static void PlaceIndicator(Transform clone, Transform template, bool log)
    {
        Camera cam = clone.GetComponentInParent<Camera>();
        if (cam == null) return;
        // Rows are refreshed before anchoring because TryGetAnchorScreen reads HudScan._rows
        // directly.
        HudScan.RefreshRows();
        // Ancla DIRECTA en el icono de la linterna: indicador a su IZQUIERDA, misma altura.
        // Sin icono visible → la estimación por filas.
        bool iconAnchored = false;
        Vector2 target = default;
        float targetZ = 0f;
        // A failure in the icon lookup is logged once and then falls through to the row anchor, so
        // placement still happens.
        try { iconAnchored = TryIconAnchor(cam, out target, out targetZ); }
        catch (Exception ex)
        {
            if (!_loggedIconFail)
            {
                _loggedIconFail = true;
                WeaponSafetyGUI.LogInfo("The flashlight icon anchor failed (" + ex.GetType().Name + "): using the weapon list.");
            }
        }
        if (!iconAnchored && !TryGetAnchorScreen(cam, template, out target, out targetZ)) return;   // fallback por filas
        target.x += ModConfig.OffsetX.Value;     // ajuste del usuario: desplazar el indicador completo
        target.y += ModConfig.OffsetY.Value;
        // A non-negative _marginRight overrides the default padding; otherwise 14 px is scaled by
        // height, e.g. 14 * 720 / 1080 ≈ 9.3 px at 720p.
        target.x -= (Chip._marginRight >= 0f ? Chip._marginRight : BaseChipPadding * cam.pixelHeight / 1080f)
            + HudGeometry.ExtraPadding(cam);
        _anchorTarget = target;
        // The kind is taken from the _anchorInfo prefix, so the "saved box" wording in
        // TryIconAnchor must stay in step with this string.
        string kind = !iconAnchored ? "rows" : _anchorInfo.StartsWith("flashlight-icon (sun, saved box", StringComparison.Ordinal) ? "icon-saved" : "flashlight-icon";
        // Log discreto (una vez por cambio de anclaje) con las cifras del cálculo.
        if (log && !string.Equals(kind, _previousAnchorKind, StringComparison.Ordinal))
        {
            _previousAnchorKind = kind;
            WeaponSafetyGUI.LogDebug("[indicator] anchor -> " + kind + ": " + _anchorInfo);
        }
        // Only the icon path uses the correcting placement, because its target is a right edge;
        // the row path sets the pivot position directly.
        if (iconAnchored) PlaceByRect(clone, cam, target, targetZ); else clone.position = cam.ScreenToWorldPoint(new Vector3(target.x, target.y, targetZ));

        // desplaza el indicador hacia la cámara a lo largo de la mira, acotado a la distancia libre
        // (nearClip + 5).
        float depthOffset = ModConfig.DepthOffset.Value;
        if (depthOffset > 0f)
        {
            Vector3 toCam = cam.transform.position - clone.position;
            float along = Vector3.Dot(clone.position - cam.transform.position, cam.transform.forward);
            // The push toward the camera is limited so the clone stays at least nearClipPlane + 5
            // in front along the view axis; with no room it is not moved.
            float room = along - (cam.nearClipPlane + 5f);
            if (room > 0f && toCam.sqrMagnitude > 0.0001f)
                clone.position += toCam.normalized * Mathf.Min(depthOffset, room);
        }

        // comprobación DESPUÉS de moverlo: si queda fuera del frame, se recoloca dentro con un margen de 24 px.
        Vector3 sp = cam.WorldToScreenPoint(clone.position);
        float cl = Mathf.Clamp(sp.x, 24f, cam.pixelWidth - 24f);
        float cb = Mathf.Clamp(sp.y, 24f, cam.pixelHeight - 24f);
        // The clamp runs after the depth shift because that move can change the projected screen
        // position.
        if (!Mathf.Approximately(cl, sp.x) || !Mathf.Approximately(cb, sp.y))
        {
            clone.position = cam.ScreenToWorldPoint(new Vector3(cl, cb, sp.z));
            if (log && !_loggedClamped)
            {
                _loggedClamped = true;
                WeaponSafetyGUI.LogInfo($"Indicator out of frame at ({HudGeometry.F(sp.x)}, {HudGeometry.F(sp.y)}): " +
                    $"clamped to ({HudGeometry.F(cl)}, {HudGeometry.F(cb)}). anchor: {_anchorInfo}");
            }
        }
        else _loggedClamped = false;
        // Moving the clone to last sibling draws it above the other children of its parent.
        clone.SetAsLastSibling();
        Chip.ManageChip(clone, cam);
    }
}
