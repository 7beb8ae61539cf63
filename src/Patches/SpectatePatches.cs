/*
 * Lets a free-floating ghost drive the spectate camera itself. A click with enough head energy, or
 * a death-head override, pauses free float and hands the frame back to the game. The postfix
 * resumes free float once the camera is back in Normal with no state impulse pending. Switching
 * targets moves the tether anchor, and stopping spectating always ends free float.
 */
using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(SpectateCamera))]
internal static class SpectatePatches
{
    [HarmonyPatch(nameof(SpectateCamera.StateNormal))]
    [HarmonyPrefix]
    private static bool StateNormalPrefix(SpectateCamera __instance)
    {
        Core.GhostStateController state = Plugin.Runtime?.GhostState;
        // When the ghost is not free-floating, the game's normal spectate logic runs untouched.
        if (state == null || !state.IsFreeFloating)
        {
            return true;
        }

        PlayerDeathHead deathHead = PlayerAvatar.instance?.playerDeathHead;
        if ((__instance.headEnergyEnough && SemiFunc.InputDown(InputKey.MouseLeft))
            || (deathHead != null && deathHead.overrideSpectated))
        {
            // Pausing sets the pending-resume flag that the postfix later checks.
            state.PauseForDeathHead();
            return true;
        }

        state.LateUpdateCamera(__instance);
        // Returning false skips the game's own camera update for this frame, because the ghost
        // controller already positioned the camera.
        return false;
    }

    [HarmonyPatch(nameof(SpectateCamera.StateNormal))]
    [HarmonyPostfix]
    private static void StateNormalPostfix(SpectateCamera __instance)
    {
        Core.GhostStateController state = Plugin.Runtime?.GhostState;
        if (state != null
            && state.PendingResumeAfterDeathHead
            && __instance.currentState == SpectateCamera.State.Normal
            && !__instance.stateImpulse)
        {
            state.ResumeAfterDeathHead();
        }
    }

    [HarmonyPatch(nameof(SpectateCamera.PlayerSwitch))]
    [HarmonyPostfix]
    private static void PlayerSwitchPostfix(SpectateCamera __instance)
    {
        Plugin.Runtime?.TetherAnchor?.OnSpectateTargetSwitched(__instance.player);
    }

    [HarmonyPatch(nameof(SpectateCamera.StopSpectate))]
    [HarmonyPostfix]
    private static void StopSpectatePostfix()
    {
        Plugin.Runtime?.GhostState?.ExitFreeFloat(true, false);
    }
}
