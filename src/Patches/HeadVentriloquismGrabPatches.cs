/*
 * Harmony postfixes on PhysGrabObject's GrabStarted and GrabEnded share one helper, so both
 * picking up and letting go of a dead player's head notify the comedy voice abilities.
 */
using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PhysGrabObject))]
internal static class HeadVentriloquismGrabPatches
{
    [HarmonyPatch("GrabStarted")]
    [HarmonyPostfix]
    private static void GrabStartedPostfix(PhysGrabObject __instance)
    {
        TryTriggerHeadLine(__instance);
    }

    [HarmonyPatch("GrabEnded")]
    [HarmonyPostfix]
    private static void GrabEndedPostfix(PhysGrabObject __instance)
    {
        TryTriggerHeadLine(__instance);
    }

    private static void TryTriggerHeadLine(PhysGrabObject pgo)
    {
        var cfg = Plugin.ConfigSettings;
        // Nothing happens unless TTS hooks and head ventriloquism are both enabled.
        if (cfg == null || !cfg.EnableTtsHooks.Value || !cfg.DeadHeadVentriloquismEnabled.Value || pgo == null)
        {
            return;
        }

        var head = pgo.GetComponent<PlayerDeathHead>();
        if (head != null)
        {
            Plugin.Runtime?.ComedyVoice?.OnHeadHandled(head);
        }
    }
}
