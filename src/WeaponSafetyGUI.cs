using Agents;
using BepInEx;
using UnityEngine;
using TMPro;
using Vector3 = UnityEngine.Vector3;
using Gear;
using Player;
using System;
using System.Linq;
using static WeaponSafety.HudGeometry;

namespace WeaponSafety
{
    internal static class WeaponSafetyGUI
    {
        // Called on every frame from WeaponSafetyBehaviour.Update.
        public static void Draw()
        {
            try
            {
                DrawInternal();
            }
            catch (Exception e)
            {
                // Any exception delays the next creation attempt instead of repeating the failure
                // every frame.
                Indicator.RetryLater();
                // The error is logged once per level; the flag is cleared on leaving the level.
                if (!Indicator._loggedError)
                {
                    Indicator._loggedError = true;
                    HudLog.Error($"[WeaponSafety] Error drawing the indicator: {e}");
                }
            }
        }

        /// <summary>
        /// The label text can trail the state by one frame because Draw runs before the key
        /// handling in the same Update.
        /// </summary>
        public static void LogSnapshot(string reason)
        {
            if (Indicator._root == null || Indicator._text == null)
            {
                LogInfo($"[snapshot] {reason}: NO indicator created.");
                return;
            }
            LogInfo(
                $"[snapshot] {reason}: safety={(WeaponSafety.IsSafetyOn ? "ON" : "OFF")} " +
                $"expected='{(WeaponSafety.IsSafetyOn ? "SAFETY ON" : "SAFETY OFF")}' " +
                $"([indicator] text may be 1 frame behind)\n" +
                Indicator.DescribeClone(Indicator._root, Indicator._text, HudScan._template) +
                "\n  anchor: " + Anchors._anchorInfo);
        }

