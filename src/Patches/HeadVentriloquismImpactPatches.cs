/*
 * Harmony postfix on PhysGrabObjectImpactDetector.ImpactLight: when TTS hooks and head
 * ventriloquism are enabled, a light impact on a dead player's head notifies the comedy voice
 * abilities.
 */
using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class HeadVentriloquismImpactPatches
{
    [HarmonyPatch("ImpactLight")]
    [HarmonyPostfix]
    private static void ImpactLightPostfix(PhysGrabObjectImpactDetector __instance)
    {
        var cfg = Plugin.ConfigSettings;
        if (cfg == null || !cfg.EnableTtsHooks.Value || !cfg.DeadHeadVentriloquismEnabled.Value || __instance == null)
        {
            return;
        }

        // Objects without a PlayerDeathHead are ignored.
        var head = __instance.GetComponent<PlayerDeathHead>();
        if (head != null)
        {
            Plugin.Runtime?.ComedyVoice?.OnHeadHandled(head);
        }
    }
}
