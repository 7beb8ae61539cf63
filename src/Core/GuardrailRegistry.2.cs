/*
 * Keeps per-target cooldowns keyed by category and target id, plus expiry times for physics
 * objects under temporary loot protection, all measured on unscaled time so time scale does not
 * change them. TryConsumeTargetCooldown checks and starts a cooldown in a single call.
 * ApplySafeLootProtection sets the object's own indestructible, break-effect and impact overrides
 * and records the expiry so IsObjectProtected can answer later.
 */
using System.Collections.Generic;
using PoltergeistProtocol.Config;
using UnityEngine;

namespace PoltergeistProtocol.Core;

public sealed class GuardrailRegistry
{
    private readonly Dictionary<(TargetCategory, int), float> _cooldowns = new();
    private readonly Dictionary<int, float> _protectedInstanceIds = new();

    public void Reset()
    {
        _cooldowns.Clear();
        _protectedInstanceIds.Clear();
    }

    public bool TryConsumeTargetCooldown(TargetCategory category, int targetId, out float remainingSeconds)
    {
        float now = Time.unscaledTime;
        var key = (category, targetId);

        // A target is refused while now is before its stored end: a door with a 5 s cooldown used
        // at t=10 is refused until 15 and reports 2 s left at 13.
        if (_cooldowns.TryGetValue(key, out float untilTime) && now < untilTime)
        {
            remainingSeconds = untilTime - now;
            return false;
        }

        float cooldown = GetCategoryCooldown(category);
        // Also succeeds over an expired entry by overwriting it; cooldown entries are removed only
        // by Reset.
        _cooldowns[key] = now + cooldown;
        remainingSeconds = 0f;
        return true;
    }

    public float GetRemainingCooldown(TargetCategory category, int targetId)
    {
        if (_cooldowns.TryGetValue((category, targetId), out float untilTime))
        {
            return Mathf.Max(0f, untilTime - Time.unscaledTime);
        }

        return 0f;
    }

    public void ApplySafeLootProtection(PhysGrabObject pgo, float extraDuration = 0f, bool suppressEnemyInvestigate = false)
    {
        if (pgo == null || !Plugin.ConfigSettings.SafeLootProtectionEnabled.Value)
        {
            return;
        }

        // A floor of 0.2 s means a zero or negative buffer still gives brief protection.
        float duration = Mathf.Max(0.2f, Plugin.ConfigSettings.SafeLootDurationBuffer.Value + extraDuration);
        pgo.OverrideIndestructible(duration);
        pgo.OverrideBreakEffects(duration);

        if (pgo.impactDetector != null)
        {
            pgo.impactDetector.ImpactDisable(duration);
            if (suppressEnemyInvestigate)
            {
                pgo.impactDetector.OverrideEnemyInvestigateDisable(duration);
            }
        }

        int instanceId = pgo.GetInstanceID();
        float protectUntil = Time.unscaledTime + duration;
        // Keeps the later expiry, so a shorter reapplication never cuts an existing protection
        // short in this record.
        if (!_protectedInstanceIds.TryGetValue(instanceId, out float existingUntil) || protectUntil > existingUntil)
        {
            _protectedInstanceIds[instanceId] = protectUntil;
        }
    }

    public bool IsObjectProtected(PhysGrabObject pgo)
    {
        if (pgo == null || !Plugin.ConfigSettings.SafeLootProtectionEnabled.Value)
        {
            return false;
        }

        int instanceId = pgo.GetInstanceID();
        if (_protectedInstanceIds.TryGetValue(instanceId, out float protectedUntil))
        {
            if (Time.unscaledTime <= protectedUntil)
            {
                return true;
            }

            // Expired entries are pruned lazily, only when queried.
            _protectedInstanceIds.Remove(instanceId);
        }

        return false;
    }

    private static float GetCategoryCooldown(TargetCategory category)
    {
        var cfg = Plugin.ConfigSettings;
        // Carts reuse the valuable cooldown setting, and any other category falls back to 3 s.
        return category switch
        {
            TargetCategory.Door => cfg.DoorTargetCooldown.Value,
            TargetCategory.Valuable => cfg.ValuableTargetCooldown.Value,
            TargetCategory.Cart => cfg.ValuableTargetCooldown.Value,
            TargetCategory.MonsterBoop => cfg.MonsterBoopImmunitySeconds.Value,
            TargetCategory.MonsterOther => cfg.MonsterAbilityTargetCooldown.Value,
            TargetCategory.Head => cfg.HeadWiggleHonkCooldown.Value,
            _ => 3f
        };
    }
}
