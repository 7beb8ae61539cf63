/*
 * Immutable description of a ghost ability, holding its id, category, display name, description
 * text and cooldown, all set once through the constructor.
 */
using Photon.Pun;
using UnityEngine;

namespace PoltergeistProtocol.Core;

public readonly struct GhostAbilityInfo
{
    public readonly GhostAbilityId Id;
    public readonly string Category;
    public readonly string DisplayName;
    public readonly string Description;
    public readonly float Cooldown;

    public GhostAbilityInfo(GhostAbilityId id, string category, string displayName, string description, float cooldown)
    {
        Id = id;
        Category = category;
        DisplayName = displayName;
        Description = description;
        Cooldown = cooldown;
    }
}
