/*
 * Turns a spectator's chat message that starts with the bet command into a bet instead of a chat
 * post. Every other message, and every message while the feature is off, goes through the game's
 * normal send.
 */
using HarmonyLib;

namespace PoltergeistProtocol.Patches;

[HarmonyPatch(typeof(ChatManager))]
internal static class BettingChatPatches
{
    [HarmonyPatch(nameof(ChatManager.MessageSend))]
    [HarmonyPrefix]
    private static bool MessageSendPrefix(ChatManager __instance, bool _possessed)
    {
        // Both the betting and TTS settings must be on. Possessed messages always pass through
        // unchanged.
        if (Plugin.ConfigSettings is not { BettingEnabled.Value: true, EnableTtsHooks.Value: true } || _possessed)
        {
            return true;
        }

        if (!SemiFunc.IsSpectating() || __instance == null || string.IsNullOrWhiteSpace(__instance.chatMessage))
        {
            return true;
        }

        string prefix = Plugin.ConfigSettings.BetCommandPrefix.Value?.Trim();
        if (string.IsNullOrEmpty(prefix))
        {
            prefix = "/bet";
        }

        string text = __instance.chatMessage.Trim();
        // The match ignores case and needs no space after the prefix, so "/BETx" also counts and
        // leaves "x".
        if (!text.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example, "/bet 50 red" leaves "50 red", and a bare "/bet" leaves an empty string.
        string remainder = text.Length > prefix.Length ? text.Substring(prefix.Length).Trim() : string.Empty;
        Plugin.Runtime?.MultiGhost?.TryPlaceBet(remainder);
        // The chat is cleared and false is returned, which skips the original send, so the command
        // is not posted as chat.
        __instance.ChatReset();
        return false;
    }
}
