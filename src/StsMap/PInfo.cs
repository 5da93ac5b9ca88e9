/*
 * Holds the plugin's identity constants and one Harmony instance keyed by the GUID.
 */
using HarmonyLib;

namespace StsMap
{
	public static class PInfo
    {
        public const string GUID = "dordazo.misc.StsMap";
        public const string Name = "StsMap";
        public const string version = "1.0.0";
        public static readonly Harmony harmony = new Harmony(GUID);
    }
}
