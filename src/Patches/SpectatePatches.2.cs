/*
 * While the ghost free floats, these SpectateCamera hooks hand the camera to the ghost state
 * controller: the StateNormal and StateHead prefixes skip the game's own camera logic, and the
 * LateUpdate postfix positions the camera instead. Switching the spectate target re-anchors the
 * tether, and stopping spectate exits free float.
 */
using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(SpectateCamera))]
internal static class SpectatePatches
{
    [HarmonyPatch("StateNormal")]
    [HarmonyPrefix]
    private static bool StateNormalPrefix()
    {
        var gs = Plugin.Runtime?.GhostState;
        // Returning false skips the original method; with no runtime it returns true, so the
        // game's own logic runs.
        return gs == null || !gs.IsFreeFloating;
    }

    [HarmonyPatch("StateHead")]
    [HarmonyPrefix]
    private static bool StateHeadPrefix()
    {
        var gs = Plugin.Runtime?.GhostState;
        return gs == null || !gs.IsFreeFloating;
    }

    [HarmonyPatch("LateUpdate")]
    [HarmonyPostfix]
    private static void LateUpdatePostfix(SpectateCamera __instance)
    {
        var gs = Plugin.Runtime?.GhostState;
        if (gs != null && gs.IsFreeFloating)
        {
            gs.LateUpdateCamera(__instance);
        }
    }

    [HarmonyPatch("PlayerSwitch")]
    [HarmonyPostfix]
    private static void PlayerSwitchPostfix(SpectateCamera __instance)
    {
        Plugin.Runtime?.TetherAnchor?.OnSpectateTargetSwitched(__instance.player);
    }

    [HarmonyPatch("StopSpectate")]
    [HarmonyPostfix]
    private static void StopSpectatePostfix()
    {
        Plugin.Runtime?.GhostState?.ExitFreeFloat(true);
    }
}
