/*
 * After the game toggles a voice's mixer routing, this puts the microphone back on a chosen group
 * whenever a comedy voice override is active for that player. Pitch effects use the distorted
 * group. The TTS source is pinned to its own group in the same pass.
 */
using HarmonyLib;
using PoltergeistProtocol.Abilities;
using UnityEngine.Audio;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(PlayerVoiceChat))]
internal static class VoiceChatPatches
{
    [HarmonyPatch(nameof(PlayerVoiceChat.ToggleMixer))]
    [HarmonyPostfix]
    private static void ToggleMixerPostfix(PlayerVoiceChat __instance)
    {
        // With voice hooks off in the config, the game's routing is left exactly as it set it.
        if (Plugin.ConfigSettings == null || !Plugin.ConfigSettings.EnableVoiceHooks.Value)
        {
            return;
        }

        ComedyVoiceAbilities comedy = Plugin.Runtime?.ComedyVoice;
        if (comedy == null || !comedy.HasActiveVoiceOverride(__instance, out bool isPitch))
        {
            return;
        }

        if (__instance.audioSource != null)
        {
            // Falls back to the plain microphone group when pitch is not requested or the
            // distorted group is missing.
            AudioMixerGroup target = isPitch && __instance.mixerMicrophoneSoundDistorted != null
                ? __instance.mixerMicrophoneSoundDistorted
                : __instance.mixerMicrophoneSound;
            // If both groups are null, the current routing is kept rather than cleared.
            if (target != null)
            {
                __instance.audioSource.outputAudioMixerGroup = target;
            }
        }

        // TTS routing is applied separately, even when the microphone source is missing.
        if (__instance.ttsAudioSource != null && __instance.mixerTTSSound != null)
        {
            __instance.ttsAudioSource.outputAudioMixerGroup = __instance.mixerTTSSound;
        }
    }
}
