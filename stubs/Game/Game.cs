// Stand-in for the game's own types that the plugin touches: the guns and their firing sounds, the
// game state, the local player with its inventory, and the player HUD, which it lays out plainly on
// the player's spawn. Each gun records what it did (shots, sounds, TriggerAudio calls) so that a
// caller can see it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Gear;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gear
{
    public class ItemEquippable : MonoBehaviour { }

    public class BulletWeapon : ItemEquippable
    {
        public float m_audioCooldownEnd;

        public int Shots;
        public readonly List<string> SoundsPlayed = new List<string>();
        public readonly List<float> TriggerAudioCalls = new List<float>();

        // NoInlining keeps every call going through the method, where the plugin's patches sit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire()
        {
            Shots++;
            TriggerSingleFireAudio();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSingleFireAudio() => PlaySound("single");
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireAudio() => PlaySound("burst");
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSyncedAutoFirePerShotAudio() => PlaySound("synced");
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireOneShotAudio() => PlaySound("oneshot");
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAutoFireStartAudio() => PlaySound("autostart");

        /// <summary>Sends the queued shot sound, due until cooldownEnd.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerAudio(float cooldownEnd) => TriggerAudioCalls.Add(cooldownEnd);

        private void PlaySound(string sound)
        {
            m_audioCooldownEnd = Time.unscaledTime + 0.1f;
            SoundsPlayed.Add(sound);
            TriggerAudio(m_audioCooldownEnd);
        }
    }

    public class Shotgun : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire()
        {
            Shots++;
            TriggerBurstFireOneShotAudio();
        }
    }
}

namespace Agents
{
    public class PlayerAgent
    {
        public Player.PlayerInventoryBase Inventory { get; internal set; }
    }
}

namespace Player
{
    public class PlayerInventoryBase
    {
        internal readonly List<ItemEquippable> _items = new List<ItemEquippable>();

        public ItemEquippable WieldedItem { get; private set; }

        /// <summary>Takes the item in hand and marks its row of the HUD as the wielded one.</summary>
        public void Wield(ItemEquippable item)
        {
            WieldedItem = item;
            List<PUI_InventoryItem> rows = GuiManager.PlayerLayer.Inventory._rows;
            for (int i = 0; i < rows.Count; i++)
                rows[i].CurrentState = _items[i] == item ? ePUI_InventortyItemState.Wielded : ePUI_InventortyItemState.Normal;
        }
    }

    public static class PlayerManager
    {
        private static PlayerAgent _localPlayer;

        public static PlayerAgent GetLocalPlayerAgent() => _localPlayer;

        /// <summary>Spawns the local player carrying these items, lays out its HUD and wields the first.</summary>
        public static PlayerAgent SpawnLocalPlayer(params ItemEquippable[] items)
        {
            _localPlayer = new PlayerAgent { Inventory = new PlayerInventoryBase() };
            _localPlayer.Inventory._items.AddRange(items);
            GuiManager.LayOutPlayerHud(items);
            _localPlayer.Inventory.Wield(items[0]);
            return _localPlayer;
        }
    }
}

public enum eGameStateName { Lobby, InLevel }

public class GameStateManager
{
    public static GameStateManager Current { get; } = new GameStateManager();

    public eGameStateName m_currentStateName = eGameStateName.Lobby;
}

public enum ePUI_InventortyItemState { Normal = 0, Wielded = 2 }

public class PUI_InventoryItem : MonoBehaviour
{
    public ePUI_InventortyItemState CurrentState;
    public TMP_Text m_selected_archetypeName, m_slim_archetypeName, m_selected_detailedName;
}

public class PUI_FlashlightIcon
{
    public SpriteRenderer Enabled, Disabled;
}

public class PUI_InventoryIconDisplay : MonoBehaviour
{
    public PUI_FlashlightIcon FlashLightIcon = new PUI_FlashlightIcon();
}

public class PUI_Inventory
{
    internal readonly List<PUI_InventoryItem> _rows = new List<PUI_InventoryItem>();

    public Transform m_root;
}

public class PlayerGuiLayer
{
    public Transform Root, CanvasTrans;
    public GameObject m_movementRoot;
    public PUI_Inventory Inventory;
}

public class GuiManager
{
    public static GuiManager Current { get; private set; }
    public static PlayerGuiLayer PlayerLayer { get; private set; }

    public Transform m_root;

