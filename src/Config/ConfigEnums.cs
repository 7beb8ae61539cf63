/*
 * Declares settings choices for where the ghost HUD sits and what the ghost anchors to.
 */
namespace PoltergeistProtocol.Config
{
using BepInEx.Configuration;
using PoltergeistProtocol.Core;

    public enum GhostHudPosition
    {
        TopCenter, TopLeft, TopRight, MiddleLeft, MiddleRight, BottomRight
    }

    public enum GhostAnchorMode
    {
        SpectatedTeammate,
        SeveredHead
    }
}