        // Wait until we are in the levelstate.
        // We keep the user's configured display active while in levelstate, including when wielding a tool or having no weapon selected.
        internal static void DrawInternal()
        {
            // Leaving the level clears every cached HUD reference and log-once flag so the next
            // level rebuilds the indicator from scratch.
            if (!IsInLevel())
            {
                // Out of the level (main menu) ALWAYS reset: if the level is begun the state comes back.
                if (Indicator._root != null && Indicator._root.activeSelf)
                {
                    Indicator._root.SetActive(false);
                    LogInfo("Out of a level: indicator hidden.");
                }
                Chip.HideChip();
                Indicator._loggedNoTemplate = false; Indicator._loggedError = false;
                Indicator._loggedTypedFail = false; Indicator._loggedApplied = false;
                Indicator._loggedHudHidden = false; Indicator._loggedParentOff = false;
                HudScan._stableHudRoot = null; HudScan._inventoryRoot = null; HudScan._template = null;
                // _lastWielded starts at true so that the first level frame without a gun logs the
                // change.
                Indicator._lastWielded = true; Indicator._scriptsReenabled = false; Indicator._nextRetry = 0f;
                Chip._nextChipSearch = 0f; Chip._chipSearchedHud = false; Chip._loggedChipFail = false; Chip._loggedChipCalled = false; Chip._loggedChipRect = false;
                ChipDiagnostics._loggedRowChips = false; HudScan._loggedStructure = false;
                ChipDiagnostics._previousChipState = null; ChipDiagnostics._nextChipDiag = 0f;
                return;
            }

            bool wieldedGun = HasGunWielded();
            if (wieldedGun != Indicator._lastWielded)
            {
                Indicator._lastWielded = wieldedGun;
                LogInfo(wieldedGun
                    ? "Gun wielded: the indicator stays visible."
                    : "No gun wielded (knife/tool/change): the indicator is NOT hidden.");
            }

            // The creation (HUD search) is expensive: gate it.
            if (Time.unscaledTime < Indicator._nextRetry) return;

            // TryCreate schedules its own retry time when it fails, so this returns without
            // drawing.
            if (Indicator._text == null || Indicator._root == null)
            {
                if (!Indicator.TryCreate()) return; // retries on its own (nextRetry)
            }

            // The root is reactivated here after being hidden outside the level.
            if (!Indicator._root.activeSelf) Indicator._root.SetActive(true);

            // Hidden together with the HUD: pause until the HUD comes back.
            // Otherwise the indicator's own parent was deactivated (slot state change):
            // destroy it and recreate it next to the active text.
            if (!Indicator._root.activeInHierarchy)
            {
                // When the stored HUD or inventory roots are inactive the whole HUD is hidden, and
                // the indicator is kept for when it comes back.
                bool hudHidden =
                    (HudScan._stableHudRoot != null && !HudScan._stableHudRoot.gameObject.activeInHierarchy) ||
                    (HudScan._inventoryRoot != null && !HudScan._inventoryRoot.gameObject.activeInHierarchy);
                if (hudHidden)
                {
                    // Keep the indicator: hide the chip and wait for the HUD to come back.
                    Chip.HideChip();
                    if (!Indicator._loggedHudHidden)
                    {
                        Indicator._loggedHudHidden = true;
                        LogInfo("[WeaponSafety] HUD hidden: indicator paused (it comes back on its own when the HUD reappears).");
                    }
                    return;
                }
                if (!Indicator._loggedParentOff)
                {
                    Indicator._loggedParentOff = true;
                    LogInfo("[WeaponSafety] The indicator's parent was deactivated (slot state change): recreating it next to the active text.");
                }
                // Otherwise only the indicator's own parent was turned off; it is destroyed and
                // recreated a quarter second later next to the active text.
                UnityEngine.Object.Destroy(Indicator._root);
                Indicator._root = null; Indicator._text = null; Chip.DestroyChip();
                Indicator._nextRetry = Time.unscaledTime + 0.25f;
                return;
            }
            // These messages appear only after a pause was logged, then the flags reset so the
            // next pause logs again.
            if (Indicator._loggedHudHidden) LogInfo("HUD visible again: indicator resumed.");
            if (Indicator._loggedParentOff) LogInfo("The parent was reactivated: indicator resumed.");
            Indicator._loggedHudHidden = false; Indicator._loggedParentOff = false;

            // Only touch the text when colour or text change; then force TMP to rebuild the mesh.
            bool dirty = false;
            // Colour and text are compared with the last values so the mesh is rebuilt only on a
            // change, not every frame.
            Color wanted = Indicator.SafetyColor(WeaponSafety.IsSafetyOn);
            if (Indicator._lastColor != wanted)
            {
                Indicator._text.color = wanted;
                Indicator._lastColor = wanted;
                dirty = true;
            }
            string wantedText = WeaponSafety.IsSafetyOn ? "SAFETY ON" : "SAFETY OFF";
            // Ordinal: always the same WeaponSafety.IsSafetyOn value -> always the same constants.
            if (!string.Equals(Indicator._text.text, wantedText, StringComparison.Ordinal))
            {
                Indicator._text.text = wantedText;
                dirty = true;
            }
            if (dirty)
            {
                // Both flags force TMP to regenerate the mesh now instead of waiting for its own
                // update.
                Indicator._text.havePropertiesChanged = true;
                Indicator._text.ForceMeshUpdate(true, true);
            }

            // If TMP still has no mesh after the forced update, re-enable the clone's scripts once and force it again.
            if (dirty && !Indicator._scriptsReenabled && !Indicator.HasMesh())
            {
                // This recovery runs at most once per level, since _scriptsReenabled is cleared
                // only when leaving the level.
                Indicator._scriptsReenabled = true;
                foreach (MonoBehaviour mb in Indicator._root.GetComponents<MonoBehaviour>())
                {
                    // TMP_Text is skipped because it is already driven directly; only the other
                    // cloned scripts are re-enabled.
                    if (mb == null || mb is TMP_Text) continue;
                    mb.enabled = true;
                }
                LogInfo("TMP did not generate the mesh with the text set: reactivating the game scripts on the clone and forcing it again.");
                Indicator._text.ForceMeshUpdate(true, true); // same tick, before the first render
                LogInfo($"After reactivating scripts: {(Indicator.HasMesh() ? "mesh exists" : "still no mesh")} (chars={Indicator._text.textInfo?.characterCount ?? -1}).");
            }

            Indicator.ApplyOutline(Indicator._text);
            // Position the indicator next to the template; a failure is retried every frame.
            try { Anchors.PlaceIndicator(Indicator._root.transform, HudScan._template, true); }
            catch (Exception e) { if (!Anchors._loggedPosFail) { Anchors._loggedPosFail = true; LogInfo($"Position failure (retried every frame): {e}"); } }

            // The applied state is logged once per level to keep the log short.
            if (!Indicator._loggedApplied)
            {
                Indicator._loggedApplied = true;
                LogInfo($"[WeaponSafety] Indicator updated: text='{Indicator._text.text}' " +
                    $"color={ColorUtility.ToHtmlStringRGBA(Indicator._text.color)} " +
                    $"active={Indicator._root.activeInHierarchy} " +
                    $"pos=({F(Indicator._root.transform.position.x)}, {F(Indicator._root.transform.position.y)}, {F(Indicator._root.transform.position.z)})");
            }
        }


        internal static void LogInfo(string message) => HudLog.Info(message);
        internal static void LogDebug(string message) => HudLog.Debug(message);

        internal static bool IsInLevel()
        {
            GameStateManager? gsm = GameStateManager.Current;
            // Null before the game state manager exists, which counts as not in a level.
            return gsm != null && gsm.m_currentStateName == eGameStateName.InLevel;
        }

        /// <summary>
        /// Each missing link from agent to wielded item counts as no gun, so knives, tools and
        /// empty hands return false.
        /// </summary>
        internal static bool HasGunWielded() // We need to tell the user that the safety is whatever it is every time they change to a gun.
        {
            PlayerAgent? agent = PlayerManager.GetLocalPlayerAgent();
            if (agent == null) return false;

            PlayerInventoryBase inventory = agent.Inventory;
            if (inventory == null) return false;

            ItemEquippable wielded = inventory.WieldedItem;
            if (wielded == null) return false;

            // We already have a weapon handling class, so we check for a BulletWeapon.GetComponent so we know safety does not mean anything to anything but a gun.
            BulletWeapon? gun = wielded.GetComponent<BulletWeapon>();
            return gun != null;
        }
    }

}
