/*
 * After the game handles a new day or syncs a new profit quota, the visor is repaired, with each
 * event behind its own config switch.
 */
using HarmonyLib;
using Pelriza.ImmersiveVisor.Config;

namespace Pelriza.ImmersiveVisor.Patches;

[HarmonyPatch(typeof(TimeOfDay))]
internal class TimeOfDayPatch
{
    [HarmonyPatch("OnDayChanged")]
    [HarmonyPostfix]
    private static void OnDayChangedPatch()
    {
        if (VisorConfig.CrackRepairNewDay)
            Visor.Instance.Repair();
    }

    [HarmonyPatch("SyncNewProfitQuotaClientRpc")]
    [HarmonyPostfix]
    private static void SyncNewProfitQuotaClientRpcPatch()
    {
        if (VisorConfig.CrackRepairNewQuota)
            Visor.Instance.Repair();
    }
}
