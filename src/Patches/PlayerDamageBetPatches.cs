/*
 * Tells the ghost betting logic when a living player takes damage. It listens on two paths, the
 * local hurt call and the networked health update, and only the host (or a single-player game)
 * reports.
 */
using HarmonyLib;
using Photon.Pun;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PlayerHealth))]
internal static class PlayerDamageBetPatches
{
    [HarmonyPatch(nameof(PlayerHealth.Hurt))]
    [HarmonyPrefix]
    private static void HurtPrefix(PlayerHealth __instance, int damage)
    {
        // Damage of zero or less, god mode, or a running invincibility timer means the hit will
        // not land, so nothing is reported.
        if (damage <= 0 || __instance == null || __instance.godMode || __instance.invincibleTimer > 0f)
        {
            return;
        }

        // Players already marked dead are skipped, so only living players count.
        if (__instance.playerAvatar != null && !__instance.playerAvatar.deadSet)
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
            {
                Plugin.Runtime?.MultiGhost?.OnLivingPlayerDamaged(__instance.playerAvatar);
            }
        }
    }

    [HarmonyPatch(nameof(PlayerHealth.UpdateHealthRPC))]
    [HarmonyPrefix]
    private static void UpdateHealthRpcPrefix(PlayerHealth __instance, int healthNew)
    {
        if (__instance == null || __instance.playerAvatar == null || __instance.playerAvatar.deadSet)
        {
            return;
        }

        // Only a drop below the current health counts as damage. For example, 100 to 75 is
        // reported, while 75 to 75 or any heal is not.
        if (healthNew < __instance.health)
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
            {
                Plugin.Runtime?.MultiGhost?.OnLivingPlayerDamaged(__instance.playerAvatar);
            }
        }
    }
}
