/*
 * After an enemy is hit, a Harmony postfix requests a small blood splat at that enemy's eye
 * position, but only when both blood options are enabled.
 */
using HarmonyLib;
using Pelriza.ImmersiveVisor.Config;
using Pelriza.ImmersiveVisor.PostProcessing;

namespace Pelriza.ImmersiveVisor.Patches;

[HarmonyPatch(typeof(EnemyAI))]
internal class EnemyAIPatch
{
    [HarmonyPatch("HitEnemy")]
    [HarmonyPostfix]
    private static void HitEnemyPatch(EnemyAI __instance)
    {
        if (VisorConfig.BloodShow && VisorConfig.BloodEnemies)
        {
            Plugin.Log.LogInfo("Splat from enemy");
            VisorPostProcessingHelper.RequestSplat(__instance.eye.position, 0.1f);
        }
    }
}
