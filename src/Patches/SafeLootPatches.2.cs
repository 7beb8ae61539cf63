using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class SafeLootPatches
{
    [HarmonyPatch("Break")]
    [HarmonyPrefix]
    private static bool BreakPrefix(PhysGrabObjectImpactDetector __instance, bool _forceBreak)
    {
        if (_forceBreak)
        {
            return true;
        }

        var registry = Plugin.Runtime?.Guardrails;
        if (registry != null && registry.IsObjectProtected(__instance.physGrabObject))
        {
            return false;
        }

        return true;
    }
}
