/*
 * Keeps two time guards for ghost actions, both measured on Time.unscaledTime. One is a set of
 * per-target cooldowns keyed by category and target id; the other records physics objects given
 * temporary break protection. Durations are read from Plugin.ConfigSettings at the moment each
 * guard is applied. Entries are cleared only by Reset, or lazily when an expired protection is
 * looked up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PoltergeistProtocol.Core
{
    public sealed class GuardrailRegistry
    {
        /// <summary>
        /// Each value is the unscaled time at which that target may be used again.
        /// </summary>
        private readonly Dictionary<(TargetCategory Category, int TargetId), float> _cooldowns = new();
        private readonly Dictionary<int, float> _protectedInstanceIds = new();

        public void Reset()
        {
            _cooldowns.Clear();
            _protectedInstanceIds.Clear();
        }

        /// <summary>
        /// Checks and claims in one step: while the target is still cooling it returns false with
        /// the time left, and otherwise it starts a new cooldown. With DoorTargetCooldown 3 claimed
        /// at t=10, allowAt is 13, so at t=11.2 the call fails with 1.8 left and at exactly 13 it
        /// succeeds.
        /// </summary>
        public bool TryConsumeTargetCooldown(TargetCategory category, int targetId, out float remainingSeconds)
        {
            var now = Time.unscaledTime;
            var key = (category, targetId);
            if (_cooldowns.TryGetValue(key, out var allowAt) && now < allowAt)
            {
                remainingSeconds = allowAt - now;
                return false;
            }

            var cooldown = GetCategoryCooldown(category);
            _cooldowns[key] = now + cooldown;
            remainingSeconds = 0f;
            return true;
        }

        public float GetRemainingCooldown(TargetCategory category, int targetId)
        {
            if (_cooldowns.TryGetValue((category, targetId), out var allowAt))
            {
                return Mathf.Max(0f, allowAt - Time.unscaledTime);
            }

            return 0f;
        }

        public void ApplySafeLootProtection(PhysGrabObject pgo, float extraDuration = 0f, bool suppressEnemyInvestigate = false)
        {
            if (pgo == null || !Plugin.ConfigSettings.SafeLootProtectionEnabled.Value)
            {
                return;
            }

            // Never shorter than 0.2 s: a buffer of 1.5 plus an extra 0.5 gives 2, while 0 plus 0,
            // or a negative extra, gives 0.2.
            var duration = Mathf.Max(0.2f, Plugin.ConfigSettings.SafeLootDurationBuffer.Value + extraDuration);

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

            var id = pgo.GetInstanceID();
            var until = Time.unscaledTime + duration;
            // A shorter new window never cuts down a longer one already recorded here, so an end
            // time of 20 stays 20 when 18 arrives.
            if (!_protectedInstanceIds.TryGetValue(id, out var existing) || until > existing)
            {
                _protectedInstanceIds[id] = until;
            }
        }

        public bool IsObjectProtected(PhysGrabObject pgo)
        {
            if (pgo == null || !Plugin.ConfigSettings.SafeLootProtectionEnabled.Value)
            {
                return false;
            }

            var id = pgo.GetInstanceID();
            if (_protectedInstanceIds.TryGetValue(id, out var until))
            {
                // The end time counts as protected, and an expired entry is removed when it is
                // looked up.
                if (Time.unscaledTime <= until)
                {
                    return true;
                }

                _protectedInstanceIds.Remove(id);
            }

            return false;
        }

        private static float GetCategoryCooldown(TargetCategory category)
        {
            var config = Plugin.ConfigSettings;
            // Carts use the valuable cooldown, and any other category gets 2 seconds.
            return category switch
            {
                TargetCategory.Door => config.DoorTargetCooldown.Value,
                TargetCategory.Valuable => config.ValuableTargetCooldown.Value,
                TargetCategory.Cart => config.ValuableTargetCooldown.Value,
                TargetCategory.Player => config.PlayerFlickCooldown.Value,
                TargetCategory.MonsterBoop => config.MonsterBoopImmunitySeconds.Value,
                TargetCategory.MonsterOther => config.MonsterAbilityTargetCooldown.Value,
                _ => 2f
            };
        }
    }
}
