// Stand-in for the one Harmony member that the served Lib.Harmony 2.4.3 lacks: UnpatchSelf, which
// removes every patch that this Harmony instance's id applied.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
