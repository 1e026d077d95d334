// Stand-in for HarmonyX, the loader's Harmony: the one member the plug-in calls that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>
        /// Removes every patch made under this instance's ID.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
