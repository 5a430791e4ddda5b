// The loader's and the game's part, on the stand-ins in stubs/: the game lays out its HUD, the loader
// loads the plugin, then each command read from standard input is followed by a frame of the game.
using System;
using System.Globalization;
using System.Linq;
using Gear;
using Player;
using UnityEngine;
using WeaponSafety;

// One frame at 60 fps. The wait command turns seconds into a frame count with it: wait 0.5 gives
// 0.5 / (1/60) = 30 frames.
const float FrameTime = 1f / 60f;
const string Usage = "usage: level | lobby | press KEY | release KEY | wait SECONDS | wield rifle|shotgun|tool | fire | "
    + "sound single|burst|synced|oneshot|autostart | hud off|on | show";

// The game: three rows, the rifle wielded, outside a level until "level".
var items = new ItemEquippable[]
{
    new GameObject("Rifle").AddComponent<BulletWeapon>(),
    new GameObject("Shotgun").AddComponent<Shotgun>(),
    new GameObject("Tool").AddComponent<ItemEquippable>(),
};
// Spawning lays out the HUD rows in this item order and wields the rifle, so the HUD and a wielded
// item already exist when the plugin is loaded below.
PlayerInventoryBase inventory = PlayerManager.SpawnLocalPlayer(items).Inventory;

// The loader: constructing the plugin reads BepInEx/config/Aldefen.WeaponSafety.cfg.
new Plugin().Load();

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg = words.Length > 1 ? words[1].ToLowerInvariant() : "";
    // Every command steps one frame, even an unknown one that only prints usage. Only wait changes
    // the count: wait 0, or any time under half a frame, rounds to 0 and steps none.
    int frames = 1;
    // This is taken before the switch, so fire and sound act on the item that was wielded before
    // this command. It is null when the wielded item has no BulletWeapon, as for the tool.
    BulletWeapon? gun = inventory.WieldedItem.GetComponent<BulletWeapon>();
    string command = words[0].ToLowerInvariant();
    switch (command)
    {
        case "level": GameStateManager.Current.m_currentStateName = eGameStateName.InLevel; break;
        case "lobby": GameStateManager.Current.m_currentStateName = eGameStateName.Lobby; break;
        // The key name is parsed case-insensitively. An unknown key name fails the guard and falls
        // to the usage line.
        case "press" or "release" when Enum.TryParse(arg, true, out KeyCode key):
            Input.SetKey(key, command == "press");
            break;
        // A negative or unparsable time falls through to usage. Parsing ignores the machine's
        // culture, so 0.5 always reads as half a second.
        case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) && seconds >= 0f:
            frames = (int)Math.Round(seconds / FrameTime);
            break;
        // Both sides are lowercased, so the GameObject name matches case-insensitively. An unknown
        // name fails the pattern and prints usage.
        case "wield" when items.FirstOrDefault(i => i.name.ToLowerInvariant() == arg) is ItemEquippable item:
            inventory.Wield(item);
            break;
        // This guard must stay ahead of the plain fire case, which dereferences gun without a
        // check.
        case "fire" or "sound" when gun == null:
            Console.WriteLine("no gun wielded");
            break;
        case "fire":
            // The counts are taken before firing, so the output reports only what this one call
            // added. The last recorded sound is the newest.
            int shots = gun.Shots, sounds = gun.SoundsPlayed.Count;
            gun.Fire();
            Console.WriteLine($"{gun.name}: {(gun.Shots > shots ? "shot fired" : "no shot")}, "
                + $"sound: {(gun.SoundsPlayed.Count > sounds ? gun.SoundsPlayed[^1] : "none")}");
            break;
        // The ! rests on the null case above. An unknown sound name makes Sound return null, fails
        // the pattern and prints usage.
        case "sound" when Sound(gun!, arg) is Action play:
            int before = gun.SoundsPlayed.Count;
            play();
            Console.WriteLine($"{gun.name} {arg} sound: {(gun.SoundsPlayed.Count > before ? "played" : "silent")}");
            break;
        case "hud" when arg is "on" or "off":
            // This toggles the player layer root, which holds the canvas and rows, so show reports
            // hidden for any looked-up object under it.
            GuiManager.PlayerLayer.Root.gameObject.SetActive(arg == "on");
            break;
        case "show":
            Show("label", "WeaponSafety_Status");
            Show("chip", "WeaponSafety_Fondo");
            break;
        default: Console.WriteLine(Usage); break;
    }
    // The frames run after the command, so the command's effect is already in place when they
    // step.
    for (int i = 0; i < frames; i++) PlayerLoop.Step(FrameTime);
}

// Maps a sound name to that gun's trigger method as a bound delegate. Any other name gives null.
static Action? Sound(BulletWeapon gun, string name) => name switch
{
    "single" => gun.TriggerSingleFireAudio,
    "burst" => gun.TriggerBurstFireAudio,
    "synced" => gun.TriggerSyncedAutoFirePerShotAudio,
    "oneshot" => gun.TriggerBurstFireOneShotAudio,
    "autostart" => gun.TriggerAutoFireStartAudio,
    _ => null,
};

// What the screen shows of a plugin object: its text, colour and box in screen pixels.
static void Show(string what, string objectName)
{
    Transform root = GuiManager.Current.m_root;
    // Inactive objects are included, so a disabled one reports hidden rather than absent. The
    // first match by name wins.
    Transform? t = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == objectName);
    if (t == null) { Console.WriteLine($"{what}: absent"); return; }
    if (!t.gameObject.activeInHierarchy) { Console.WriteLine($"{what}: hidden"); return; }
    // Takes the first camera under the GUI root, which in this layout is GUI_Camera.
    Camera cam = root.GetComponentsInChildren<Camera>(true)[0];
    Renderer renderer = t.GetComponent<Renderer>();
    // Only the two bounds corners are projected, giving the box in pixels with y counted from the
    // screen's bottom.
    Vector3 min = cam.WorldToScreenPoint(renderer.bounds.min), max = cam.WorldToScreenPoint(renderer.bounds.max);
    var text = t.GetComponent<TMPro.TMP_Text>();
    // A text object reports its own colour. Anything else, such as the chip, reports its
    // material's _Color.
    Color color = text != null ? text.color : renderer.sharedMaterial.GetColor("_Color");
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}colour #{2} at ({3:F0}, {4:F0})-({5:F0}, {6:F0})",
        what, text != null ? $"'{text.text}' " : "", ColorUtility.ToHtmlStringRGBA(color), min.x, min.y, max.x, max.y));
}
