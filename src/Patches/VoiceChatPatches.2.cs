using HarmonyLib;
using UnityEngine;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PlayerVoiceChat))]
internal static class VoiceChatPatches
{
    [HarmonyPatch("ToggleMixer")]
    [HarmonyPostfix]
    private static void ToggleMixerPostfix(PlayerVoiceChat __instance)
    {
        var cfg = Plugin.ConfigSettings;
        if (cfg == null || !cfg.EnableVoiceHooks.Value)
        {
            return;
        }

        var comedy = Plugin.Runtime?.ComedyVoice;
        if (comedy == null || !comedy.HasActiveVoiceOverride(__instance, out bool fearMode))
        {
            return;
        }

        if (__instance.audioSource != null)
        {
            var mixer = fearMode && __instance.mixerMicrophoneSoundDistorted != null
                ? __instance.mixerMicrophoneSoundDistorted
                : __instance.mixerMicrophoneSound;
            if (mixer != null)
            {
                __instance.audioSource.outputAudioMixerGroup = mixer;
            }
        }

        // The TTS source is always sent back to the TTS mixer.
        if (__instance.ttsAudioSource != null && __instance.mixerTTSSound != null)
        {
            __instance.ttsAudioSource.outputAudioMixerGroup = __instance.mixerTTSSound;
        }
    }
}
