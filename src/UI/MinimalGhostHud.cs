/*
 * Draws the ghost HUD with IMGUI at the bottom left, only while the local player is dead and the
 * HUD option is on. Outside free float it shows ectoplasm and key hints. While floating it shows
 * anchor distance, ectoplasm regen and dead count, the selected ability with its cooldown or
 * affordability from the router, a target hint and the controls. A bet row and a status toast are
 * appended when present, and the styles are built lazily.
 */
using UnityEngine;
using PoltergeistProtocol.Abilities;
using PoltergeistProtocol.Core;

namespace PoltergeistProtocol.UI;

public sealed class MinimalGhostHud
{
    private GUIStyle _boxStyle;
    private GUIStyle _textStyle;
    private GUIStyle _dimStyle;
    private Texture2D _bgTex;

    public void Draw(
        GhostStateController state,
        EctoplasmManager ectoplasm,
        AbilityRouter router,
        MultiGhostAbilities multiGhost)
    {
        if (state == null || !state.IsLocalPlayerDead)
        {
            return;
        }

        var cfg = Plugin.ConfigSettings;
        if (!cfg.ShowMinimalHud.Value)
        {
            return;
        }

        EnsureStyles();

        bool betRowVisible = multiGhost != null && !string.IsNullOrEmpty(multiGhost.LocalActiveBetLabel);
        float width = 390f;
        // The box grows by 18 px for the bet row: it is 134 or 152 px while floating and 74 or 92
        // px otherwise. The y position keeps an 18 px bottom margin, for example 1080 - 134 - 18 =
        // 928.
        float height = state.IsFreeFloating ? (betRowVisible ? 152f : 134f) : (betRowVisible ? 92f : 74f);
        var rect = new Rect(18f, Screen.height - height - 18f, width, height);

        GUI.Box(rect, GUIContent.none, _boxStyle);

        // Contents are inset 10 px left and right and 8 px top and bottom inside the box.
        GUILayout.BeginArea(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, rect.height - 16f));
        if (!state.IsFreeFloating)
        {
            GUILayout.Label($"<b>POLTERGEIST</b>  |  Ectoplasm: {ectoplasm.Current:0}/{ectoplasm.Max:0}", _textStyle);
            GUILayout.Label($"[{cfg.ToggleGhostFloatKey.Value}] Ghost Float  |  [{cfg.HeadWiggleKey.Value}] Head Honk  |  [{cfg.QuickVoiceManifestKey.Value}] Walkie",
                _dimStyle);
        }
        else
        {
            string tetherMarker = state.IsAtTetherLimit ? " <color=#FF9966>(MAX TETHER)</color>" : string.Empty;
            GUILayout.Label($"<b>GHOST</b>  |  Anchor: {state.CurrentAnchorLabel} ({state.LastAnchorDistance:0.0}m/{cfg.TetherRadius.Value:0}m){tetherMarker}", _textStyle);
            GUILayout.Label($"Ectoplasm: <b>{ectoplasm.Current:0}</b> / {ectoplasm.Max:0}  (+{ectoplasm.RegenPerSecond:0.0}/s, {ectoplasm.DeadCount} dead)", _textStyle);

            if (router.TryGetSelectedAbility(out GhostAbilityInfo info))
            {
                float rem = router.GetLocalCooldownRemaining(info.Id);
                // Cooldown takes precedence over cost: a remainder above 0.05 s shows CD,
                // otherwise the ability shows READY if affordable and LOW ECTO if not, so 0.03 s
                // left counts as ready.
                string status = rem > 0.05f
                    ? $"<color=#FFAA55>CD {rem:0.0}s</color>"
                    : ectoplasm.CanAfford(info.Cost)
                        ? "<color=#88FFAA>READY</color>"
                        : "<color=#FF7777>LOW ECTO</color>";
                GUILayout.Label($"[{info.Category}] <b>{info.DisplayName}</b> ({info.Cost:0}) [{status}]", _textStyle);
            }

            if (!string.IsNullOrEmpty(router.CurrentTargetHint))
            {
                GUILayout.Label(router.CurrentTargetHint, _dimStyle);
            }

            GUILayout.Label($"[{cfg.CycleAbilityPrevKey.Value}/{cfg.CycleAbilityNextKey.Value}] Cycle | [{cfg.UseAbilityKey.Value}] Cast | [{cfg.ToggleAnchorKey.Value}] Anchor | [{cfg.ToggleGhostFloatKey.Value}] Exit",
                _dimStyle);
        }

        if (betRowVisible)
        {
            GUILayout.Label(
                $"<color=#FFD966>{multiGhost.LocalActiveBetLabel}</color>  (chat: {cfg.BetCommandPrefix.Value} <name>)",
                _dimStyle);
        }

        if (state.ToastTimer > 0f && !string.IsNullOrEmpty(state.LastStatusToast))
        {
            GUILayout.Label($"<i><color=#CCE6FF>{state.LastStatusToast}</color></i>", _textStyle);
        }

        GUILayout.EndArea();
    }

    private void EnsureStyles()
    {
        // Font size is read on every call, so a changed setting rebuilds the text styles below.
        int fontSize = Plugin.ConfigSettings.HudFontSize.Value;
        if (_bgTex == null)
        {
            // A 1x1 dark texture at 72% opacity serves as the box background.
            _bgTex = new Texture2D(1, 1);
            _bgTex.SetPixel(0, 0, new Color(0.05f, 0.06f, 0.09f, 0.72f));
            _bgTex.Apply();
        }

        if (_boxStyle == null)
        {
            _boxStyle = new GUIStyle(GUI.skin.box);
            _boxStyle.normal.background = _bgTex;
        }

        // The dim style is three points smaller but never below 11, so 16 gives 13 and 12 gives
        // 11.
        if (_textStyle == null || _textStyle.fontSize != fontSize)
        {
            _textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                richText = true,
                wordWrap = false
            };
            _textStyle.normal.textColor = new Color(0.92f, 0.96f, 1f, 0.96f);
            _dimStyle = new GUIStyle(_textStyle)
            {
                fontSize = Mathf.Max(11, fontSize - 3)
            };
            _dimStyle.normal.textColor = new Color(0.72f, 0.78f, 0.86f, 0.88f);
        }
    }
}
