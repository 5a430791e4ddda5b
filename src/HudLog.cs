namespace WeaponSafety;

/// <summary>
/// Every log line of the plugin goes through here, so Log/LogLevel decides in one place what reaches
/// the BepInEx log: Off writes nothing, Normal the state changes and warnings, Debug every
/// diagnostic dump as well.
/// </summary>
internal static class HudLog
{
    internal static bool IsDebug => ModConfig.LogLevel.Value == LogDetail.Debug;

    private static bool Normal => ModConfig.LogLevel.Value >= LogDetail.Normal;

    internal static void Info(string message) { if (Normal) Plugin.Logger.LogInfo(message); }
    internal static void Warning(string message) { if (Normal) Plugin.Logger.LogWarning(message); }
    internal static void Error(string message) { if (Normal) Plugin.Logger.LogError(message); }
    internal static void Debug(string message) { if (IsDebug) Plugin.Logger.LogDebug(message); }
}
