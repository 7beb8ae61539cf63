/*
 * Stops protected grabbable objects from breaking by skipping the game's break routine, unless the
 * break is forced.
 */
using HarmonyLib;
using PoltergeistProtocol.Core;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class SafeLootPatches
{
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.Break))]
    [HarmonyPrefix]
    private static bool BreakPrefix(PhysGrabObjectImpactDetector __instance, bool _forceBreak)
    {
        // A forced break always goes ahead, so protection only blocks breaks that are not forced.
        if (_forceBreak)
        {
            return true;
        }

        GuardrailRegistry guardrails = Plugin.Runtime?.Guardrails;
        if (guardrails != null && guardrails.IsObjectProtected(__instance.physGrabObject))
        {
            return false;
        }

        return true;
    }
}
