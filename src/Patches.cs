using Gear;
using HarmonyLib;

namespace WeaponSafety
{
    // The shot happens inside Fire(): while the safety is on, keep the
    // weapon from firing.

    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.Fire))]
    internal static class BulletWeaponFirePatch
    {
        /// <summary>
        /// Records the weapon before checking the safety, so the current weapon is tracked even for
        /// blocked shots. Returning false skips the game's Fire.
        /// </summary>
        public static bool Prefix(BulletWeapon __instance)
        {
            Plugin._currentWeapon = __instance;
            if (!WeaponSafety.AllowFire()) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Fire))]
    internal static class ShotgunFirePatch
    {
        /// <summary>
        /// Shotgun has its own Fire and so needs its own patch. It checks IsSafetyOn directly and
        /// logs each blocked shot.
        /// </summary>
        public static bool Prefix(Shotgun __instance)
        {
            Plugin._currentWeapon = __instance;
            if (WeaponSafety.IsSafetyOn)
            {
                HudLog.Info("[BLOCKED] Shotgun: " + __instance.name);
                return false;
            }

            return true;
        }
    }

    // Single-shot fire audio: while the safety is on, the pending audio
    // is triggered with the current cooldown end and the original call
    // is skipped.
    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.TriggerSingleFireAudio))]
    internal static class SingleFireAudioPatch
    {
        /// <summary>
        /// Skipping the original alone would leave the queued silenced shot sound pending.
        /// TriggerAudio is called with the existing cooldown end instead of a new one.
        /// </summary>
        public static bool Prefix(BulletWeapon __instance)
        {
            if (WeaponSafety.IsSafetyOn)
            {
                __instance.TriggerAudio(__instance.m_audioCooldownEnd);
                return false;
            }

            return true;
        }
    }
}
