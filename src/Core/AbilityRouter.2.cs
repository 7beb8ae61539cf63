/*
 * Runs the ghost abilities of a dead local player. It builds an ordered list of enabled abilities
 * from config, and once per Tick it reads input to cycle or use the selected ability. It also
 * works out a target hint string for display and sends each ability's request through the network
 * bus, either to the master client or to all clients. Tick drives everything: the head-wiggle and
 * walkie hotkeys work whenever the player is dead, while cycling, hints and using the selected
 * ability also need free-floating. Executing an ability checks the local cooldown, then ectoplasm,
 * then resolves a target by raycast, spherecast, floor probe or proximity. Ectoplasm is spent and
 * the cooldown recorded only after a request was actually sent.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using PoltergeistProtocol.Networking;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Abilities;

namespace PoltergeistProtocol.Core
{
    /// <summary>
    /// Holds the enabled ability list, the current selection, per-ability cooldown expiries and the
    /// current hint. It reads config through Plugin.ConfigSettings at each use rather than caching
    /// it.
    /// </summary>
    public sealed class AbilityRouter
    {
        private readonly GhostStateController _state;
        private readonly EctoplasmManager _ectoplasm;
        private readonly PoltergeistNetworkBus _net;
        private readonly ComedyVoiceAbilities _comedy;

        /// <summary>
        /// Ordered list of the abilities enabled in config; SelectedIndex indexes into it. Its
        /// order is the order of the if-chain in RebuildAbilityList, which is also the cycling
        /// order.
        /// </summary>
        private readonly List<GhostAbilityInfo> _abilities = new List<GhostAbilityInfo>();
        /// <summary>
        /// Maps an ability to the absolute Time.unscaledTime at which it becomes usable again. A
        /// missing key means the ability is ready. Because the time is unscaled, cooldowns keep
        /// running even if Time.timeScale changes.
        /// </summary>
        private readonly Dictionary<GhostAbilityId, float> _localCooldowns = new Dictionary<GhostAbilityId, float>();

        /// <summary>
        /// Only this class changes it. It is clamped or reset whenever the list shrinks or is read,
        /// so it can be trusted as an index only through TryGetSelectedAbility.
        /// </summary>
        public int SelectedIndex { get; private set; }
        /// <summary>
        /// Empty whenever there is nothing to show: player alive, not floating, no abilities, or
        /// aiming at nothing relevant.
        /// </summary>
        public string CurrentTargetHint { get; private set; } = string.Empty;

        /// <summary>
        /// Default reach for the generic raycast, Spectral Boop targeting and the raycast-based
        /// hints.
        /// </summary>
        private const float MaxTargetRange = 8.5f;

        public AbilityRouter(GhostStateController state, EctoplasmManager ectoplasm, PoltergeistNetworkBus net, ComedyVoiceAbilities comedy)
        {
            _state = state;
            _ectoplasm = ectoplasm;
            _net = net;
            _comedy = comedy;
            // Built at once so TryGetSelectedAbility and Tick work right after construction.
            RebuildAbilityList();
        }

        /// <summary>
        /// Clears the list and re-adds each enabled ability, so it must be called again after
        /// config changes to pick them up. Cost and cooldown are read from config here and stored
        /// in each GhostAbilityInfo; TryExecuteSelectedAbility uses those stored values.
        /// </summary>
        public void RebuildAbilityList()
        {
            var cfg = Plugin.ConfigSettings;
            _abilities.Clear();

            if (cfg.PoltergeistFlickEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.PoltergeistFlick, "Physics", "Poltergeist Flick", cfg.PoltergeistFlickCost.Value, cfg.PoltergeistFlickCooldown.Value));
            if (cfg.DoorSlamHoldEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.DoorSlamHold, "Physics", "Door Slam / Hold", cfg.DoorSlamHoldCost.Value, cfg.DoorSlamHoldCooldown.Value));
            if (cfg.CartTapBrakeEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.CartTapBrake, "Physics", "Cart Tap / Brake", cfg.CartTapBrakeCost.Value, cfg.CartTapBrakeCooldown.Value));
            if (cfg.CursedRattleEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.CursedRattle, "Physics", "Cursed Rattle", cfg.CursedRattleCost.Value, cfg.CursedRattleCooldown.Value));
            if (cfg.HeadWiggleHonkEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.HeadWiggleHonk, "Physics", "Head Wiggle & Honk", cfg.HeadWiggleHonkCost.Value, cfg.HeadWiggleHonkCooldown.Value));
            if (cfg.RoomLightFlickerEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.RoomLightFlicker, "Haunt", "Room Light Flicker", cfg.RoomLightFlickerCost.Value, cfg.RoomLightFlickerCooldown.Value));
            if (cfg.PhantomFalseAlarmEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.PhantomFalseAlarm, "Haunt", "Phantom False Alarm", cfg.PhantomFalseAlarmCost.Value, cfg.PhantomFalseAlarmCooldown.Value));
            if (cfg.CursedGripEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.CursedGrip, "Haunt", "Cursed Grip", cfg.CursedGripCost.Value, cfg.CursedGripCooldown.Value));
            // Voice abilities need their master hook switch as well as their own switch:
            // ventriloquism needs the TTS hooks, walkie and hijack need the voice hooks.
            if (cfg.EnableTtsHooks.Value && cfg.DeadHeadVentriloquismEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.DeadHeadVentriloquism, "Voice", "Head Ventriloquism", cfg.DeadHeadVentriloquismCost.Value, cfg.DeadHeadVentriloquismCooldown.Value));
            if (cfg.EnableVoiceHooks.Value && cfg.HauntedWalkieEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.HauntedWalkie, "Voice", "Haunted Walkie", cfg.HauntedWalkieCost.Value, cfg.HauntedWalkieCooldown.Value));
            if (cfg.EnableVoiceHooks.Value && cfg.MonsterVoiceHijackEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.MonsterVoiceHijack, "Voice", "Monster Voice Hijack", cfg.MonsterVoiceHijackCost.Value, cfg.MonsterVoiceHijackCooldown.Value));
            if (cfg.AcousticDecoyEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.AcousticDecoy, "Monster", "Acoustic Decoy", cfg.AcousticDecoyCost.Value, cfg.AcousticDecoyCooldown.Value));
            if (cfg.SpectralBoopEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.SpectralBoop, "Monster", "Spectral Boop", cfg.SpectralBoopCost.Value, cfg.SpectralBoopCooldown.Value));
            if (cfg.TinyTripwireEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.TinyTripwire, "Monster", "Tiny Tripwire", cfg.TinyTripwireCost.Value, cfg.TinyTripwireCooldown.Value));
            if (cfg.ColdSpotSlowEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.ColdSpotSlow, "Monster", "Cold Spot Slow", cfg.ColdSpotSlowCost.Value, cfg.ColdSpotSlowCooldown.Value));
            if (cfg.EmergencyCushionEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.EmergencyCushion, "Support", "Emergency Cushion", cfg.EmergencyCushionCost.Value, cfg.EmergencyCushionCooldown.Value));
            if (cfg.GhostlyGlintEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.GhostlyGlint, "Support", "Ghostly Glint", cfg.GhostlyGlintCost.Value, cfg.GhostlyGlintCooldown.Value));
            if (cfg.StaticJumpStartEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.StaticJumpStart, "Support", "Static Jump-Start", cfg.StaticJumpStartCost.Value, cfg.StaticJumpStartCooldown.Value));
            if (cfg.GoosebumpBoostEnabled.Value)
                _abilities.Add(new GhostAbilityInfo(GhostAbilityId.GoosebumpBoost, "Support", "Goosebump Boost", cfg.GoosebumpBoostCost.Value, cfg.GoosebumpBoostCooldown.Value));

            // Resets to the first ability, not the last, when the list shrinks below the
            // selection. For example, index 5 with 3 abilities left becomes 0. An empty list also
            // leaves 0.
            if (SelectedIndex >= _abilities.Count) SelectedIndex = 0;
        }

        /// <summary>
        /// Returns false with a default info for an empty list. As a side effect it clamps
        /// SelectedIndex into 0..Count-1, so callers always get a valid entry.
        /// </summary>
        public bool TryGetSelectedAbility(out GhostAbilityInfo info)
        {
            if (_abilities.Count == 0)
            {
                info = default;
                return false;
            }
            SelectedIndex = Mathf.Clamp(SelectedIndex, 0, _abilities.Count - 1);
            info = _abilities[SelectedIndex];
            return true;
        }

        /// <summary>
        /// Returns the seconds left, never negative. For example, expiry 12.0 at unscaled time 10.5
        /// gives 1.5, and a past expiry gives 0.
        /// </summary>
        public float GetLocalCooldownRemaining(GhostAbilityId id)
        {
            if (_localCooldowns.TryGetValue(id, out float expiry))
                return Mathf.Max(0f, expiry - Time.unscaledTime);
            return 0f;
        }

        /// <summary>
        /// Polls this-frame key presses and scroll, so it relies on being called every frame.
        /// Order: the alive check, then the two hotkeys, then the floating gate, then cycling, the
        /// hint refresh and the use key.
        /// </summary>
        public void Tick()
        {
            // A living player gets no hint and no ability input at all.
            if (!_state.IsLocalPlayerDead)
            {
                CurrentTargetHint = string.Empty;
                return;
            }

            var cfg = Plugin.ConfigSettings;

            // Direct hotkey, independent of the selected ability and of free-floating, so the head
            // can be wiggled while still attached to the spectate view.
            if (cfg.HeadWiggleHonkEnabled.Value && GhostInput.WasPressedThisFrame(cfg.HeadWiggleKey.Value))
                TryTriggerHeadWiggle();

            if (cfg.EnableVoiceHooks.Value && cfg.HauntedWalkieEnabled.Value && GhostInput.WasPressedThisFrame(cfg.QuickVoiceManifestKey.Value))
                TryTriggerHauntedWalkie();

            // Cycling, hints and use need free-floating and at least one ability; this also keeps
            // the modulo steps below from dividing by zero.
            if (!_state.IsFreeFloating || _abilities.Count == 0)
            {
                CurrentTargetHint = string.Empty;
                return;
            }

            // Scroll values within ±0.1 are treated as no scroll. Scrolling down (negative)
            // selects next and scrolling up selects previous; next wins if both happen in one
            // frame.
            float scroll = GhostInput.GetScrollY();
            if (GhostInput.WasPressedThisFrame(cfg.CycleAbilityNextKey.Value) || scroll < -0.1f)
            {
                // Wraps forward: with 4 abilities, index 3 becomes 0.
                SelectedIndex = (SelectedIndex + 1) % _abilities.Count;
                _state.PlaySubtleCue();
            }
            else if (GhostInput.WasPressedThisFrame(cfg.CycleAbilityPrevKey.Value) || scroll > 0.1f)
            {
                // Adding Count keeps the operand non-negative before the modulo: index 0 with 4
                // abilities gives (0-1+4)%4 = 3.
                SelectedIndex = (SelectedIndex - 1 + _abilities.Count) % _abilities.Count;
                _state.PlaySubtleCue();
            }

            // Runs after cycling so the hint matches the selection made this frame.
            UpdateTargetHint();

            // The use key is ignored while the mouse cursor is visible.
            if (!Cursor.visible && GhostInput.WasPressedThisFrame(cfg.UseAbilityKey.Value))
                TryExecuteSelectedAbility();
        }

        /// <summary>
        /// The first switch handles abilities whose target is not the aimed surface and returns
        /// early. All others share one 8.5-unit raycast and inspect the hit's components in a fixed
        /// order: battery (jump-start only), door hinge, cart, then generic grabbable object.
        /// </summary>
        private void UpdateTargetHint()
        {
            if (!TryGetSelectedAbility(out var ability))
            {
                CurrentTargetHint = string.Empty;
                return;
            }

            var cfg = Plugin.ConfigSettings;

            switch (ability.Id)
            {
                case GhostAbilityId.HeadWiggleHonk:
                case GhostAbilityId.DeadHeadVentriloquism:
                    // Checks only the local avatar's death head, the object the wiggle and
                    // ventriloquism abilities act on.
                    CurrentTargetHint = PlayerAvatar.instance?.playerDeathHead != null ? "Target: Your Severed Head" : "No Severed Head";
                    return;
                case GhostAbilityId.HauntedWalkie:
                    CurrentTargetHint = $"{cfg.HauntedWalkieDuration.Value:0.0}s distorted mic/TTS ({cfg.HauntedWalkieRange.Value:0}m)";
                    return;
                case GhostAbilityId.PhantomFalseAlarm:
                    CurrentTargetHint = "Plays 3D sound at aim point (AI ignores)";
                    return;
                case GhostAbilityId.RoomLightFlicker:
                    CurrentTargetHint = "Flickers nearby lights & teammate flashlight";
                    return;
                case GhostAbilityId.AcousticDecoy:
                    CurrentTargetHint = $"Emits AI-detectable knock ({cfg.AcousticDecoyInvestigateRadius.Value:0}m)";
                    return;
                case GhostAbilityId.TinyTripwire:
                    CurrentTargetHint = $"Places {cfg.TinyTripwireDuration.Value:0.0}s pest tripwire on floor";
                    return;
                case GhostAbilityId.ColdSpotSlow:
                    // The percent is stored as a fraction: 0.35 is shown as "-35% speed".
                    CurrentTargetHint = $"Chills {cfg.ColdSpotSlowRadius.Value:0.0}m zone (-{(cfg.ColdSpotSlowPercent.Value * 100f):0}% speed)";
                    return;
                case GhostAbilityId.MonsterVoiceHijack:
                case GhostAbilityId.SpectralBoop:
                    // Hijack uses its configured reach; Boop uses the fixed MaxTargetRange,
                    // matching the ranges used on execution.
                    float reach = ability.Id == GhostAbilityId.MonsterVoiceHijack ? cfg.MonsterVoiceHijackRange.Value : MaxTargetRange;
                    var enemy = FindTargetedEnemy(reach);
                    // Falls back to "Monster" when the enemy has no parent or name.
                    CurrentTargetHint = enemy != null ? "Target Monster: " + (enemy.EnemyParent?.enemyName ?? "Monster") : "Aim at a monster";
                    return;
                case GhostAbilityId.GoosebumpBoost:
                    // Same radius and search as execution, so the hint names the teammate who
                    // would be boosted.
                    var teammate = FindNearbyLivingPlayer(cfg.GoosebumpBoostPassThroughRadius.Value);
                    CurrentTargetHint = teammate != null ? $"Ready to boost: {SemiFunc.PlayerGetName(teammate)} (+{(cfg.GoosebumpBoostStaminaGainPercent.Value * 100f):0}% stamina)" : $"Float within {cfg.GoosebumpBoostPassThroughRadius.Value:0.0}m of a living teammate";
                    return;
            }

            // A miss gives an aiming prompt specific to the ability; any ability not listed falls
            // to the generic prop, door or cart prompt.
            if (!TryRaycastTarget(MaxTargetRange, out RaycastHit hit))
            {
                CurrentTargetHint = ability.Id switch
                {
                    GhostAbilityId.CursedGrip => "Aim at an item held by a living teammate",
                    GhostAbilityId.StaticJumpStart => "Aim at a depleted battery-powered tool",
                    GhostAbilityId.EmergencyCushion => "Aim at a falling valuable to cushion it",
                    GhostAbilityId.GhostlyGlint => "Aim at a valuable or medkit to highlight",
                    _ => "Aim at prop, door, or C.A.R.T."
                };
                return;
            }

            if (ability.Id == GhostAbilityId.StaticJumpStart)
            {
                // Searches up the hierarchy first, then down, so a collider on either side of the
                // battery component is found.
                var battery = hit.collider.GetComponentInParent<ItemBattery>() ?? hit.collider.GetComponentInChildren<ItemBattery>();
                if (battery == null || battery.isUnchargable)
                {
                    CurrentTargetHint = "Target has no rechargeable battery";
                    return;
                }
                // Depleted means life at or below 15 or zero bars; for example, life 40 with 0
                // bars counts as depleted. ExecuteRaycastAbility uses the same rule, so the hint
                // predicts whether use will succeed.
                bool depleted = battery.batteryLife <= 15f || battery.currentBars == 0;
                CurrentTargetHint = depleted ? $"Depleted Battery ({battery.batteryLife:0}%) -> +{(cfg.StaticJumpStartChargePercent.Value * 100f):0}%" : $"Battery still has {battery.batteryLife:0}% (only depleted tools)";
                return;
            }

            // Hinge is checked before cart and generic object, so when a hierarchy has several of
            // these, the door wins.
            var hinge = hit.collider.GetComponentInParent<PhysGrabHinge>();
            if (hinge != null)
            {
                CurrentTargetHint = hinge.broken ? "Door (Broken)" : "Door [" + (hinge.closed ? "Closed" : "Open") + "] (Shift=Hold)";
                return;
            }
            var cart = hit.collider.GetComponentInParent<PhysGrabCart>();
            if (cart != null)
            {
                // Held means being pulled or grabbed by any player; CartTapBrake refuses the cart
                // under the same condition.
                if (cart.cartBeingPulled || (cart.physGrabObject != null && cart.physGrabObject.playerGrabbing != null && cart.physGrabObject.playerGrabbing.Count > 0))
                {
                    CurrentTargetHint = "C.A.R.T. (Held by teammate)";
                    return;
                }
                // Speed above 0.5 counts as rolling, the same threshold that turns a tap into a
                // hard brake on execution.
                bool rolling = cart.rb != null && cart.rb.linearVelocity.magnitude > 0.5f;
                CurrentTargetHint = rolling ? "C.A.R.T. [Rolling -> Brake]" : "C.A.R.T. (Shift=Brake)";
                return;
            }
            var obj = hit.collider.GetComponentInParent<PhysGrabObject>();
            // Players and enemies are excluded; only plain props reach the per-ability text.
            if (obj != null && !obj.isPlayer && !obj.isEnemy)
            {
                bool held = obj.playerGrabbing != null && obj.playerGrabbing.Count > 0;

                if (ability.Id == GhostAbilityId.CursedGrip)
                {
                    CurrentTargetHint = held ? "Target: Held Item (Ready for Cursed Grip)" : "Item is not currently held";
                }
                else if (ability.Id == GhostAbilityId.GhostlyGlint)
                {
                    bool hasMedkit = obj.GetComponent<ItemHealthPack>() != null || obj.GetComponentInChildren<ItemHealthPack>() != null;
                    CurrentTargetHint = obj.isValuable || hasMedkit ? "Target: Valuable / Medkit (Ready to Glint)" : "Target: Prop";
                }
                else
                {
                    CurrentTargetHint = obj.isValuable ? "Target: Valuable (Safe-Loot ON)" : "Target: Prop";
                }
                return;
            }
            // The hit object has none of the recognised components, so nothing is shown.
            CurrentTargetHint = string.Empty;
        }

        /// <summary>
        /// Flow: the three self-managed abilities branch off first, then cooldown, affordability,
        /// target resolution and send. The final spend and cooldown run only when something was
        /// sent.
        /// </summary>
        private void TryExecuteSelectedAbility()
        {
            if (!TryGetSelectedAbility(out var ability)) return;

            switch (ability.Id)
            {
                // These three manage their own cooldown, cost and toasts, so they return before
                // the shared checks below.
                case GhostAbilityId.HeadWiggleHonk:
                    TryTriggerHeadWiggle();
                    return;
                case GhostAbilityId.HauntedWalkie:
                    TryTriggerHauntedWalkie();
                    return;
                case GhostAbilityId.DeadHeadVentriloquism:
                    TryTriggerManualVentriloquism();
                    return;
            }

            float remaining = GetLocalCooldownRemaining(ability.Id);
            // A 0.05 s tolerance treats an almost-expired cooldown as ready, so a 0.0 s toast
            // never appears.
            if (remaining > 0.05f)
            {
                _state.ShowToast($"Cooldown: {remaining:0.0}s", 1.1f);
                return;
            }

            // Only checks the balance. Nothing is spent until a target is found and a request
            // sent, so failed targeting costs nothing.
            if (!_ectoplasm.CanAfford(ability.Cost))
            {
                _state.ShowToast($"Need {ability.Cost:0} Ectoplasm", 1.2f);
                _state.PlaySubtleCue(false);
                return;
            }

            var cfg = Plugin.ConfigSettings;
            bool executed = false;
            // Unit forward vector of the ghost; every case derives its aim or payload direction
            // from it.
            Vector3 lookDir = (_state.GhostRotation * Vector3.forward).normalized;

            switch (ability.Id)
            {
                case GhostAbilityId.RoomLightFlicker:
                    // Aims up to 12 units; on a miss the point is 4 units ahead of the ghost.
                    Vector3 lfTarget = TryRaycastTarget(12f, out RaycastHit lfHit) ? lfHit.point : _state.GhostPosition + (lookDir * 4f);
                    // 0 stands for "no player" in the payload.
                    int hostViewId = 0;
                    // If the raycast missed, lfHit is default and its collider is null, so this
                    // guard skips player lookup.
                    if (lfHit.collider != null)
                    {
                        PlayerAvatar hitPlayer = lfHit.collider.GetComponentInParent<PlayerAvatar>();
                        if (hitPlayer != null && !hitPlayer.deadSet && hitPlayer.photonView != null)
                        {
                            hostViewId = hitPlayer.photonView.ViewID;
                        }
                    }
                    // Falls back to the spectated player if they are within the flicker radius of
                    // the target point. Squares are compared: radius 5 means sqrMagnitude <= 25.
                    if (hostViewId == 0 && SpectateCamera.instance?.player != null && !SpectateCamera.instance.player.deadSet && SpectateCamera.instance.player.photonView != null)
                    {
                        if ((SpectateCamera.instance.player.transform.position - lfTarget).sqrMagnitude <= (cfg.RoomLightFlickerRadius.Value * cfg.RoomLightFlickerRadius.Value))
                        {
                            hostViewId = SpectateCamera.instance.player.photonView.ViewID;
                        }
                    }
                    // Payload order is x, y, z, host view id, duration; receivers must read the
                    // same order.
                    _net.SendToAll(PoltergeistOpCode.LightFlickerBroadcast, true, new object[] { lfTarget.x, lfTarget.y, lfTarget.z, hostViewId, cfg.RoomLightFlickerDuration.Value });
                    _state.ShowToast("Light Flicker!", 1.2f);
                    executed = true;
                    break;
                case GhostAbilityId.PhantomFalseAlarm:
                    Vector3 phTarget = TryRaycastTarget(cfg.PhantomFalseAlarmRange.Value, out RaycastHit phHit) ? phHit.point : _state.GhostPosition + (lookDir * 5f);
                    // The integer Random.Range excludes its upper bound, so alarmType is 0, 1 or
                    // 2, matching the three toast texts below.
                    byte alarmType = (byte)UnityEngine.Random.Range(0, 3);
                    _net.SendToAll(PoltergeistOpCode.PhantomFalseAlarmBroadcast, true, new object[] { phTarget.x, phTarget.y, phTarget.z, alarmType });
                    string alarmText = alarmType switch { 0 => "Phantom Footsteps!", 1 => "Phantom Door Creak!", _ => "Phantom Spook!" };
                    _state.ShowToast(alarmText, 1.3f);
                    executed = true;
                    break;
                case GhostAbilityId.MonsterVoiceHijack:
                    var hijackEnemy = FindTargetedEnemy(cfg.MonsterVoiceHijackRange.Value);
                    // Returns, not breaks, so no ectoplasm or cooldown is spent and the generic
                    // failure toast is skipped.
                    if (hijackEnemy == null || hijackEnemy.PhotonView == null) { _state.ShowToast("No monster targeted", 1.1f); return; }
                    // 0 when not in multiplayer; see GetLocalActorNumber.
                    int actorNum = GetLocalActorNumber();
                    _net.SendToAll(PoltergeistOpCode.VoiceHijackSync, true, new object[] { actorNum, hijackEnemy.PhotonView.ViewID, cfg.MonsterVoiceHijackDuration.Value });
                    _state.ShowToast($"Voice Hijacked ({cfg.MonsterVoiceHijackDuration.Value:0.0}s)!", 1.8f);
                    executed = true;
                    break;
                case GhostAbilityId.AcousticDecoy:
                    // On a miss the decoy is placed at the ghost's own position; only the master
                    // receives the request.
                    Vector3 adTarget = TryRaycastTarget(10f, out RaycastHit adHit) ? adHit.point : _state.GhostPosition;
                    _net.SendToMaster(PoltergeistOpCode.AcousticDecoyRequest, new object[] { adTarget.x, adTarget.y, adTarget.z });
                    _state.ShowToast("Acoustic Decoy Pinged!", 1.4f);
                    executed = true;
                    break;
                case GhostAbilityId.SpectralBoop:
                    var boopEnemy = FindTargetedEnemy(MaxTargetRange);
                    if (boopEnemy == null || boopEnemy.PhotonView == null) { _state.ShowToast("No monster targeted", 1.1f); return; }
                    // Payload is the enemy view id, then the look direction, then the ghost
                    // position, each as x, y, z.
                    _net.SendToMaster(PoltergeistOpCode.SpectralBoopRequest, new object[] { boopEnemy.PhotonView.ViewID, lookDir.x, lookDir.y, lookDir.z, _state.GhostPosition.x, _state.GhostPosition.y, _state.GhostPosition.z });
                    _state.ShowToast("Spectral Boop!", 1.4f);
                    executed = true;
                    break;
                case GhostAbilityId.TinyTripwire:
                    // Snaps the aim point to the floor beneath it; see FindFloorPlacementPoint.
                    Vector3 twTarget = FindFloorPlacementPoint(9f);
                    Vector3 twFacingFloor = new Vector3(lookDir.x, 0f, lookDir.z);
                    // Looking straight up or down flattens to near zero, which cannot be
                    // normalised, so world forward is used instead.
                    if (twFacingFloor.sqrMagnitude < 0.001f) twFacingFloor = Vector3.forward;
                    twFacingFloor.Normalize();
                    // Only the horizontal x and z of the facing are sent; y is implied to be 0.
                    _net.SendToMaster(PoltergeistOpCode.TinyTripwireRequest, new object[] { twTarget.x, twTarget.y, twTarget.z, twFacingFloor.x, twFacingFloor.z });
                    _state.ShowToast("Tiny Tripwire Set!", 1.4f);
                    executed = true;
                    break;
                case GhostAbilityId.ColdSpotSlow:
                    Vector3 csTarget = FindFloorPlacementPoint(10f);
                    _net.SendToAll(PoltergeistOpCode.ColdSpotRequest, true, new object[] { csTarget.x, csTarget.y, csTarget.z });
                    _state.ShowToast("Cold Spot Chilled!", 1.4f);
                    executed = true;
                    break;
                case GhostAbilityId.GoosebumpBoost:
                    var boostTarget = FindNearbyLivingPlayer(cfg.GoosebumpBoostPassThroughRadius.Value);
                    // No teammate in radius: return without spending, as with the enemy-targeted
                    // cases.
                    if (boostTarget == null || boostTarget.photonView == null) { _state.ShowToast("Move closer to a living teammate!", 1.2f); return; }
                    _net.SendToAll(PoltergeistOpCode.GoosebumpBoostRequest, true, new object[] { boostTarget.photonView.ViewID });
                    _state.ShowToast("Goosebump Boost -> " + SemiFunc.PlayerGetName(boostTarget) + "!", 1.5f);
                    executed = true;
                    break;
                default:
                    // Every remaining ability needs an aimed surface within MaxTargetRange and is
                    // resolved by ExecuteRaycastAbility.
                    if (!TryRaycastTarget(MaxTargetRange, out RaycastHit target))
                    {
                        _state.ShowToast("No valid target in range", 1.1f);
                        return;
                    }
                    executed = ExecuteRaycastAbility(ability.Id, target, lookDir);
                    break;
            }

            // The target was found but was not a valid kind; nothing is spent and no cooldown
            // starts.
            if (!executed)
            {
                _state.ShowToast("No valid target for " + ability.DisplayName, 1.1f);
                return;
            }

            // Spend and cooldown happen together only after a successful send. The cooldown is
            // absolute: at time 100 with an 8 s cooldown the expiry is 108.
            _ectoplasm.TrySpend(ability.Cost);
            _localCooldowns[ability.Id] = Time.unscaledTime + ability.Cooldown;
            _state.PlaySubtleCue();
        }

        /// <summary>
        /// Returns true only after a request was sent. Each case checks the hit for the right
        /// component with a PhotonView, since payloads carry view ids. Returning false leaves
        /// ectoplasm and cooldown untouched.
        /// </summary>
        private bool ExecuteRaycastAbility(GhostAbilityId id, RaycastHit hit, Vector3 lookDir)
        {
            switch (id)
            {
                case GhostAbilityId.PoltergeistFlick:
                    var flickObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    // Carts are excluded here because CartTapBrake handles them.
                    if (flickObj != null && flickObj.photonView != null && !flickObj.isPlayer && !flickObj.isEnemy && !flickObj.isCart)
                    {
                        // 0.15 is added to the y of the unit look vector without renormalising,
                        // tilting the flick upward.
                        _net.SendToMaster(PoltergeistOpCode.FlickRequest, new object[] { flickObj.photonView.ViewID, lookDir.x, lookDir.y + 0.15f, lookDir.z });
                        return true;
                    }
                    return false;

                case GhostAbilityId.DoorSlamHold:
                    var hinge = hit.collider.GetComponentInParent<PhysGrabHinge>();
                    if (hinge != null && !hinge.broken)
                    {
                        // Uses the hinge's own photon reference if set, otherwise searches parents
                        // for a PhotonView.
                        var hingePhoton = hinge.photon != null ? hinge.photon : hinge.GetComponentInParent<PhotonView>();
                        if (hingePhoton != null)
                        {
                            // Holding sprint selects hold mode instead of slam.
                            bool holdMode = GhostInput.IsSprintHeld();
                            _net.SendToMaster(PoltergeistOpCode.DoorActionRequest, new object[] { hingePhoton.ViewID, holdMode, lookDir.x, lookDir.y, lookDir.z });
                            _state.ShowToast(holdMode ? "Ghost Hold!" : "Door Slam!", 1.4f);
                            return true;
                        }
                    }
                    return false;

                case GhostAbilityId.CartTapBrake:
                    var cart = hit.collider.GetComponentInParent<PhysGrabCart>();
                    if (cart != null && cart.photonView != null)
                    {
                        // Refuses a cart being pulled or grabbed and shows its own toast, so the
                        // caller's generic failure toast follows it.
                        if (cart.cartBeingPulled || (cart.physGrabObject != null && cart.physGrabObject.playerGrabbing != null && cart.physGrabObject.playerGrabbing.Count > 0))
                        {
                            _state.ShowToast("Cart is held by a teammate", 1.2f);
                            return false;
                        }
                        bool isRolling = (cart.rb != null && cart.rb.linearVelocity.magnitude > 0.5f);
                        // A rolling cart always gets a hard brake; a still cart brakes only with
                        // sprint held. The direction is sent flattened, with y = 0.
                        bool hardBrake = GhostInput.IsSprintHeld() || isRolling;
                        _net.SendToMaster(PoltergeistOpCode.CartActionRequest, new object[] { cart.photonView.ViewID, hardBrake, lookDir.x, 0f, lookDir.z });
                        _state.ShowToast(hardBrake ? "C.A.R.T. Emergency Brake!" : "Cart Tap!", 1.4f);
                        return true;
                    }
                    return false;

                case GhostAbilityId.CursedRattle:
                    var rattleObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (rattleObj != null && rattleObj.photonView != null && !rattleObj.isPlayer && !rattleObj.isEnemy && !rattleObj.isCart)
                    {
                        _net.SendToMaster(PoltergeistOpCode.CursedRattleRequest, new object[] { rattleObj.photonView.ViewID });
                        _state.ShowToast("Cursed Rattle!", 1.4f);
                        return true;
                    }
                    return false;

                case GhostAbilityId.CursedGrip:
                    var gripObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    // Only items that at least one player is currently grabbing qualify.
                    if (gripObj != null && gripObj.photonView != null && !gripObj.isPlayer && !gripObj.isEnemy && gripObj.playerGrabbing != null && gripObj.playerGrabbing.Count > 0)
                    {
                        _net.SendToMaster(PoltergeistOpCode.CursedGripRequest, new object[] { gripObj.photonView.ViewID });
                        _state.ShowToast("Cursed Grip!", 1.4f);
                        return true;
                    }
                    return false;

                case GhostAbilityId.EmergencyCushion:
                    var cushionObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (cushionObj != null && cushionObj.photonView != null && !cushionObj.isPlayer && !cushionObj.isEnemy)
                    {
                        _net.SendToMaster(PoltergeistOpCode.EmergencyCushionRequest, new object[] { cushionObj.photonView.ViewID });
                        _state.ShowToast("Emergency Cushion!", 1.4f);
                        return true;
                    }
                    return false;

                case GhostAbilityId.GhostlyGlint:
                    var glintObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (glintObj != null && glintObj.photonView != null && !glintObj.isPlayer && !glintObj.isEnemy)
                    {
                        // Sent to all clients with the configured duration so every client shows
                        // the glint.
                        _net.SendToAll(PoltergeistOpCode.GhostlyGlintBroadcast, true, new object[] { glintObj.photonView.ViewID, Plugin.ConfigSettings.GhostlyGlintDuration.Value });
                        _state.ShowToast("Ghostly Glint!", 1.3f);
                        return true;
                    }
                    return false;

                case GhostAbilityId.StaticJumpStart:
                    var battery = hit.collider.GetComponentInParent<ItemBattery>() ?? hit.collider.GetComponentInChildren<ItemBattery>();
                    // Unchargeable batteries are refused; the depleted rule matches the one in
                    // UpdateTargetHint.
                    if (battery != null && battery.photonView != null && !battery.isUnchargable)
                    {
                        bool depleted = battery.batteryLife <= 15f || battery.currentBars == 0;
                        if (depleted)
                        {
                            _net.SendToMaster(PoltergeistOpCode.StaticJumpStartRequest, new object[] { battery.photonView.ViewID });
                            _state.ShowToast("Static Jump-Start!", 1.6f);
                            return true;
                        }
                    }
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Silently does nothing without a networked death head. Cost and cooldown come straight
        /// from config rather than from the ability list, so this works from the hotkey even if the
        /// ability is not selected.
        /// </summary>
        private void TryTriggerHeadWiggle()
        {
            var head = PlayerAvatar.instance?.playerDeathHead;
            if (head == null || head.photonView == null) return;

            float remaining = GetLocalCooldownRemaining(GhostAbilityId.HeadWiggleHonk);
            if (remaining > 0.05f)
            {
                _state.ShowToast($"Head Wiggle CD: {remaining:0.0}s", 1.0f);
                return;
            }

            float cost = Plugin.ConfigSettings.HeadWiggleHonkCost.Value;
            // TrySpend checks and spends in one call; here the cost is paid before the request is
            // sent.
            if (!_ectoplasm.TrySpend(cost))
            {
                _state.ShowToast($"Need {cost:0} Ectoplasm", 1.1f);
                return;
            }

            // While floating the wiggle follows the look direction; otherwise a random direction
            // is used. Only the x and z parts are sent.
            Vector3 wiggleDir = _state.IsFreeFloating ? (_state.GhostRotation * Vector3.forward) : UnityEngine.Random.insideUnitSphere;
            _net.SendToMaster(PoltergeistOpCode.HeadWiggleRequest, new object[] { head.photonView.ViewID, wiggleDir.x, wiggleDir.z });

            _localCooldowns[GhostAbilityId.HeadWiggleHonk] = Time.unscaledTime + Plugin.ConfigSettings.HeadWiggleHonkCooldown.Value;
            _state.ShowToast("Head Wiggle & Honk!", 1.2f);
        }

        /// <summary>
        /// Same cooldown and cost pattern as the head wiggle, but the effect runs locally through
        /// the comedy voice component instead of the network bus.
        /// </summary>
        private void TryTriggerManualVentriloquism()
        {
            var head = PlayerAvatar.instance?.playerDeathHead;
            if (head == null || head.photonView == null)
            {
                _state.ShowToast("No severed head found", 1.1f);
                return;
            }

            float remaining = GetLocalCooldownRemaining(GhostAbilityId.DeadHeadVentriloquism);
            if (remaining > 0.05f)
            {
                _state.ShowToast($"Ventriloquism CD: {remaining:0.0}s", 1.0f);
                return;
            }

            float cost = Plugin.ConfigSettings.DeadHeadVentriloquismCost.Value;
            if (!_ectoplasm.TrySpend(cost))
            {
                _state.ShowToast($"Need {cost:0} Ectoplasm", 1.1f);
                return;
            }

            _comedy.TriggerManualVentriloquism(head);
            _localCooldowns[GhostAbilityId.DeadHeadVentriloquism] = Time.unscaledTime + Plugin.ConfigSettings.DeadHeadVentriloquismCooldown.Value;
            _state.ShowToast("Head Spoke!", 1.2f);
        }

        private void TryTriggerHauntedWalkie()
        {
            var cfg = Plugin.ConfigSettings;
            // Checks the config again because the Tick hotkey reaches this without going through
            // the ability list.
            if (!cfg.EnableVoiceHooks.Value || !cfg.HauntedWalkieEnabled.Value) return;

            float remaining = GetLocalCooldownRemaining(GhostAbilityId.HauntedWalkie);
            if (remaining > 0.05f)
            {
                _state.ShowToast($"Walkie CD: {remaining:0.0}s", 1.0f);
                return;
            }

            if (!_ectoplasm.TrySpend(cfg.HauntedWalkieCost.Value))
            {
                _state.ShowToast($"Need {cfg.HauntedWalkieCost.Value:0} Ectoplasm", 1.1f);
                _state.PlaySubtleCue(false);
                return;
            }

            // The origin is the ghost position when floating, otherwise the spectate camera
            // position, and the world origin if there is no camera.
            Vector3 origin = _state.IsFreeFloating ? _state.GhostPosition : 
                (SpectateCamera.instance?.MainCamera != null ? SpectateCamera.instance.MainCamera.transform.position : Vector3.zero);

            int actorNum = GetLocalActorNumber();
            _net.SendToAll(PoltergeistOpCode.HauntedWalkieSync, true, new object[] { actorNum, origin.x, origin.y, origin.z, cfg.HauntedWalkieDuration.Value });

            _localCooldowns[GhostAbilityId.HauntedWalkie] = Time.unscaledTime + cfg.HauntedWalkieCooldown.Value;
            _state.ShowToast($"Haunted Walkie LIVE ({cfg.HauntedWalkieDuration.Value:0.0}s)!", 2.0f);
        }

        /// <summary>
        /// A 0.55-radius sphere cast is more forgiving than a ray. If no Enemy is found in the
        /// parents, an EnemyRigidbody's enemy reference is tried. Returns null on a miss or when
        /// neither is found.
        /// </summary>
        private Enemy FindTargetedEnemy(float maxRange)
        {
            Vector3 origin = _state.GhostPosition;
            Vector3 direction = _state.GhostRotation * Vector3.forward;

            // ~0 hits every layer; trigger colliders are ignored.
            if (Physics.SphereCast(origin, 0.55f, direction, out RaycastHit hit, maxRange, ~0, QueryTriggerInteraction.Ignore))
            {
                var enemy = hit.collider.GetComponentInParent<Enemy>();
                if (enemy != null) return enemy;

                var rb = hit.collider.GetComponentInParent<EnemyRigidbody>();
                if (rb != null && rb.enemy != null) return rb.enemy;
            }
            return null;
        }

        /// <summary>
        /// Fallbacks in order: the floor below the aim point, the aim point itself, the floor below
        /// the ghost, then 3 units ahead. For example, aim hitting a wall 5 units away casts down
        /// from 0.25 above that point for up to 4 units.
        /// </summary>
        private Vector3 FindFloorPlacementPoint(float maxRange)
        {
            if (TryRaycastTarget(maxRange, out RaycastHit hit))
            {
                // Starting 0.25 above the hit keeps the downward ray from starting inside the
                // surface it just hit.
                if (Physics.Raycast(hit.point + Vector3.up * 0.25f, Vector3.down, out RaycastHit floorHit, 4f, ~0, QueryTriggerInteraction.Ignore))
                    return floorHit.point;
                return hit.point;
            }
            
            if (Physics.Raycast(_state.GhostPosition, Vector3.down, out RaycastHit floorHitFallback, 6f, ~0, QueryTriggerInteraction.Ignore))
                return floorHitFallback.point;

            return _state.GhostPosition + (_state.GhostRotation * Vector3.forward * 3f);
        }

        /// <summary>
        /// Finds the nearest living, enabled player within maxRadius, measured to a point 0.9 above
        /// the player's position. Returns null if the director or its list is missing.
        /// </summary>
        private PlayerAvatar FindNearbyLivingPlayer(float maxRadius)
        {
            var gameDirector = GameDirector.instance;
            if (gameDirector == null || gameDirector.PlayerList == null) return null;

            // Starts at the radius squared and shrinks to each closer match; radius 2 starts at 4.
            // With <=, an equal distance later in the list replaces the earlier one.
            float bestSqr = maxRadius * maxRadius;
            PlayerAvatar bestPlayer = null;

            for (int i = 0; i < gameDirector.PlayerList.Count; i++)
            {
                var player = gameDirector.PlayerList[i];
                if (player == null || player.deadSet || player.isDisabled) continue;

                float sqrDist = (player.transform.position + Vector3.up * 0.9f - _state.GhostPosition).sqrMagnitude;
                if (sqrDist <= bestSqr)
                {
                    bestSqr = sqrDist;
                    bestPlayer = player;
                }
            }
            return bestPlayer;
        }

        /// <summary>
        /// Plain ray from the ghost along its forward vector, all layers, triggers ignored. On a
        /// miss, hit is default with a null collider.
        /// </summary>
        private bool TryRaycastTarget(float maxDistance, out RaycastHit hit)
        {
            Vector3 origin = _state.GhostPosition;
            Vector3 direction = _state.GhostRotation * Vector3.forward;
            return Physics.Raycast(origin, direction, out hit, maxDistance, ~0, QueryTriggerInteraction.Ignore);
        }

        private static int GetLocalActorNumber()
        {
            // 0 in single-player or when Photon has no local player, so payloads always carry an
            // integer.
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.LocalPlayer == null)
                return 0;
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }
    }
}
