using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace WeaponSafety
{
    [BepInPlugin("Aldefen.WeaponSafety", "WeaponSafety", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public static ManualLogSource Logger { get; private set; } = null!;

        public static BulletWeapon? _currentWeapon;

        
        public override void Load()
        {
            ModConfig.Load(Config);

            Logger = Log;
            // Initialize runs before the patches and the behaviour exist, so the first prefix call
            // and the first frame already see the configured starting state.
            WeaponSafety.Initialize(ModConfig.SafetyEnabled.Value);

            HudLog.Info($"WeaponSafety is loaded! (initial safety = {ModConfig.SafetyEnabled.Value})");

            // PatchAll applies every [HarmonyPatch] class in this assembly, here the four
            // firing-audio prefixes below.
            new Harmony("Aldefen.WeaponSafety").PatchAll();
            // The type must be registered with IL2CPP before AddComponent, or the game runtime
            // cannot create the injected MonoBehaviour.
            ClassInjector.RegisterTypeInIl2Cpp<WeaponSafetyBehaviour>();
            AddComponent<WeaponSafetyBehaviour>();
        }



        // MonoBehaviour are functions that mods hook into to execute arbitrary code on every frame update.
        public class WeaponSafetyBehaviour : MonoBehaviour
        {
            private static float _keyHoldTime = 0f;
            private static bool _keyTriggered = false; // bool to prevent accidental double presses from doing anything.

            // Unity MonoBehaviour needs a constructor with the IntPtr parameter to create objects from the wrapping C++ object.
            public WeaponSafetyBehaviour(System.IntPtr ptr) : base(ptr) { }
            /// <summary>
            /// Parameterless constructor for managed-side creation: it asks the injector for the
            /// derived native constructor and then runs its body.
            /// </summary>
            public WeaponSafetyBehaviour() : base(ClassInjector.DerivedConstructorPointer<WeaponSafetyBehaviour>()) => ClassInjector.DerivedConstructorBody(this);

            public void Start()
            {
                HudLog.Info("WeaponSafetyBehaviour START");
                return;
            }

            /// <summary>
            /// Runs once per frame and drives both the on-screen label and the key handling, so the
            /// label is drawn even on frames that return early.
            /// </summary>
            public void Update()
            {
                WeaponSafetyGUI.Draw();

                // Both hold counters are cleared outside a level, so a key held while loading
                // cannot carry over into the mission.
                if (!WeaponSafetyGUI.IsInLevel()) // If we are not in levelstate (IE. in the lobby or base camp) the safety does not toggle anywhere.
                {
                    _keyHoldTime = 0f;
                    _keyTriggered = false;
                    return;
                }

                if (Input.GetKey(ModConfig.ToggleKey.Value))
                {
                    // A press while the safety is on releases it at once and is marked as used, so
                    // that same press, held on, can never reach the engage branch below.
                    if (WeaponSafety.IsSafetyOn && !_keyTriggered) // When the key is pressed, just turn the safety off and stop processing.
                    {
                        WeaponSafety.ToggleSafety();
                        WeaponSafetyGUI.LogSnapshot($"key {ModConfig.ToggleKey.Value} (pressed -> safety OFF)");
                        _keyHoldTime = 0f;
                        _keyTriggered = true;
                        return;
                    }

                    // Time.deltaTime accumulates seconds held, e.g. at 60 fps with KeyHoldTime 0.5
                    // it takes about 30 frames to engage.
                    _keyHoldTime += Time.deltaTime;

                    // After the key has been held long enough and safety is off, toggle it on.
                    // When the user simply taps the key, we trigger the safety off and thus already skip this.
                    if (_keyHoldTime >= ModConfig.KeyHoldTime.Value && !_keyTriggered)
                    {
                        // The safety is off here because the release branch above returned
                        // whenever it was on, so this toggle always engages it.
                        WeaponSafety.ToggleSafety();
                        WeaponSafetyGUI.LogSnapshot($"key {ModConfig.ToggleKey.Value} (held -> safety ON)");
                        // _keyTriggered stays true until the key is released, so holding on does
                        // not flip the safety again every KeyHoldTime seconds.
                        _keyTriggered = true;
                        _keyHoldTime = 0f;
                        return;
                    }
                    return;
                }
                // Key was not pressed, so whatever user is doing at the moment, we are not pressing the key down, so reset the timer and the bool so that
                // the user does not accidentally turn on the safety when they press the key again.
                _keyHoldTime = 0f;
                // Releasing the key before KeyHoldTime is reached leaves the safety off and
                // discards the partial hold.
                _keyTriggered = false;
                return;
            }

		}
		
    }
    
    [HarmonyPatch(typeof(BulletWeapon), "TriggerBurstFireAudio")]
    internal static class BurstFireAudioPatch
    {
        /// <summary>
        /// Returning false skips the original sound method; returning true lets it play normally.
        /// </summary>
        public static bool Prefix(BulletWeapon __instance)
        {
            if (WeaponSafety.IsSafetyOn) // This stops for audio from being played when a gun is fired.
            {
                // TriggerAudio is called with the existing cooldown end in place of the skipped
                // firing sound.
                __instance.TriggerAudio(__instance.m_audioCooldownEnd);
                return false;
            }
            return true;
        }

    }
    /// <summary>
    /// The same suppression is repeated for each firing-audio entry point, so every path that plays
    /// a shot sound is covered.
    /// </summary>
    [HarmonyPatch(typeof(BulletWeapon), "TriggerSyncedAutoFirePerShotAudio")]
    internal static class SyncedBurstFireAudioPatch
    {
        public static bool Prefix(BulletWeapon __instance)
        {
            if (WeaponSafety.IsSafetyOn) // This stops for audio from being played when a gun is fired.
            {
                __instance.TriggerAudio(__instance.m_audioCooldownEnd);
                return false;
            }
            return true;
        }

    }
    [HarmonyPatch(typeof(BulletWeapon), "TriggerBurstFireOneShotAudio")]
    internal static class BurstOneShotAudioPatch
    {
        public static bool Prefix(BulletWeapon __instance)
        {
            if (WeaponSafety.IsSafetyOn) // This stops for audio from being played when a gun is fired.
            {
                __instance.TriggerAudio(__instance.m_audioCooldownEnd);
                return false;
            }
            return true;
        }

    }
    [HarmonyPatch(typeof(BulletWeapon), "TriggerAutoFireStartAudio")]
    internal static class AutoFireStartAudioPatch
    {
        public static bool Prefix(BulletWeapon __instance)
        {
            if (WeaponSafety.IsSafetyOn) // This stops for audio from being played when a gun is fired.
            {
                __instance.TriggerAudio(__instance.m_audioCooldownEnd);
                return false;
            }
            return true;
        }

    }
}
