using System.Globalization;
using UnityEngine;

namespace WeaponSafety;

/// <summary>
/// Screen-space measures of HUD objects, shared by the anchor, the chip and the diagnostics, so all
/// of them compare boxes taken the same way.
/// </summary>
internal static class HudGeometry
{
    /// <summary>
    /// The transform's box in screen pixels: from its own Renderer, else from its RectTransform's
    /// corners, else from the active renderers below it. False when it has none of them or any
    /// corner lies behind the camera, where a projection means nothing.
    /// </summary>
    internal static bool ScreenRectOf(Transform t, Camera cam, out Rect rect)
    {
        rect = default;
        Renderer own = t.GetComponent<Renderer>();
        if (own != null) return Project(own.bounds, cam, out rect);
        if (t is RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return Project(corners, cam, out rect);
        }

        bool any = false;
        Bounds all = default;
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
        {
            if (any) all.Encapsulate(r.bounds);
            else { all = r.bounds; any = true; }
        }
        return any && Project(all, cam, out rect);
    }

    // All eight corners are projected, so the box stays right whatever the camera's orientation.
    private static bool Project(Bounds b, Camera cam, out Rect rect)
    {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
        return Project(corners, cam, out rect);
    }

    private static bool Project(Vector3[] corners, Camera cam, out Rect rect)
    {
        rect = default;
        float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
        foreach (Vector3 corner in corners)
        {
            Vector3 sp = cam.WorldToScreenPoint(corner);
            if (sp.z <= 0f) return false;
            xMin = Mathf.Min(xMin, sp.x); xMax = Mathf.Max(xMax, sp.x);
            yMin = Mathf.Min(yMin, sp.y); yMax = Mathf.Max(yMax, sp.y);
        }
        rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        return true;
    }

    /// <summary>The "Root/Child/Leaf" path, for the log and the Tuning/Template filter.</summary>
    internal static string PathOf(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>A number for the log: invariant culture, at most two decimals.</summary>
    internal static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Colours/ChipPadding is given in pixels at 1080p; this is its size on this camera.</summary>
    internal static float ExtraPadding(Camera cam) => ModConfig.ChipPadding.Value * cam.pixelHeight / 1080f;
}
