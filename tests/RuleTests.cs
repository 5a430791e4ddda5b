/*
 * Each test checks one rule under several inputs. It builds a fresh Game for each case where the
 * plugin's static state would otherwise carry over. Results are read from the label's colour and
 * box, the chip's material colour, the chosen template and the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponSafety.Tests;

/// <summary>The rules and error paths that the jobs rest on, related cases grouped.</summary>
public class RuleTests
{
    [Fact]
    public void HexColours_WithOrWithoutHash_RRGGBBOrRRGGBBAA_EmptyOrBadKeepsThePreviousColour()
    {
        new Game();
        Game.Level();
        // The cases depend on their order. A lowercase six-digit value without "#" gets full
        // alpha, and an eight-digit value with "#" keeps its 80 alpha. The empty and non-hex
        // values then leave that second colour in place.
        foreach (var (config, shown) in new[] { ("00ff00", "00FF00FF"), ("#FF000080", "FF000080"), ("", "FF000080"), ("nothex", "FF000080") })
        {
            ModConfig.ColorOff.Value = config;
            Game.Wait(Game.FrameTime);
            Assert.Equal(shown, ColorUtility.ToHtmlStringRGBA(Game.Label.color));
        }
    }

    [Fact]
    public void Template_TheFilterWins_ElseTheWieldedRow_AnInactiveOneIsRefused_WithAWarningAndARetryASecondLater()
    {
        new Game("[Tuning]\nTemplate = InvItem_Tool/ArchetypeName\n");
        Game.Level();
        // A Template filter picks the text at that path.
        Assert.EndsWith("InvItem_Tool/ArchetypeName", HudGeometry.PathOf(HudScan._template));

        var game = new Game();
        // With no filter, wielding the shotgun makes its row the template.
        Player.PlayerManager.GetLocalPlayerAgent().Inventory.Wield(game.Shotgun);
        Game.Level();
        Assert.EndsWith("InvItem_Shotgun/ArchetypeName", HudGeometry.PathOf(HudScan._template));

        game = new Game("[Log]\nLogLevel = Normal\n[Tuning]\nTemplate = SlimArchetypeName\n");
        Game.Level();
        // A filter naming an inactive text is refused: there is no label, and the log gets a
        // warning with its reason.
        Assert.Null(Game.Find("WeaponSafety_Status"));
        Assert.Contains("[Warning:WeaponSafety] [WeaponSafety] No HUD text found to clone.", game.Log.ToString());
        Assert.Contains("reason: the template is not active in the hierarchy", game.Log.ToString());
        ModConfig.StyleTemplate.Value = "";
        // After the filter is cleared, half a second is too soon but a full second is enough,
        // because the search is retried a second after the failure.
        Game.Wait(0.5f);
        Assert.Null(Game.Find("WeaponSafety_Status"));
        Game.Wait(0.5f);
        Assert.NotNull(Game.Find("WeaponSafety_Status"));
    }

    [Fact]
    public void HiddenHud_PausesTheLabel_AndItsReturnResumesIt()
    {
        new Game();
        GameObject hud = GuiManager.PlayerLayer.Root.gameObject;
        hud.SetActive(false);
        Game.Level();
        Game.Wait(1.5f);
        // While the HUD root is inactive, no label is made, even 1.5 s into the level.
        Assert.Null(Game.Find("WeaponSafety_Status"));
        hud.SetActive(true);
        Game.Wait(1f);
        Transform label = Game.Find("WeaponSafety_Status")!;
        Assert.True(label.gameObject.activeInHierarchy);

        hud.SetActive(false);
        Game.Wait(0.1f);
        // Hiding the HUD again deactivates the chip itself, not just its parent.
        Assert.False(Game.Find("WeaponSafety_Fondo")!.gameObject.activeSelf);
        hud.SetActive(true);
        Game.Wait(0.1f);
        // The same label object comes back, together with its chip; no new label is made.
        Assert.Same(label, Game.Find("WeaponSafety_Status"));
        Assert.True(label.gameObject.activeInHierarchy && Game.Find("WeaponSafety_Fondo")!.gameObject.activeInHierarchy);
    }

    [Fact]
    public void RowAnchor_OneRowGetsTheDefaultStep_NoRowInTheRegionFallsBackToTheTemplate()
    {
        new Game(rows: 1);
        Object.Destroy(Game.Find("IconDisplay")!.gameObject);
        Game.Level();
        // The only row is at y 220: 33 px below it at 1080p.
        Game.AssertLabelAt(1774f, 187f);

        // Moved left of the screen's centre, the row is out of the region; its text ends at x 880.
        GuiManager.PlayerLayer.Inventory.m_root.localPosition = new Vector3(-900f, 0f, 0f);
        Game.Wait(Game.FrameTime);
        // The fallback uses the template's own line. The centre stays at the row's y 220, and the
        // right edge is 20 px left of the text's end at 880.
        Game.AssertLabelAt(860f, 220f);

        // Moved to the upper part of the screen, it is out of the region too.
        GuiManager.PlayerLayer.Inventory.m_root.localPosition = new Vector3(0f, 600f, 0f);
        Game.Wait(Game.FrameTime);
        // The moved row sits at 220 + 600 = 820, which again becomes the label's centre.
        Game.AssertLabelAt(1760f, 820f);
    }

    [Fact]
    public void ChipTint_FromTheSpriteTexture_ByTheRuleWhenNothingCanBeRead_AndMagentaOnRequest()
    {
        new Game();
        Game.Level();
        // Read from the panel sprite, the tint carries the default ChipAlpha 0.35 as alpha 0x59
        // (0.35 × 255 ≈ 89).
        Assert.Equal("334C6659", ChipColor());

        // Nothing to read: a mid colour of the sprite is kept, a bright one turns dark grey.
        foreach (var (spriteColor, tint) in new[] { (new Color(0.5f, 0.2f, 0.2f), "80333359"), (Color.white, "21212159") })
        {
            new Game();
            var clear = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            clear.Apply();
            Sprite transparent = Sprite.Create(clear, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 8f);
            foreach (var panel in GuiManager.Current.m_root.GetComponentsInChildren<SpriteRenderer>(true).Where(r => r.name == "Panel"))
                (panel.sprite, panel.color) = (transparent, spriteColor);
            Game.Level();
            // For the mid colour, each channel passes through (0.5 → 0x80, 0.2 → 0x33), and the
            // alpha is still 0x59.
            Assert.Equal(tint, ChipColor());
        }

        new Game("[Tuning]\nDebugChipMagenta = true\n");
        Game.Level();
        // Magenta comes with full alpha FF rather than ChipAlpha.
        Assert.Equal("FF00FFFF", ChipColor());
    }

    /// <summary>
    /// Reads the chip's material _Color as an RRGGBBAA hex string.
    /// </summary>
    private static string ChipColor() => ColorUtility.ToHtmlStringRGBA(
        Game.Find("WeaponSafety_Fondo")!.GetComponent<SpriteRenderer>().sharedMaterial.GetColor("_Color"));
}
