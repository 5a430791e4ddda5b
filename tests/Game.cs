using System;
using System.IO;
using System.Linq;
using Gear;
using Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponSafety.Tests;

/// <summary>
/// The game and the loader as they join the plugin: the game spawns the player with a rifle, a
/// shotgun and a tool on a fresh HUD, outside a level; the loader constructs Plugin on the given
/// config file text and loads it. Frames run through the engine stand-in's player loop.
/// </summary>
internal sealed class Game
{
    internal const float FrameTime = 1f / 60f;
    internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", "Aldefen.WeaponSafety.cfg");

    internal readonly BulletWeapon Rifle = new GameObject("Rifle").AddComponent<BulletWeapon>();
    internal readonly Shotgun Shotgun = new GameObject("Shotgun").AddComponent<Shotgun>();
    internal readonly ItemEquippable Tool = new GameObject("Tool").AddComponent<ItemEquippable>();
    internal readonly StringWriter Log = new StringWriter();

    internal Game(string config = "", int rows = 3)
    {
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WeaponSafetyTests")).FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, config);
        // The previous test's plugin leaves the scene with its game.
        foreach (var old in Object.FindObjectsOfType<Plugin.WeaponSafetyBehaviour>()) Object.Destroy(old);
        PlayerManager.SpawnLocalPlayer(new ItemEquippable[] { Rifle, Shotgun, Tool }.Take(rows).ToArray());
        GameStateManager.Current.m_currentStateName = eGameStateName.Lobby;
        Input.SetKey(KeyCode.V, false);
        Console.SetOut(Log);
        new Plugin().Load();
        // Two seconds in the lobby let every timer of the previous test run out.
        Wait(2f);
    }

    internal static void Wait(float seconds)
    {
        for (int i = 0; i < (int)Math.Round(seconds / FrameTime); i++) PlayerLoop.Step(FrameTime);
    }

    internal static void Level(bool inLevel = true)
    {
        GameStateManager.Current.m_currentStateName = inLevel ? eGameStateName.InLevel : eGameStateName.Lobby;
        Wait(0.1f);
    }

    /// <summary>Holds the toggle key for the given time, then lets it go for a frame.</summary>
    internal static void Hold(float seconds)
    {
        Input.SetKey(KeyCode.V, true);
        Wait(seconds);
        Input.SetKey(KeyCode.V, false);
        Wait(FrameTime);
    }

    internal static Transform? Find(string name) =>
        GuiManager.Current.m_root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    internal static TMPro.TMP_Text Label => Find("WeaponSafety_Status")!.GetComponent<TMPro.TMP_Text>();

    /// <summary>Where the label's right edge and vertical centre are, to half a pixel.</summary>
    internal static void AssertLabelAt(float right, float centreY)
    {
        Rect label = Box("WeaponSafety_Status");
        Assert.InRange(label.xMax, right - 0.5f, right + 0.5f);
        Assert.InRange(label.center.y, centreY - 0.5f, centreY + 0.5f);
    }

    /// <summary>The object's box in screen pixels, as the HUD camera shows it.</summary>
    internal static Rect Box(string name)
    {
        Camera cam = GuiManager.Current.m_root.GetComponentsInChildren<Camera>(true)[0];
        Assert.True(HudGeometry.ScreenRectOf(Find(name)!, cam, out Rect box), name + " has no screen box");
        return box;
    }
}
