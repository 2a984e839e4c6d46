/*
 * Harmony hooks pass the player's emote start (before it runs) and the death RPC (after it runs)
 * on to BackpackModule, which does all the work.
 */
namespace SolvaVik.ServerQoL
{
  [HarmonyLib.HarmonyPatch(typeof(Player), "StartEmote")]
  internal static class BackpackPlayerStartEmotePatch
  {
    private static void Prefix(Player __instance, string emote) => BackpackModule.QueueLocalOpen(__instance, emote, true);
  }

  [HarmonyLib.HarmonyPatch(typeof(Player), "RPC_OnDeath")]
  internal static class BackpackPlayerDeathRpcPatch
  {
    private static void Postfix(Player __instance) => BackpackModule.NotifyDedicatedPlayerDeath(__instance);
  }
}
