/*
 * Each test drives the plugin end to end. A fresh Game writes the given config text, spawns the
 * player and loads the plugin. The test then steps frames, moves between lobby and level and holds
 * the toggle key. It checks the guns, their sounds, the HUD label and its chip, and the console
 * log. The plugin's state is static, so every test starts with a new Game, and a test that builds
 * several checks each one right after building it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponSafety.Tests;

/// <summary>One test a job, through the plugin as the loader and the game join it.</summary>
public class JobTests
{
    [Fact]
    public void Load_BindsEveryEntryWithItsDefault_SetsTheStartingSafety_PatchesAndStartsTheBehaviour()
    {
        var game = new Game();
        // An empty config file makes the plugin write every entry with its default. The filter
        // keeps only "Key = Value" lines and skips comment lines starting with "#".
        string[] saved = File.ReadAllLines(Game.ConfigPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
        Assert.Equal(new[]
        {
            "Enabled = false", "ToggleKey = V", "KeyHoldTime = 1",
            "ColorOn = B8B8B8FF", "ColorOff = FFFFFFFF", "ChipAlpha = 0.35", "ChipPadding = 6",
            "LogLevel = Off",
            "Template = ", "OffsetX = 0", "OffsetY = 0", "SortingOrder = 1000", "DepthOffset = 60",
            "DebugTemplates = false", "DebugChipMagenta = false", "DebugScene = false",
        }, saved);
        Assert.False(WeaponSafety.IsSafetyOn);

        // A second Game reloads the plugin with Enabled on and LogLevel Normal. The safety is then
        // on from load, before any level, so the rifle's Fire is skipped.
        game = new Game("[Basic]\nEnabled = true\n[Log]\nLogLevel = Normal\n");
        Assert.True(WeaponSafety.IsSafetyOn);
        game.Rifle.Fire();
        Assert.Equal(0, game.Rifle.Shots);
        // The Game constructor destroyed the previous behaviour, so exactly one remains.
        Assert.Single(Object.FindObjectsOfType<Plugin.WeaponSafetyBehaviour>());
        Assert.Contains("WeaponSafetyBehaviour START", game.Log.ToString());
    }

    [Fact]
    public void ToggleKey_HoldEngages_TapReleases_HoldingOnDoesNotFlipAgain_NothingOutsideALevel()
    {
        new Game();
        // Outside a level, even a hold longer than the default 1 s KeyHoldTime leaves the safety
        // off.
        Game.Hold(1.5f);
        Assert.False(WeaponSafety.IsSafetyOn);

        Game.Level();
        // Inside the level, 0.5 s is under the 1 s KeyHoldTime, so this hold does not count.
        Game.Hold(0.5f);
        Assert.False(WeaponSafety.IsSafetyOn);
        // Held on for three KeyHoldTimes, the key engages the safety once.
        Game.Hold(3f);
        Assert.True(WeaponSafety.IsSafetyOn);
        // A 0.05 s tap is enough to release the safety; only engaging it needs the full hold.
        Game.Hold(0.05f);
        Assert.False(WeaponSafety.IsSafetyOn);
        Game.Hold(1.05f);
        Assert.True(WeaponSafety.IsSafetyOn);
        // The press that releases it, held on, does not engage it again.
        Game.Hold(3f);
        Assert.False(WeaponSafety.IsSafetyOn);
    }

    [Fact]
    public void Fire_IsSkippedWhileTheSafetyIsOn_AndShootsWhenItIsOff()
    {
        // With Enabled set, the safety starts on, so both weapon kinds skip Fire and play no
        // sound.
        var game = new Game("[Basic]\nEnabled = true\n");
        game.Rifle.Fire();
        game.Shotgun.Fire();
        Assert.Equal((0, 0), (game.Rifle.Shots, game.Shotgun.Shots));
        Assert.Empty(game.Rifle.SoundsPlayed.Concat(game.Shotgun.SoundsPlayed));

        Game.Level();
        // A tap in the level releases the safety; each gun then fires once and plays its own
        // sound.
        Game.Hold(0.05f);
        game.Rifle.Fire();
        game.Shotgun.Fire();
        Assert.Equal((1, 1), (game.Rifle.Shots, game.Shotgun.Shots));
        Assert.Equal(new[] { "single", "oneshot" }, game.Rifle.SoundsPlayed.Concat(game.Shotgun.SoundsPlayed));
    }

    [Fact]
    public void Sound_TheFiveFiringSoundsAreSkippedForTriggerAudioWhileOn_AndPlayWhenOff()
    {
        var game = new Game("[Basic]\nEnabled = true\n");
        var rifle = game.Rifle;
        // A recognisable cooldown value shows that the trigger-audio calls still arrive while the
        // sounds themselves are skipped.
        rifle.m_audioCooldownEnd = 42f;
        System.Action[] sounds =
        {
            rifle.TriggerSingleFireAudio, rifle.TriggerBurstFireAudio, rifle.TriggerSyncedAutoFirePerShotAudio,
            rifle.TriggerBurstFireOneShotAudio, rifle.TriggerAutoFireStartAudio,
        };
        foreach (var play in sounds) play();
        Assert.Empty(rifle.SoundsPlayed);
        // Each of the five calls reaches TriggerAudioCalls with the 42 set above, yet none of them
        // adds to SoundsPlayed.
        Assert.Equal(Enumerable.Repeat(42f, 5), rifle.TriggerAudioCalls);

        Game.Level();
        Game.Hold(0.05f);
        foreach (var play in sounds) play();
        Assert.Equal(new[] { "single", "burst", "synced", "oneshot", "autostart" }, rifle.SoundsPlayed);
    }

    [Fact]
    public void Label_ShowsTheStateInItsColour_FollowsAToggle_HidesOutsideTheLevelAndComesBack()
    {
        new Game();
        // No label exists outside a level. Entering one creates it, white from the default
        // ColorOff.
        Assert.Null(Game.Find("WeaponSafety_Status"));
        Game.Level();
        Assert.Equal(("SAFETY OFF", Color.white), (Game.Label.text, Game.Label.color));

        Game.Hold(1.05f);
        Assert.Equal("SAFETY ON", Game.Label.text);
        // Once the 1.05 s hold engages the safety, the default ColorOn B8B8B8FF colours the label.
        Assert.Equal("B8B8B8FF", ColorUtility.ToHtmlStringRGBA(Game.Label.color));

        Game.Level(false);
        // Leaving the level only deactivates the label, and returning brings it back with its
        // state text kept.
        Assert.False(Game.Find("WeaponSafety_Status")!.gameObject.activeInHierarchy);
        Game.Level();
        Assert.True(Game.Find("WeaponSafety_Status")!.gameObject.activeInHierarchy);
        Assert.Equal("SAFETY ON", Game.Label.text);

        // A label lost in play is made again, and it too gets the list text's outline material.
        Object.Destroy(Game.Label.gameObject);
        Game.Wait(0.5f);
        Assert.Equal("HUD_Font Material (WeaponSafety)", Game.Label.fontSharedMaterial.name);
    }

    [Fact]
    public void Placement_LeftOfTheIcon_KeepsItsBoxFor1Point5s_ThenOneRowStepBelowTheList_MovedByTheOffsets()
    {
        new Game();
        Game.Level();
        // The icon spans x 1816-1844 around y 100: its 8 px gap, the 14 px row margin and the 6 px
        // ChipPadding put the label's right edge at 1788.
        Game.AssertLabelAt(1788f, 100f);

        // Right after the icon is destroyed, the label keeps its old box: one second later it is
        // still at 1788, 100.
        Object.Destroy(Game.Find("IconDisplay")!.gameObject);
        Game.Wait(1f);
        Game.AssertLabelAt(1788f, 100f);

        // The lowest row is at y 140, the one above at 180; the rows end at x 1794.
        Game.Wait(1f);
        // After two seconds it anchors to the rows. One row step (180 − 140 = 40) under the lowest
        // row gives centre y 100, and the right edge sits 20 px left of the rows' end at 1794.
        Game.AssertLabelAt(1774f, 100f);

        ModConfig.OffsetX.Value = -30f;
        ModConfig.OffsetY.Value = 12f;
        Game.Wait(Game.FrameTime);
        // The offsets apply within a frame: 1774 − 30 = 1744 and 100 + 12 = 112.
        Game.AssertLabelAt(1744f, 112f);
    }

    [Fact]
    public void Chip_ClonedFromTheRowPanel_SitsBehindTheLabelWithChipAlpha_AndStopsShortOfTheIcon()
    {
        // ChipAlpha 0.5 makes the chip's alpha distinguishable from the 0.35 default.
        new Game("[Colours]\nChipAlpha = 0.5\n");
        Game.Level();
        Rect chip = Game.Box("WeaponSafety_Fondo"), label = Game.Box("WeaponSafety_Status");
        Assert.True(chip.xMin < label.xMin && chip.yMin < label.yMin && chip.yMax > label.yMax);
        // The chip's right edge must stay left of the icon's 8 px gap, at x 1808, within half a
        // pixel.
        Assert.True(chip.xMax <= 1816f - 8f + 0.5f, $"the chip reaches x {chip.xMax}, over the icon");

        var chipRenderer = Game.Find("WeaponSafety_Fondo")!.GetComponent<SpriteRenderer>();
        // The chip draws behind the label both by a lower sorting order and by a larger z.
        Assert.True(chipRenderer.sortingOrder < Game.Find("WeaponSafety_Status")!.GetComponent<Renderer>().sortingOrder);
        Assert.Equal(0.5f, chipRenderer.sharedMaterial.GetColor("_Color").a);
        Assert.True(chipRenderer.transform.position.z > Game.Label.transform.position.z, "the chip is not behind the label");
    }

    [Fact]
    public void LogLevels_OffWritesNothing_NormalTheStateChanges_DebugTheDiagnosticDumps()
    {
        var game = new Game();
        Game.Level();
        Game.Hold(1.05f);
        // At the default LogLevel Off, even a toggle writes nothing to the console.
        Assert.Equal("", game.Log.ToString());

        game = new Game("[Log]\nLogLevel = Normal\n");
        Game.Level();
        Game.Hold(1.05f);
        string log = game.Log.ToString();
        Assert.Contains("[Info:WeaponSafety] [snapshot] key V (held -> safety ON)", log);
        Assert.DoesNotContain("[Debug:", log);

        game = new Game("[Log]\nLogLevel = Debug\n[Tuning]\nDebugTemplates = true\n");
        // This static flag is reset, so a value left by an earlier test cannot affect the template
        // dump expected below.
        HudScan._loggedTemplates = false;
        Game.Level();
        log = game.Log.ToString();
        // Debug adds the chip diagnostics. With DebugTemplates on, it also lists the HUD's TMP
        // texts by path, with their count.
        Assert.Contains("[Debug:WeaponSafety] [chip] state: active=True", log);
        Assert.Contains("[Debug:WeaponSafety] [chip] cloned panel", log);
        Assert.Contains("InvItem_Rifle/ArchetypeName [TextMeshPro]", log);
        Assert.Contains("9 TMP texts in the HUD.", log);
    }
}
