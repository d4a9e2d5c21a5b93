/*
 * Stand-in for the one Harmony member the plug-in calls that Lib.Harmony 2.4.3 lacks: UnpatchSelf,
 * which hands on to the library's own UnpatchAll for this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyShim
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
