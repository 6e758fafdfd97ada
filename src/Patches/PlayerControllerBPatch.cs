/*
 * Harmony patches on the player controller connect the local player to the visor overlay. When the
 * local player connects, the game's own visor mesh and materials are blanked, and one Visor object
 * is created under the rendering root. Around each damage call, a prefix records the local
 * player's health before the hit. The postfix compares the new health against it to choose between
 * a wipe on death and a splat on lost health, then passes the cause of death to the Visor. Damage
 * to other players only produces a small splat at their camera position.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Pelriza.ImmersiveVisor.Config;
using Pelriza.ImmersiveVisor.PostProcessing;

namespace Pelriza.ImmersiveVisor.Patches;

[HarmonyPatch(typeof(PlayerControllerB))]
internal class PlayerControllerBPatch
{
    /// <summary>
    /// Only the prefix writes this, and only for the local player; only the local branch of the
    /// postfix reads it, so there it holds the health from just before the current hit.
    /// </summary>
    private static float prevHealth;

    [HarmonyPatch("ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    private static void InitializeVisor(ref PlayerControllerB __instance)
    {
        if (GameNetworkManager.Instance.localPlayerController == __instance)
        {
            // Hide the game's own visor details
            if (__instance.localVisor != null)
            {
                __instance.localVisor.GetChild(0).GetComponent<MeshFilter>().mesh = null;
                __instance.localVisor.GetChild(0).GetComponent<MeshRenderer>().material = null;
                // materials hands out a copy, so the changed array is assigned back.
                var plane = __instance.localVisor.Find("ScavengerHelmet/Plane").GetComponent<MeshRenderer>();
                var planeMaterials = plane.materials;
                planeMaterials[0] = null;
                plane.materials = planeMaterials;
            }

            // The Instance check stops a later connect from creating a second Visor object.
            if (Visor.Instance == null)
            {
                var visor = new GameObject("ImmersiveVisor", typeof(Visor));
                visor.transform.SetParent(GameObject.Find("Systems/Rendering").transform);
            }
        }
    }

    [HarmonyPatch("DamagePlayer")]
    [HarmonyPrefix]
    private static void CheckHealth(ref PlayerControllerB __instance)
    {
        if (GameNetworkManager.Instance.localPlayerController == __instance)
            prevHealth = __instance.health;
    }

    [HarmonyPatch("DamagePlayer")]
    [HarmonyPostfix]
    private static void DamageVisor(ref PlayerControllerB __instance, ref CauseOfDeath causeOfDeath)
    {
        // Drowning, abandonment and electrocution return before any splat, wipe or Visor damage,
        // for local and remote players alike.
        var ignored = causeOfDeath == CauseOfDeath.Drowning ||
                      causeOfDeath == CauseOfDeath.Abandoned || causeOfDeath == CauseOfDeath.Electrocution;
        if (ignored) return;

        if (GameNetworkManager.Instance.localPlayerController != __instance)
        {
            if (VisorConfig.BloodShow)
                VisorPostProcessingHelper.RequestSplat(__instance.cameraContainerTransform.position, 0.1f);
        }
        else
        {
            // 死亡判据：本次伤害前仍有血量，伤害后已死亡
            if (__instance.isPlayerDead && prevHealth > 0f)
            {
                // A fatal hit (health above zero before, dead after) wipes the visor instead of
                // splattering it, because this branch is checked first.
                VisorPostProcessingHelper.RequestWipe();
            }
            else if (VisorConfig.BloodShow && VisorConfig.BloodSelf && __instance.health < prevHealth)
            {
                var cam = __instance.gameplayCamera.transform;
                // The splat is placed one unit in front of the gameplay camera with 0.5, compared
                // with the 0.1 used for remote players and enemies.
                VisorPostProcessingHelper.RequestSplat(cam.position + cam.forward * 1f, 0.5f);
            }

            Visor.Instance.Damage(causeOfDeath);
        }
    }
}
