/*
 * Immutable value pairing a ghost ability id with its category, display name, cost and cooldown;
 * the HUD checks Cost against current ectoplasm.
 */
namespace PoltergeistProtocol.Core;

public readonly struct GhostAbilityInfo
{
    public readonly GhostAbilityId Id;
    public readonly string Category;
    public readonly string DisplayName;
    public readonly float Cost;
    public readonly float Cooldown;

    public GhostAbilityInfo(GhostAbilityId id, string category, string displayName, float cost, float cooldown)
    {
        Id = id;
        Category = category;
        DisplayName = displayName;
        Cost = cost;
        Cooldown = cooldown;
    }
}
