using HarmonyLib;
using Photon.Pun;
using PoltergeistProtocol.Core;
using UnityEngine;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(ChatManager))]
internal static class BettingChatPatches
{
    [HarmonyPatch("MessageSend")]
    [HarmonyPrefix]
    private static bool MessageSendPrefix(ChatManager __instance, bool _possessed)
    {
        var cfg = Plugin.ConfigSettings;
        if (cfg == null || !cfg.BettingEnabled.Value || !cfg.EnableTtsHooks.Value || _possessed)
        {
            return true;
        }

        if (!SemiFunc.IsSpectating() || __instance == null || string.IsNullOrWhiteSpace(__instance.chatMessage))
        {
            return true;
        }

        string prefix = cfg.BetCommandPrefix.Value?.Trim();
        if (string.IsNullOrEmpty(prefix))
        {
            // A blank configured prefix falls back to "/bet".
            prefix = "/bet";
        }

        string raw = __instance.chatMessage.Trim();
        if (!raw.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The prefix match ignores case. A bare prefix passes an empty argument to TryPlaceBet.
        string arg = raw.Length > prefix.Length ? raw.Substring(prefix.Length).Trim() : string.Empty;
        Plugin.Runtime?.MultiGhost?.TryPlaceBet(arg);
        __instance.ChatReset();
        return false;
    }
}
