/*
 * Binds every setting to the BepInEx config file and exposes each entry as a static property. Load
 * must run before any property is read, because each one is null until then. Each Bind call
 * creates the entry with its default and description when the file lacks it, or returns the stored
 * one. Entries sit in the sections Basic, Colours, Log and Tuning. Readers such as Indicator go
 * through Value on each use, so a changed value is seen on their next read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WeaponSafety
{
    // All knobs, grouped by who touches them: Basic is gameplay (what a
    // player wants to change), Log and Tuning are operator facilities.
    // Colours are hex RRGGBB or RRGGBBAA; empty or invalid keeps the
    // previous value.
    internal static class ModConfig
    {
        /// <summary>
        /// Gameplay entries: whether the safety starts on, which key toggles it, and how many
        /// seconds the key must be held.
        /// </summary>
        public static ConfigEntry<bool> SafetyEnabled { get; private set; }
        public static ConfigEntry<KeyCode> ToggleKey { get; private set; }
        public static ConfigEntry<float> KeyHoldTime { get; private set; }

        /// <summary>
        /// Colour strings are parsed by Indicator.SafetyColor, and only when their text changes.
        /// </summary>
        public static ConfigEntry<string> ColorOn { get; private set; }
        public static ConfigEntry<string> ColorOff { get; private set; }
        /// <summary>
        /// ChipAlpha is an opacity from 0 to 1. ChipPadding is given in pixels at 1080p and scales
        /// with resolution, per its description.
        /// </summary>
        public static ConfigEntry<float> ChipAlpha { get; private set; }
        public static ConfigEntry<float> ChipPadding { get; private set; }

        /// <summary>
        /// LogDetail levels Off, Normal and Debug, defaulting to Off.
        /// </summary>
        public static ConfigEntry<LogDetail> LogLevel { get; private set; }

        /// <summary>
        /// Tuning entries: the HUD template filter, screen-pixel offsets, draw order, depth pull
        /// and debug switches.
        /// </summary>
        public static ConfigEntry<string> StyleTemplate { get; private set; }
        public static ConfigEntry<float> OffsetX { get; private set; }
        public static ConfigEntry<float> OffsetY { get; private set; }
        /// <summary>
        /// Read by Indicator.TryCreate when it sets up the clone's MeshRenderer, so a change takes
        /// effect on the next creation.
        /// </summary>
        public static ConfigEntry<int> SortingOrder { get; private set; }
        public static ConfigEntry<float> DepthOffset { get; private set; }
        public static ConfigEntry<bool> DebugTemplates { get; private set; }
        public static ConfigEntry<bool> DebugChipMagenta { get; private set; }
        public static ConfigEntry<bool> DebugScene { get; private set; }

        /// <summary>
        /// Must be called once with the plugin's ConfigFile before anything reads these properties.
        /// Calling it again rebinds every property to the entries of the file passed in.
        /// </summary>
        public static void Load(ConfigFile config)
        {
            SafetyEnabled = config.Bind("Basic", "Enabled", false,
                "Enable the weapon safety by default.");
            ToggleKey = config.Bind("Basic", "ToggleKey", KeyCode.V,
                "The button to toggle the weapon safety.");
            KeyHoldTime = config.Bind("Basic", "KeyHoldTime", 1.0f,
                "The time in seconds the toggle key must be held to toggle the safety.");

            // The defaults are written without '#'; ParseHexColor adds it before parsing.
            ColorOn = config.Bind("Colours", "ColorOn", "B8B8B8FF",
                "Text colour while the safety is ON, as hex: RRGGBB or RRGGBBAA (alpha included). Default B8B8B8FF = the HUD grey used by the weapon rows.");
            ColorOff = config.Bind("Colours", "ColorOff", "FFFFFFFF",
                "Text colour while the safety is OFF, as hex: RRGGBB or RRGGBBAA (alpha included). Default FFFFFFFF = plain white, like the weapon name in its row.");
            ChipAlpha = config.Bind("Colours", "ChipAlpha", 0.35f,
                "Opacity of the background chip behind the text, 0 = fully transparent, 1 = solid. The weapon rows themselves draw at about 0.05, so values around 0.2-0.5 read as 'like the rows' without disappearing.");
            ChipPadding = config.Bind("Colours", "ChipPadding", 6f,
                "Breathing room inside the chip around the text, in screen pixels at 1080p (0 = exactly the weapon row margins). It scales with resolution.");

            // Default Off writes nothing, per the description. Debug adds the full dumps and costs
            // frame time.
            LogLevel = config.Bind("Log", "LogLevel", LogDetail.Off,
                "How much is written to the BepInEx log. Off = nothing, Normal = state changes only (created, safety toggled, warnings), Debug = every diagnostic dump (chip state, indicator state, scene sweep). Debug is noisy and costs FPS.");

            // An empty string leaves the choice of template to auto-detection.
            StyleTemplate = config.Bind("Tuning", "Template", "",
                "Substring of the HUD text object to clone as style source (e.g. the weapon text). Leave empty for auto-detection. Set LogLevel to Debug to list every HUD text.");
            OffsetX = config.Bind("Tuning", "OffsetX", 0f,
                "Extra horizontal offset in SCREEN pixels added on top of the anchor. The anchor is dynamic: next to the flashlight icon (the little sun in the HUD), or below the last row of the weapon list if that icon is missing. The text is right-aligned, so positive = right (closer to the sun) and negative = left.");
            OffsetY = config.Bind("Tuning", "OffsetY", 0f,
                "Extra vertical offset in SCREEN pixels added on top of the anchor (positive = up, negative = down). The anchor already sits on the same line as the flashlight icon, or below the last row of the weapon list.");
            SortingOrder = config.Bind("Tuning", "SortingOrder", 1000,
                "Sorting order of the indicator renderer. Higher values draw on top of the HUD panels.");
            // Default 60 world units. A value of 0 keeps the template's depth exactly, per the
            // description.
            DepthOffset = config.Bind("Tuning", "DepthOffset", 60f,
                "How far (world units) the indicator is pulled in front of the HUD plane so no panel background can cover it. Capped automatically to stay inside the camera frustum. Set to 0 to keep the template depth exactly.");
            DebugTemplates = config.Bind("Tuning", "DebugTemplates", false,
                "Log every TextMeshProUGUI found in the HUD (path, font, size, color) so you can pick one.");
            DebugChipMagenta = config.Bind("Tuning", "DebugChipMagenta", false,
                "Paint the safety background chip solid magenta (opaque) to check whether it is drawn at all. Set back to false once the check is done.");
            DebugScene = config.Bind("Tuning", "DebugScene", false,
                "Deep scene sweep for chip diagnostics: scans every Renderer, CanvasRenderer and Camera in the level looking for objects that overlap the indicator. Costs FPS, so leave it false unless you are investigating something.");
        }
    }
}
