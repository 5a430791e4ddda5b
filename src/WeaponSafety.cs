/*
 * Holds one shared safety flag. It is seeded from config at load, flipped by each key-driven
 * toggle, and read by the audio patches and the indicator.
 */
using HarmonyLib;
using Player;
using UnityEngine;

namespace WeaponSafety
{
    static class WeaponSafety
    {
        private static bool _safetyOn;
        public static bool IsSafetyOn => _safetyOn;

        internal static void Initialize(bool safetyOn) => _safetyOn = safetyOn;

        public static bool AllowFire() => !IsSafetyOn;
        public static void ToggleSafety()
        {
            _safetyOn = !_safetyOn;
        }
    }
}