    /// <summary>
    /// Replaces the HUD with a plain one: a camera above a canvas whose plane lies at the depth where
    /// one world unit is one pixel; on it, in the screen's lower right, a row per item (name texts
    /// on a panel sprite), 40 px apart, and the flashlight icon below the list's right end.
    /// </summary>
    internal static void LayOutPlayerHud(IList<ItemEquippable> items)
    {
        if (Current != null) Object.Destroy(Current.m_root.gameObject);
        Transform root = new GameObject("GUI").transform;
        Transform camera = Child("GUI_Camera", root, 0f, 0f, typeof(Camera));
        Transform layer = Child("PlayerLayer", camera, 0f, 0f);
        Transform canvas = Child("Canvas", layer, 0f, 0f, typeof(RectTransform), typeof(Canvas));
        canvas.localPosition = new Vector3(0f, 0f, 540f / Mathf.Tan(30f * Mathf.Deg2Rad));
        ((RectTransform)canvas).sizeDelta = new Vector2(1920f, 1080f);
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceCamera;
        Transform movement = Child("MovementRoot", canvas, 0f, 0f);
        Transform list = Child("Inventory", movement, 0f, 0f);

        var font = new TMP_FontAsset { name = "HUD_Font" };
        var textMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "HUD_Font Material" };
        textMaterial.SetVector("_ClipRect", new Vector4(-32767f, -32767f, 32767f, 32767f));
        textMaterial.SetFloat("_OutlineWidth", 0.2f);
        textMaterial.SetColor("_FaceColor", Color.white);
        textMaterial.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.5f));
        Sprite panelSprite = SolidSprite("RowPanel", new Color(0.2f, 0.3f, 0.4f, 0.8f), 8);
        var panelMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };

        var inventory = new PUI_Inventory { m_root = list };
        for (int i = 0; i < items.Count; i++)
        {
            // The row's pivot is its right end, at x = 1794 px.
            Transform rowT = Child("InvItem_" + items[i].name, list, 834f, -320f - 40f * i, typeof(RectTransform), typeof(PUI_InventoryItem));
            ((RectTransform)rowT).sizeDelta = new Vector2(240f, 32f);
            ((RectTransform)rowT).pivot = new Vector2(1f, 0.5f);
            Transform panel = Child("Panel", rowT, -120f, 0f, typeof(SpriteRenderer));
            panel.localScale = new Vector3(240f, 32f, 1f);
            var sr = panel.GetComponent<SpriteRenderer>();
            sr.sprite = panelSprite;
            sr.sharedMaterial = panelMaterial;
            var row = rowT.GetComponent<PUI_InventoryItem>();
            row.m_selected_archetypeName = NameText("ArchetypeName", rowT, items[i].name, font, textMaterial, true);
            row.m_slim_archetypeName = NameText("SlimArchetypeName", rowT, items[i].name, font, textMaterial, false);
            row.m_selected_detailedName = NameText("DetailedName", rowT, items[i].name, font, textMaterial, false);
            inventory._rows.Add(row);
        }

        var icons = Child("IconDisplay", movement, 870f, -440f, typeof(PUI_InventoryIconDisplay)).GetComponent<PUI_InventoryIconDisplay>();
        Sprite iconSprite = SolidSprite("FlashlightIcon", new Color(1f, 0.9f, 0.5f, 1f), 4);
        foreach (bool on in new[] { true, false })
        {
            Transform icon = Child(on ? "Flashlight_On" : "Flashlight_Off", icons.transform, 0f, 0f, typeof(SpriteRenderer));
            icon.localScale = new Vector3(28f, 28f, 1f);
            icon.gameObject.SetActive(on);
            var sr = icon.GetComponent<SpriteRenderer>();
            sr.sprite = iconSprite;
            if (on) icons.FlashLightIcon.Enabled = sr; else icons.FlashLightIcon.Disabled = sr;
        }

        Current = new GuiManager { m_root = root };
        PlayerLayer = new PlayerGuiLayer { Root = layer, CanvasTrans = canvas, m_movementRoot = movement.gameObject, Inventory = inventory };
    }

    private static Transform Child(string name, Transform parent, float x, float y, params Type[] components)
    {
        Transform t = new GameObject(name, components).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, 0f);
        return t;
    }

    private static TMP_Text NameText(string name, Transform row, string text, TMP_FontAsset font, Material material, bool active)
    {
        Transform t = Child(name, row, -14f, 0f, typeof(MeshRenderer), typeof(MeshFilter), typeof(TextMeshPro));
        t.gameObject.SetActive(active);
        var tmp = t.GetComponent<TextMeshPro>();
        tmp.font = font;
        tmp.fontSharedMaterial = material;
        tmp.fontSize = 20f;
        tmp.alignment = TextAlignmentOptions.Right;
        tmp.text = text.ToUpperInvariant();
        tmp.ForceMeshUpdate();
        return tmp;
    }

    /// <summary>A one-unit sprite over a size×size texture of one colour, uploaded and no longer
    /// CPU-readable, as the game's textures are.</summary>
    private static Sprite SolidSprite(string name, Color color, int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                texture.SetPixel(x, y, color);
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
    }
}
