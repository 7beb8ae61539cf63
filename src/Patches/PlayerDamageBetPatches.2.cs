using HarmonyLib;
using Photon.Pun;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PlayerHealth))]
internal static class PlayerDamageBetPatches
{
    [HarmonyPatch("Hurt")]
    [HarmonyPrefix]
    private static void HurtPrefix(PlayerHealth __instance, int damage)
    {
        if (damage <= 0 || __instance == null || __instance.godMode || __instance.invincibleTimer > 0f)
        {
            return;
        }

        if (__instance.playerAvatar == null || __instance.playerAvatar.deadSet)
        {
            return;
        }

        // Only the host, or a singleplayer game, reports damage, so the bet logic hears it once
        // per hit.
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            Plugin.Runtime?.MultiGhost?.OnLivingPlayerDamaged(__instance.playerAvatar);
        }
    }

    [HarmonyPatch("UpdateHealthRPC")]
    [HarmonyPrefix]
    private static void UpdateHealthRpcPrefix(PlayerHealth __instance, int healthNew)
    {
        if (__instance == null || __instance.playerAvatar == null || __instance.playerAvatar.deadSet)
        {
            return;
        }

        // health still holds the old value here. Only an actual drop counts as damage; heals and
        // equal values are ignored.
        if (healthNew < __instance.health)
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
            {
                Plugin.Runtime?.MultiGhost?.OnLivingPlayerDamaged(__instance.playerAvatar);
            }
        }
    }
}
