/*
 * Defines three logging verbosity levels: off, normal and debug.
 */
namespace WeaponSafety
{
    public enum LogDetail { Off, Normal, Debug }
}
