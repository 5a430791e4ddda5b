using System.Linq;
using System.Text;
using UnityEngine;
using static WeaponSafety.HudGeometry;

namespace WeaponSafety;

/// <summary>
/// The Debug-level chip diagnostics: what the chip was cloned from, its state when it changes and,
/// with Tuning/DebugScene, what else in the scene overlaps the label.
/// </summary>
internal static class ChipDiagnostics
{
    internal static bool _loggedRowChips;
    internal static string? _previousChipState;
    internal static float _nextChipDiag;
    internal static string _sceneSweepCache = "";
    internal static float _nextSceneSweep = -9999f;

    /// <summary>
    /// Logs the panel behind each visible list row beside the panel that was cloned, so a clone
    /// taken from the wrong object stands out against the rows' own panels.
    /// </summary>
    internal static void LogRowChips(Camera cam, Rect panelRect)
    {
        var sb = new StringBuilder("[chip] cloned panel ").Append(Box(panelRect)).Append("; the rows' panels:");
        foreach (Transform row in HudScan._rows)
        {
            if (row == null || !row.gameObject.activeInHierarchy || !ScreenRectOf(row, cam, out Rect rowRect)) continue;
            Transform panel = null!;
            float area = float.MaxValue;
            Chip.SearchChipUnder(row, cam, rowRect, ref panel, ref area);
            sb.Append("\n  ").Append(PathOf(row)).Append(" -> ")
              .Append(panel != null && ScreenRectOf(panel, cam, out Rect r) ? PathOf(panel) + " " + Box(r) : "no panel");
        }
        HudLog.Debug(sb.ToString());
    }

    /// <summary>
    /// Called every frame at Debug: the state is built at most once a second and logged only when it
    /// changed, and the costly scene sweep runs at most every five seconds.
    /// </summary>
    internal static void DiagnoseChip(Transform clone, Transform chip, Camera cam)
    {
        if (Time.unscaledTime < _nextChipDiag) return;
        _nextChipDiag = Time.unscaledTime + 1f;

        Renderer chipRenderer = chip.GetComponent<Renderer>();
        Renderer textRenderer = clone.GetComponent<Renderer>();
        Material? mat = chipRenderer != null ? chipRenderer.sharedMaterial : null;
        Color color = mat != null && mat.HasProperty("_Color") ? mat.GetColor("_Color") : default;
        string state = $"[chip] state: active={chip.gameObject.activeInHierarchy} chip={BoxOf(chip, cam)} label={BoxOf(clone, cam)} " +
            $"sorting chip={(chipRenderer != null ? chipRenderer.sortingOrder : "none")} label={(textRenderer != null ? textRenderer.sortingOrder : "none")} " +
            $"color={(mat != null ? ColorUtility.ToHtmlStringRGBA(color) : "no material")} alpha={F(color.a)} " +
            $"anchor=({F(Anchors._anchorTarget.x)}, {F(Anchors._anchorTarget.y)}) centerX={F(Chip._lastCenterX)} width={F(Chip._lastTargetWidth)}";
        if (state != _previousChipState)
        {
            _previousChipState = state;
            HudLog.Debug(state);
        }

        if (!ModConfig.DebugScene.Value || Time.unscaledTime < _nextSceneSweep) return;
        _nextSceneSweep = Time.unscaledTime + 5f;
        string sweep = SweepScene(clone, cam);
        if (sweep == _sceneSweepCache) return;
        _sceneSweepCache = sweep;
        HudLog.Debug(sweep);
    }

    private static string SweepScene(Transform label, Camera cam)
    {
        var sb = new StringBuilder("[chip] scene sweep: ");
        if (!ScreenRectOf(label, cam, out Rect labelRect)) return sb.Append("the label has no screen box.").ToString();
        sb.Append("overlapping the label ").Append(Box(labelRect)).Append(':');
        foreach (Component c in Object.FindObjectsOfType<Renderer>().Cast<Component>().Concat(Object.FindObjectsOfType<CanvasRenderer>()))
        {
            if (!ScreenRectOf(c.transform, cam, out Rect box) || !box.Overlaps(labelRect)) continue;
            sb.Append("\n  ").Append(c.GetType().Name).Append(' ').Append(PathOf(c.transform)).Append(' ').Append(Box(box));
            if (c is Renderer r) sb.Append(" sort=").Append(r.sortingOrder).Append(" enabled=").Append(r.enabled);
        }
        foreach (Camera c in Object.FindObjectsOfType<Camera>())
            if (new Rect(0f, 0f, c.pixelWidth, c.pixelHeight).Overlaps(labelRect))
                sb.Append("\n  Camera ").Append(PathOf(c.transform)).Append(" enabled=").Append(c.enabled);
        return sb.ToString();
    }

    private static string BoxOf(Transform t, Camera cam) => ScreenRectOf(t, cam, out Rect r) ? Box(r) : "none";

    private static string Box(Rect r) => $"({F(r.xMin)}, {F(r.yMin)})-({F(r.xMax)}, {F(r.yMax)})";
}
