// Stand-in for Harmony.UnpatchSelf(), which the plugin calls from the Harmony fork it was built against; Lib.Harmony
// lacks it, so it hands on to UnpatchAll with this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
