/*
 * Harmony hooks around reviving dead players: the prefix may repair the visor, and the postfix
 * updates game cracks for the local player, or for null when no network manager exists.
 */
using HarmonyLib;
using Pelriza.ImmersiveVisor.Config;

namespace Pelriza.ImmersiveVisor.Patches;

[HarmonyPatch(typeof(StartOfRound))]
internal class StartOfRoundPatch
{
    [HarmonyPatch("ReviveDeadPlayers")]
    [HarmonyPrefix]
    private static void ReviveDeadPlayersPatch()
    {
        // Because this runs as a prefix, isPlayerDead still shows the state from before the
        // revive.
        if (VisorConfig.CrackRepairDeath && GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            Visor.Instance.Repair();
    }

    [HarmonyPatch("ReviveDeadPlayers")]
    [HarmonyPostfix]
    private static void ReviveDeadPlayersPostfix()
    {
        Visor.UpdateGameCracks(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null);
    }
}
