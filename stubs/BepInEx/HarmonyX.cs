// Stand-in for HarmonyX, the Harmony fork BepInEx ships: its UnpatchSelf, over Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch this Harmony instance applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
