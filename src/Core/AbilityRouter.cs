/*
 * Lets a dead player's ghost pick a haunting ability from a radial wheel, aim it with raycasts
 * from the ghost camera, and send the cast over the network. Abilities come from config flags and
 * are rebuilt on demand. Tick is the per-frame entry point, and the order inside it matters. Wheel
 * input runs first and may change the selection. Then the target hint is refreshed, and only then
 * is the use key checked for a cast. Casts either go to the master client as requests or are
 * broadcast to everyone. Each ability then gets a local cooldown deadline.
 */
using System.Collections.Generic;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Core
{
    public sealed class AbilityRouter
    {
        /// <summary>
        /// Says which kind of object the flick resolver picked; None is the default value and means
        /// nothing was found.
        /// </summary>
        private enum FlickTargetKind
        {
            None,
            Monster,
            Player,
            Door,
            Cart,
            PhysObject,
            GenericRigidbody,
            Balloon
        }

        /// <summary>
        /// Result of flick target resolution. Only the field that matches Kind is filled, and every
        /// other reference stays null.
        /// </summary>
        private struct FlickTarget
        {
            public FlickTargetKind Kind;
            public Enemy Enemy;
            public PlayerAvatar Player;
            public PhysGrabHinge Hinge;
            public PhysGrabCart Cart;
            public PhysGrabObject PhysObj;
            public Rigidbody Rb;
            public BirthdayBoyBalloon Balloon;
        }

        /// <summary>
        /// Holds the ghost's pose, the dead and free-floating flags, and the toast and cue output.
        /// Every raycast in this class starts from GhostPosition along GhostRotation.
        /// </summary>
        private readonly GhostStateController _state;
        private readonly PoltergeistNetworkBus _net;

        /// <summary>
        /// Order here is the order of wheel slots and the range of SelectedIndex. It is filled only
        /// by RebuildAbilityList.
        /// </summary>
        private readonly List<GhostAbilityInfo> _abilities = new List<GhostAbilityInfo>();
        /// <summary>
        /// Maps each ability to the Time.unscaledTime at which it may be cast again. It holds
        /// absolute deadlines, not remaining seconds, so no per-frame countdown is needed. It is
        /// local to this client.
        /// </summary>
        private readonly Dictionary<GhostAbilityId, float> _localCooldowns = new Dictionary<GhostAbilityId, float>();

        /// <summary>
        /// Set when the use key picks a wheel slot, so that the same press does not also cast. It
        /// is cleared once the key is released.
        /// </summary>
        private bool _suppressCastUntilRelease;
        /// <summary>
        /// Keeps the wheel shut after a right-click cancel or a use-key pick until the wheel key is
        /// released, so a held key cannot reopen it at once.
        /// </summary>
        private bool _wheelCancelled;

        /// <summary>
        /// Reach in metres for flick, rattle and glint targeting, and for the hint raycasts that go
        /// with them.
        /// </summary>
        private const float MaxTargetRange = 9.5f;
        /// <summary>
        /// Pointer distance from the wheel centre, in accumulated mouse units, below which no slot
        /// is hovered.
        /// </summary>
        private const float WheelDeadzone = 26f;
        /// <summary>
        /// The pointer offset is clamped to this radius, so moving back to another slot never takes
        /// more than this much mouse travel.
        /// </summary>
        private const float WheelMaxPointerRadius = 185f;

        public IReadOnlyList<GhostAbilityInfo> Abilities => _abilities;
        /// <summary>
        /// Index into Abilities. It is kept in range by RebuildAbilityList and clamped again in
        /// TryGetSelectedAbility.
        /// </summary>
        public int SelectedIndex { get; private set; }
        public string CurrentTargetHint { get; private set; } = string.Empty;
        public bool HasValidTarget { get; private set; }

        public bool IsWheelOpen { get; private set; }
        /// <summary>
        /// -1 means no slot is hovered, either because the wheel is closed or because the pointer
        /// is inside the deadzone.
        /// </summary>
        public int HoveredWheelIndex { get; private set; } = -1;
        /// <summary>
        /// Virtual pointer built from mouse deltas while the wheel is held. Screen-up is negative
        /// y.
        /// </summary>
        public Vector2 WheelPointerOffset { get; private set; }

        public AbilityRouter(GhostStateController state, PoltergeistNetworkBus net)
        {
            _state = state;
            _net = net;
            // Builds the list at once, so Abilities is filled before the first Tick.
            RebuildAbilityList();
        }

        public void ResetAllCooldowns()
        {
            // Drops every deadline, so GetLocalCooldownRemaining returns 0 for all abilities.
            _localCooldowns.Clear();
        }

        /// <summary>
        /// Returns the wheel and both suppression flags to their idle state. Tick calls this
        /// whenever the local player is alive.
        /// </summary>
        public void ResetWheel()
        {
            IsWheelOpen = false;
            HoveredWheelIndex = -1;
            WheelPointerOffset = Vector2.zero;
            _suppressCastUntilRelease = false;
            _wheelCancelled = false;
        }

        /// <summary>
        /// Rebuilds the enabled abilities from config in a fixed order, which is also their wheel
        /// order. Cooldowns are read at rebuild time, so a config change takes effect only after
        /// another call here. SelectedIndex is kept when it is still in range, so it may now point
        /// at a different ability. It falls back to 0 when the list has shrunk below it.
        /// </summary>
        public void RebuildAbilityList()
        {
            var cfg = Plugin.ConfigSettings;
            _abilities.Clear();

            if (cfg.PoltergeistFlickEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.PoltergeistFlick,
                    "Physics",
                    "Poltergeist Flick",
                    "Fling any physics object, monster, player, door, cart, or pop balloons",
                    cfg.PoltergeistFlickCooldown.Value));
            }

            if (cfg.CursedRattleEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.CursedRattle,
                    "Physics",
                    "Cursed Rattle",
                    "Violently rattle any physics object safely",
                    cfg.CursedRattleCooldown.Value));
            }

            if (cfg.RoomLightFlickerEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.RoomLightFlicker,
                    "Haunt",
                    "Room Light Flicker",
                    "Stutter nearby lights & flashlights",
                    cfg.RoomLightFlickerCooldown.Value));
            }

            // Voice hijack needs both the global voice-hook switch and its own flag.
            if (cfg.EnableVoiceHooks.Value && cfg.MonsterVoiceHijackEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.MonsterVoiceHijack,
                    "Voice",
                    "Monster Voice Hijack",
                    "Deep, spooky 3D voice through a monster",
                    cfg.MonsterVoiceHijackCooldown.Value));
            }

            if (cfg.AcousticDecoyEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.AcousticDecoy,
                    "Monster",
                    "Acoustic Decoy",
                    "AI-detectable knock to lure monsters",
                    cfg.AcousticDecoyCooldown.Value));
            }

            if (cfg.ColdSpotSlowEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.ColdSpotSlow,
                    "Monster",
                    "Cold Spot Slow",
                    "3m chilled zone slowing monsters",
                    cfg.ColdSpotSlowCooldown.Value));
            }

            if (cfg.GhostlyGlintEnabled.Value)
            {
                _abilities.Add(new GhostAbilityInfo(
                    GhostAbilityId.GhostlyGlint,
                    "Support",
                    "Ghostly Glint",
                    "Highlight a valuable or medkit",
                    cfg.GhostlyGlintCooldown.Value));
            }

            // Example: with ability 5 selected and only three enabled after a rebuild, selection
            // goes back to slot 0.
            if (SelectedIndex >= _abilities.Count)
            {
                SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns false with a default info when no ability is enabled. Otherwise it clamps
        /// SelectedIndex first, so the indexer cannot throw even if the list changed in between.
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
        /// Remaining seconds until the stored deadline, never negative. Example: a deadline of 108
        /// read at unscaled time 105 gives 3. Abilities never cast give 0.
        /// </summary>
        public float GetLocalCooldownRemaining(GhostAbilityId id)
        {
            if (_localCooldowns.TryGetValue(id, out float untilTime))
                return Mathf.Max(0f, untilTime - Time.unscaledTime);
            return 0f;
        }

        /// <summary>
        /// Runs once per frame. Nothing happens while the local player is alive. Wheel input runs
        /// for any dead player, even before the free-float check. Hints and casting need
        /// free-floating, at least one ability and a closed wheel.
        /// </summary>
        public void Tick()
        {
            if (!_state.IsLocalPlayerDead)
            {
                CurrentTargetHint = string.Empty;
                HasValidTarget = false;
                // Clears the wheel so it does not come back open after the player dies again.
                ResetWheel();
                return;
            }

            UpdateWheelInput();

            if (!_state.IsFreeFloating || _abilities.Count == 0)
            {
                CurrentTargetHint = string.Empty;
                HasValidTarget = false;
                return;
            }

            // Neither hint nor cast while the wheel is open, so the use key there only picks a
            // slot.
            if (IsWheelOpen)
            {
                CurrentTargetHint = string.Empty;
                HasValidTarget = false;
                return;
            }

            UpdateTargetHint();

            PoltergeistConfig cfg = Plugin.ConfigSettings;

            // The wheel pick in UpdateWheelInput set this flag earlier in this same frame.
            // Returning here stops that click from also casting the newly picked ability, and
            // casting stays blocked until the key is let go.
            if (_suppressCastUntilRelease)
            {
                if (!GhostInput.IsPressed(cfg.UseAbilityKey.Value))
                    _suppressCastUntilRelease = false;
                return;
            }

            // No cast while the cursor is visible.
            if (!Cursor.visible && GhostInput.WasPressedThisFrame(cfg.UseAbilityKey.Value))
            {
                TryExecuteSelectedAbility();
            }
        }

        /// <summary>
        /// Handles the hold-to-open wheel. While the wheel key is held and not cancelled, mouse
        /// deltas move a virtual pointer whose angle picks a slot. Right-click closes without
        /// picking. The use key picks at once and arms cast suppression. Releasing the wheel key
        /// picks whatever is hovered.
        /// </summary>
        private void UpdateWheelInput()
        {
            // A visible cursor or an empty list force-closes the wheel, so it never stays open
            // behind other UI.
            if (_abilities.Count == 0 || Cursor.visible)
            {
                if (IsWheelOpen) ResetWheel();
                return;
            }

            PoltergeistConfig cfg = Plugin.ConfigSettings;
            bool holding = GhostInput.IsPressed(cfg.AbilityWheelKey.Value);

            if (holding && !_wheelCancelled)
            {
                if (!IsWheelOpen)
                {
                    IsWheelOpen = true;
                    WheelPointerOffset = Vector2.zero;
                    HoveredWheelIndex = -1;
                }

                Vector2 mouseDelta = GhostInput.GetLookDelta();
                // Y is flipped so that moving the mouse up gives a negative offset, which the
                // angle formula below treats as the top of the wheel. The 1.15 factor makes the
                // pointer move a bit faster than the raw delta.
                WheelPointerOffset += new Vector2(mouseDelta.x, -mouseDelta.y) * 1.15f;

                if (WheelPointerOffset.magnitude > WheelMaxPointerRadius)
                {
                    WheelPointerOffset = WheelPointerOffset.normalized * WheelMaxPointerRadius;
                }

                if (WheelPointerOffset.magnitude >= WheelDeadzone)
                {
                    // Atan2(x, -y) puts 0° straight up and grows clockwise. Example: offset
                    // (0,-50) gives 0°, and (50,0) gives 90°. Adding 360 and taking mod 360 maps
                    // negative angles into 0..360.
                    float angle = (Mathf.Atan2(WheelPointerOffset.x, -WheelPointerOffset.y) * Mathf.Rad2Deg + 360f) % 360f;
                    float step = 360f / _abilities.Count;
                    // Half a step is added so that each slot is centred on its angle. Example:
                    // with 7 abilities the step is about 51.43°. An angle of 30° gives
                    // floor(1.08)=1. An angle of 350° gives floor(7.3)=7, and the modulo wraps
                    // that to slot 0.
                    HoveredWheelIndex = Mathf.FloorToInt(((angle + step * 0.5f) / step)) % _abilities.Count;
                }
                else
                {
                    HoveredWheelIndex = -1;
                }

                // Cancelling sets _wheelCancelled, so the wheel stays shut while the key is still
                // held.
                if (GhostInput.WasPressedThisFrame("Mouse1"))
                {
                    _wheelCancelled = true;
                    IsWheelOpen = false;
                    HoveredWheelIndex = -1;
                    return;
                }

                // Picking with the use key works only on a hovered slot. Inside the deadzone the
                // press is ignored and the wheel stays open.
                if (GhostInput.WasPressedThisFrame(cfg.UseAbilityKey.Value) && HoveredWheelIndex >= 0)
                {
                    SelectedIndex = HoveredWheelIndex;
                    _state.PlaySubtleCue(restored: true);
                    _wheelCancelled = true;
                    IsWheelOpen = false;
                    HoveredWheelIndex = -1;
                    _suppressCastUntilRelease = true;
                }
            }
            else if (!holding)
            {
                // Release-to-select. An in-range hovered slot becomes the selection. A release
                // inside the deadzone keeps the old selection.
                if (IsWheelOpen)
                {
                    if (HoveredWheelIndex >= 0 && HoveredWheelIndex < _abilities.Count)
                    {
                        SelectedIndex = HoveredWheelIndex;
                        _state.PlaySubtleCue(restored: true);
                    }

                    IsWheelOpen = false;
                    HoveredWheelIndex = -1;
                }
                // Only a full release of the wheel key re-arms the wheel after a cancel or a
                // use-key pick.
                _wheelCancelled = false;
            }
        }

        /// <summary>
        /// Sets CurrentTargetHint and HasValidTarget for the selected ability. It mirrors the
        /// checks TryExecuteSelectedAbility will make, so both must be changed together. Area
        /// abilities always count as valid. Aimed abilities raycast every frame.
        /// </summary>
        private void UpdateTargetHint()
        {
            if (!TryGetSelectedAbility(out var selected))
            {
                CurrentTargetHint = string.Empty;
                HasValidTarget = false;
                return;
            }

            PoltergeistConfig cfg = Plugin.ConfigSettings;

            switch (selected.Id)
            {
                case GhostAbilityId.RoomLightFlicker:
                    HasValidTarget = true;
                    CurrentTargetHint = "Flickers nearby lights & teammate flashlight";
                    break;

                case GhostAbilityId.AcousticDecoy:
                    HasValidTarget = true;
                    CurrentTargetHint = $"Emits AI-detectable knock ({cfg.AcousticDecoyInvestigateRadius.Value:0}m)";
                    break;

                case GhostAbilityId.ColdSpotSlow:
                    HasValidTarget = true;
                    // Example: a radius of 3 and a percent of 0.35 read as "Chills 3.0m zone (-35%
                    // speed)". The percent is stored as a fraction and scaled by 100 for display.
                    CurrentTargetHint = $"Chills {cfg.ColdSpotSlowRadius.Value:0.0}m zone (-{cfg.ColdSpotSlowPercent.Value * 100f:0}% speed)";
                    break;

                case GhostAbilityId.MonsterVoiceHijack:
                {
                    Enemy enemy = FindTargetedEnemy(cfg.MonsterVoiceHijackRange.Value);
                    HasValidTarget = enemy != null;
                    CurrentTargetHint = enemy != null
                        ? $"Target Monster: {enemy.EnemyParent?.enemyName ?? "Monster"}"
                        : "Aim at a monster";
                    break;
                }

                case GhostAbilityId.PoltergeistFlick:
                {
                    if (!TryResolveFlickTarget(MaxTargetRange, out FlickTarget fTarget))
                    {
                        HasValidTarget = false;
                        CurrentTargetHint = "Aim at any physics object, monster, or player";
                        break;
                    }

                    switch (fTarget.Kind)
                    {
                        case FlickTargetKind.Monster:
                            // A monster with no resolvable network view shows a name but is not
                            // valid, because the flick request needs a view ID.
                            HasValidTarget = GetEnemyViewId(fTarget.Enemy) != 0;
                            CurrentTargetHint = $"Target Monster: {fTarget.Enemy.EnemyParent?.enemyName ?? "Monster"} (Flick/Boop)";
                            break;
                        case FlickTargetKind.Player:
                            string name = SemiFunc.PlayerGetName(fTarget.Player);
                            HasValidTarget = fTarget.Player.photonView != null;
                            CurrentTargetHint = $"Target Player: {(string.IsNullOrEmpty(name) ? "Teammate" : name)} (Shove)";
                            break;
                        case FlickTargetKind.Door:
                            // Broken doors are still named so the player sees why nothing happens.
                            HasValidTarget = !fTarget.Hinge.broken;
                            CurrentTargetHint = fTarget.Hinge.broken
                                ? "Door (Broken)"
                                : $"Door [{(fTarget.Hinge.closed ? "Closed" : "Open")}] (Click=Slam, Shift=Hold)";
                            break;
                        case FlickTargetKind.Cart:
                            // A cart counts as held while it is being pulled or while any player
                            // is grabbing its grab object. The same test decides refusal in
                            // ExecutePoltergeistFlick.
                            bool isHeld = fTarget.Cart.cartBeingPulled || (fTarget.Cart.physGrabObject != null && fTarget.Cart.physGrabObject.playerGrabbing != null && fTarget.Cart.physGrabObject.playerGrabbing.Count > 0);
                            HasValidTarget = !isHeld;
                            if (isHeld) CurrentTargetHint = "C.A.R.T. (Held by teammate)";
                            else
                            {
                                // A speed above 0.5 m/s is shown as rolling. At cast time that
                                // speed forces a brake instead of a tap.
                                bool isRolling = fTarget.Cart.rb != null && fTarget.Cart.rb.linearVelocity.magnitude > 0.5f;
                                CurrentTargetHint = isRolling ? "C.A.R.T. [Rolling -> Brake]" : "C.A.R.T. (Click=Tap, Shift=Brake)";
                            }
                            break;
                        case FlickTargetKind.PhysObject:
                            HasValidTarget = fTarget.PhysObj.photonView != null;
                            CurrentTargetHint = fTarget.PhysObj.isValuable ? "Target: Valuable (Safe-Loot ON)" : "Target: Physics Object";
                            break;
                        case FlickTargetKind.GenericRigidbody:
                            HasValidTarget = true;
                            CurrentTargetHint = "Target: Physics Object";
                            break;
                        case FlickTargetKind.Balloon:
                            HasValidTarget = fTarget.Balloon != null && !fTarget.Balloon.popped;
                            CurrentTargetHint = "Target: Balloon (Click=Pop!)";
                            break;
                        default:
                            HasValidTarget = false;
                            CurrentTargetHint = "Aim at any physics object, monster, or player";
                            break;
                    }
                    break;
                }

                // Covers CursedRattle, GhostlyGlint and any other ability without its own case.
                // Doors and carts are offered only for rattle. Otherwise any grab object that is
                // neither player nor enemy is accepted.
                default:
                {
                    if (!TryRaycastTarget(MaxTargetRange, out RaycastHit hit))
                    {
                        HasValidTarget = false;
                        CurrentTargetHint = selected.Id == GhostAbilityId.CursedRattle
                            ? "Aim at any physics object to rattle"
                            : (selected.Id == GhostAbilityId.GhostlyGlint ? "Aim at a valuable or medkit to highlight" : "Aim at target");
                        break;
                    }

                    // Door and cart checks come before the generic grab-object check, so rattle on
                    // a door or cart gets its own hint and validity rule.
                    PhysGrabHinge hinge = hit.collider.GetComponentInParent<PhysGrabHinge>();
                    if (hinge != null && selected.Id == GhostAbilityId.CursedRattle)
                    {
                        HasValidTarget = !hinge.broken && hinge.physGrabObject != null;
                        CurrentTargetHint = HasValidTarget ? "Target: Door (Ready to Rattle)" : "Door (Broken)";
                        break;
                    }

                    PhysGrabCart cart = hit.collider.GetComponentInParent<PhysGrabCart>();
                    if (cart != null && selected.Id == GhostAbilityId.CursedRattle)
                    {
                        HasValidTarget = cart.physGrabObject != null;
                        CurrentTargetHint = "Target: C.A.R.T. (Ready to Rattle)";
                        break;
                    }

                    PhysGrabObject physObj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (physObj != null && !physObj.isPlayer && !physObj.isEnemy)
                    {
                        if (selected.Id == GhostAbilityId.GhostlyGlint)
                        {
                            // Looks for a health pack on the object itself or on any child. Any
                            // non-player, non-enemy object is still valid, and the hint only names
                            // the kind.
                            bool isMedkit = physObj.GetComponent<ItemHealthPack>() != null || physObj.GetComponentInChildren<ItemHealthPack>() != null;
                            HasValidTarget = true;
                            CurrentTargetHint = (physObj.isValuable || isMedkit) ? "Target: Valuable / Medkit (Ready to Glint)" : "Target: Physics Object";
                        }
                        else
                        {
                            HasValidTarget = true;
                            CurrentTargetHint = physObj.isValuable ? "Target: Valuable (Safe-Loot ON)" : "Target: Physics Object";
                        }
                        break;
                    }

                    // Hits on players, enemies or plain geometry are not valid targets here.
                    HasValidTarget = false;
                    CurrentTargetHint = string.Empty;
                    break;
                }
            }
        }

        /// <summary>
        /// Casts the selected ability if its cooldown has passed. Each case either sends a network
        /// message and reports success, or shows its own failure toast and returns. A false result
        /// with no early return gets the generic "No valid target" toast. The cooldown deadline and
        /// confirm cue are set only after success, so failed attempts never start a cooldown.
        /// </summary>
        private void TryExecuteSelectedAbility()
        {
            if (!TryGetSelectedAbility(out var selected)) return;

            float remaining = GetLocalCooldownRemaining(selected.Id);
            // A margin of 0.05 s lets a cast through when only a sliver of cooldown remains.
            if (remaining > 0.05f)
            {
                _state.ShowToast($"Cooldown: {remaining:0.0}s", 1.1f);
                return;
            }

            PoltergeistConfig cfg = Plugin.ConfigSettings;
            bool sentSuccessfully = false;
            // Aim direction taken once and shared by every case, so all sends use the same
            // direction from this frame.
            Vector3 lookDir = (_state.GhostRotation * Vector3.forward).normalized;

            switch (selected.Id)
            {
                case GhostAbilityId.RoomLightFlicker:
                {
                    // After a miss the out hit is default, with a null collider. Only its point is
                    // replaced by a spot 4 m ahead, and the collider checks below then skip.
                    if (!TryRaycastTarget(12f, out RaycastHit hit)) hit.point = _state.GhostPosition + lookDir * 4f;
                    int targetPvId = 0;
                    if (hit.collider != null)
                    {
                        PlayerAvatar avatar = hit.collider.GetComponentInParent<PlayerAvatar>();
                        if (avatar != null && !avatar.deadSet && avatar.photonView != null) targetPvId = avatar.photonView.ViewID;
                    }
                    // Falls back to the spectated living player when the flicker centre is within
                    // RoomLightFlickerRadius of them. The test uses squared distance, so no square
                    // root is taken. Example: a radius of 5 accepts a squared distance of up to
                    // 25.
                    if (targetPvId == 0 && SpectateCamera.instance?.player != null && !SpectateCamera.instance.player.deadSet && SpectateCamera.instance.player.photonView != null)
                    {
                        if ((SpectateCamera.instance.player.transform.position - hit.point).sqrMagnitude <= cfg.RoomLightFlickerRadius.Value * cfg.RoomLightFlickerRadius.Value)
                            targetPvId = SpectateCamera.instance.player.photonView.ViewID;
                    }
                    // Broadcast to all clients. Position, target view ID (0 for none) and duration
                    // are sent as separate values.
                    _net.SendToAll(PoltergeistOpCode.LightFlickerBroadcast, true, hit.point.x, hit.point.y, hit.point.z, targetPvId, cfg.RoomLightFlickerDuration.Value);
                    _state.ShowToast("Light Flicker!", 1.2f);
                    sentSuccessfully = true;
                    break;
                }

                case GhostAbilityId.MonsterVoiceHijack:
                {
                    Enemy enemy = FindTargetedEnemy(cfg.MonsterVoiceHijackRange.Value);
                    int viewId = GetEnemyViewId(enemy);
                    if (enemy == null || viewId == 0)
                    {
                        _state.ShowToast("No monster targeted", 1.1f);
                        return;
                    }
                    // 0 outside multiplayer or without a local Photon player. Otherwise this
                    // client's actor number.
                    int myActorNumber = GetLocalActorNumber();
                    _net.SendToAll(PoltergeistOpCode.VoiceHijackSync, true, myActorNumber, viewId, cfg.MonsterVoiceHijackDuration.Value);
                    _state.ShowToast($"Monster Voice ({cfg.MonsterVoiceHijackDuration.Value:0.0}s)!", 1.8f);
                    sentSuccessfully = true;
                    break;
                }

                case GhostAbilityId.AcousticDecoy:
                {
                    // With no surface within 10 m the decoy is placed at the ghost itself.
                    if (!TryRaycastTarget(10f, out RaycastHit hit)) hit.point = _state.GhostPosition;
                    _net.SendToMaster(PoltergeistOpCode.AcousticDecoyRequest, hit.point.x, hit.point.y, hit.point.z);
                    _state.ShowToast("Acoustic Decoy Pinged!", 1.4f);
                    sentSuccessfully = true;
                    break;
                }

                case GhostAbilityId.PoltergeistFlick:
                    sentSuccessfully = ExecutePoltergeistFlick(lookDir);
                    // ExecutePoltergeistFlick has already shown its own failure toast, so the
                    // method returns without the generic toast or a cooldown.
                    if (!sentSuccessfully) return;
                    break;

                case GhostAbilityId.ColdSpotSlow:
                {
                    // Asks FindFloorPlacementPoint for a point, which always returns one, so a
                    // cold spot is always sent.
                    Vector3 floorPoint = FindFloorPlacementPoint(10f);
                    _net.SendToAll(PoltergeistOpCode.ColdSpotRequest, true, floorPoint.x, floorPoint.y, floorPoint.z);
                    _state.ShowToast("Cold Spot Chilled!", 1.4f);
                    sentSuccessfully = true;
                    break;
                }

                default:
                {
                    // Rattle and glint need a surface hit within MaxTargetRange before
                    // ExecuteRaycastAbility looks at the hit collider.
                    if (!TryRaycastTarget(MaxTargetRange, out RaycastHit hit))
                    {
                        _state.ShowToast("No valid target in range", 1.1f);
                        return;
                    }
                    sentSuccessfully = ExecuteRaycastAbility(selected.Id, hit, lookDir);
                    break;
                }
            }

            if (!sentSuccessfully)
            {
                _state.ShowToast($"No valid target for {selected.DisplayName}", 1.1f);
                return;
            }

            // Example: an 8 s cooldown cast at unscaled time 100 stores 108. Unscaled time keeps
            // the countdown running even when timeScale changes.
            _localCooldowns[selected.Id] = Time.unscaledTime + selected.Cooldown;
            _state.PlaySubtleCue(restored: true);
        }

        /// <summary>
        /// Resolves the flick target again at cast time instead of reusing the hint, and sends the
        /// request that fits its kind. The master client gets requests for monsters, players,
        /// doors, carts, networked objects and balloons. Only a rigidbody with no PhotonView is
        /// pushed directly on this client.
        /// </summary>
        private bool ExecutePoltergeistFlick(Vector3 lookDir)
        {
            if (!TryResolveFlickTarget(MaxTargetRange, out FlickTarget fTarget))
            {
                _state.ShowToast("No valid target in range", 1.1f);
                return false;
            }

            switch (fTarget.Kind)
            {
                case FlickTargetKind.Monster:
                {
                    int viewId = GetEnemyViewId(fTarget.Enemy);
                    if (viewId == 0)
                    {
                        _state.ShowToast("Monster has no network view", 1.1f);
                        return false;
                    }
                    // Sends the ghost's position with the direction, so the receiver knows where
                    // the flick came from.
                    _net.SendToMaster(PoltergeistOpCode.MonsterFlickRequest, viewId, lookDir.x, lookDir.y, lookDir.z, _state.GhostPosition.x, _state.GhostPosition.y, _state.GhostPosition.z);
                    _state.ShowToast("Poltergeist Boop!", 1.4f);
                    return true;
                }
                case FlickTargetKind.Player:
                {
                    if (fTarget.Player.photonView == null) return false;
                    _net.SendToMaster(PoltergeistOpCode.PlayerFlickRequest, fTarget.Player.photonView.ViewID, lookDir.x, lookDir.y, lookDir.z);
                    string name = SemiFunc.PlayerGetName(fTarget.Player);
                    _state.ShowToast($"Shoved {(string.IsNullOrEmpty(name) ? "Teammate" : name)}!", 1.4f);
                    return true;
                }
                case FlickTargetKind.Door:
                {
                    if (fTarget.Hinge.broken)
                    {
                        _state.ShowToast("Door is broken", 1.1f);
                        return false;
                    }
                    // Uses the hinge's own view when set, or else the nearest PhotonView up its
                    // hierarchy. Without either the cast fails and the generic toast shows.
                    PhotonView pv = fTarget.Hinge.photon != null ? fTarget.Hinge.photon : fTarget.Hinge.GetComponentInParent<PhotonView>();
                    if (pv == null) return false;
                    bool isHold = GhostInput.IsSprintHeld();
                    _net.SendToMaster(PoltergeistOpCode.DoorActionRequest, pv.ViewID, isHold, lookDir.x, lookDir.y, lookDir.z);
                    _state.ShowToast(isHold ? "Ghost Hold!" : "Door Slam!", 1.4f);
                    return true;
                }
                case FlickTargetKind.Cart:
                {
                    if (fTarget.Cart.photonView == null) return false;
                    bool isHeld = fTarget.Cart.cartBeingPulled || (fTarget.Cart.physGrabObject != null && fTarget.Cart.physGrabObject.playerGrabbing != null && fTarget.Cart.physGrabObject.playerGrabbing.Count > 0);
                    if (isHeld)
                    {
                        _state.ShowToast("Cart is held by a teammate", 1.2f);
                        return false;
                    }
                    bool isRolling = fTarget.Cart.rb != null && fTarget.Cart.rb.linearVelocity.magnitude > 0.5f;
                    // A rolling cart is always braked. A stationary cart is braked only while
                    // IsSprintHeld is true, and otherwise tapped.
                    bool isBrake = GhostInput.IsSprintHeld() || isRolling;
                    // The vertical part of the direction is zeroed, so the cart action is sent as
                    // a horizontal direction.
                    _net.SendToMaster(PoltergeistOpCode.CartActionRequest, fTarget.Cart.photonView.ViewID, isBrake, lookDir.x, 0f, lookDir.z);
                    _state.ShowToast(isBrake ? "C.A.R.T. Brake!" : "Cart Tap!", 1.4f);
                    return true;
                }
                case FlickTargetKind.PhysObject:
                {
                    if (fTarget.PhysObj.photonView == null) return false;
                    // The direction is sent with 0.18 added to y and not normalized again.
                    _net.SendToMaster(PoltergeistOpCode.FlickRequest, fTarget.PhysObj.photonView.ViewID, lookDir.x, lookDir.y + 0.18f, lookDir.z);
                    return true;
                }
                case FlickTargetKind.GenericRigidbody:
                {
                    // A rigidbody under a PhotonView is flicked through the master like any
                    // networked object. Otherwise the impulse below is applied only on this
                    // client, since there is no view to send.
                    PhotonView genericPv = fTarget.Rb.GetComponentInParent<PhotonView>();
                    if (genericPv != null)
                    {
                        _net.SendToMaster(PoltergeistOpCode.FlickRequest, genericPv.ViewID, lookDir.x, lookDir.y + 0.18f, lookDir.z);
                        return true;
                    }
                    PoltergeistConfig cfg = Plugin.ConfigSettings;
                    // Adds the same 0.18 upward lift, then normalizes. A near-zero vector is
                    // replaced by world forward first, so Normalize never sees a zero length.
                    Vector3 localDir = new Vector3(lookDir.x, lookDir.y + 0.18f, lookDir.z);
                    if (localDir.sqrMagnitude < 0.0001f) localDir = Vector3.forward;
                    localDir.Normalize();
                    float mass = Mathf.Max(0.25f, fTarget.Rb.mass);
                    float safeMass = Mathf.Max(0.5f, cfg.PoltergeistFlickMaxMass.Value);
                    // Heavier bodies get a reduced push. Bodies up to safeMass get the full force.
                    // Heavier ones get safeMass/mass clamped to 0.25..0.55. Example: mass 4 with a
                    // max mass of 2 gives a scale of 0.5, and mass 20 gives 0.1, which is raised
                    // to 0.25.
                    float scale = mass <= safeMass ? 1f : Mathf.Clamp(safeMass / mass, 0.25f, 0.55f);
                    // Force grows with the square root of mass, capped by MaxFlickForce. Example:
                    // mass 4 gives 8.5*2=17. With a cap of 20 and a scale of 0.5 that becomes an
                    // 8.5 impulse, with a random torque of min(4.5, 3.4)=3.4.
                    float force = Mathf.Min(cfg.MaxFlickForce.Value, 8.5f * Mathf.Sqrt(mass)) * scale;
                    // Wakes the body so that a sleeping rigidbody reacts to the impulse.
                    fTarget.Rb.WakeUp();
                    fTarget.Rb.AddForce(localDir * force, ForceMode.Impulse);
                    fTarget.Rb.AddTorque(UnityEngine.Random.insideUnitSphere * Mathf.Min(4.5f, force * 0.4f), ForceMode.Impulse);
                    return true;
                }
                case FlickTargetKind.Balloon:
                {
                    if (fTarget.Balloon == null || fTarget.Balloon.popped) return false;
                    // Looks for the owning EnemyBirthdayBoy among the enemy parent's children,
                    // inactive ones included, and then on its Enemy. The balloon's position is
                    // sent together with a view ID, which is 0 when no owner is found.
                    EnemyBirthdayBoy boy = fTarget.Balloon.enemyParent != null ? fTarget.Balloon.enemyParent.GetComponentInChildren<EnemyBirthdayBoy>(true) ?? fTarget.Balloon.enemyParent.Enemy?.GetComponent<EnemyBirthdayBoy>() : null;
                    int pvId = boy != null && boy.photonView != null ? boy.photonView.ViewID : 0;
                    Vector3 hitPos = fTarget.Balloon.transform.position;
                    _net.SendToMaster(PoltergeistOpCode.BalloonPopRequest, pvId, hitPos.x, hitPos.y, hitPos.z);
                    _state.ShowToast("Popped Balloon!", 1.4f);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks one flick target along the aim ray. A live balloon touched by the ray, trigger
        /// colliders included, wins first. Next comes the component on the exact first solid hit,
        /// checked in the order enemy, living player, door hinge, cart, non-kinematic grab object,
        /// then any non-kinematic rigidbody. If none of these match, a 0.35 m sphere sweep finds
        /// the nearest enemy or player, and a sphere-swept balloon replaces it only when closer.
        /// </summary>
        private bool TryResolveFlickTarget(float maxRange, out FlickTarget target)
        {
            target = default;
            Vector3 origin = _state.GhostPosition;
            Vector3 dir = _state.GhostRotation * Vector3.forward;

            bool hasWallHit = Physics.Raycast(origin, dir, out RaycastHit wallHit, maxRange, ~0, QueryTriggerInteraction.Ignore);
            // Clips the balloon search to just past the first solid surface, 8 cm beyond it, so
            // balloons behind walls are ignored.
            float dynamicMaxRange = hasWallHit ? Mathf.Min(maxRange, wallHit.distance + 0.08f) : maxRange;

            if (TryFindDirectBalloon(origin, dir, dynamicMaxRange, out BirthdayBoyBalloon directBalloon))
            {
                target.Kind = FlickTargetKind.Balloon;
                target.Balloon = directBalloon;
                return true;
            }

            // The exact hit is tested in order of priority. A collider under both an enemy and a
            // grab object resolves as Monster.
            if (hasWallHit)
            {
                if (TryExtractEnemy(wallHit.collider, out Enemy exactEnemy))
                {
                    target.Kind = FlickTargetKind.Monster;
                    target.Enemy = exactEnemy;
                    return true;
                }

                if (TryExtractLivingPlayer(wallHit.collider, out PlayerAvatar exactPlayer))
                {
                    target.Kind = FlickTargetKind.Player;
                    target.Player = exactPlayer;
                    return true;
                }

                PhysGrabHinge exactHinge = wallHit.collider.GetComponentInParent<PhysGrabHinge>();
                if (exactHinge != null)
                {
                    target.Kind = FlickTargetKind.Door;
                    target.Hinge = exactHinge;
                    return true;
                }

                PhysGrabCart exactCart = wallHit.collider.GetComponentInParent<PhysGrabCart>();
                if (exactCart != null)
                {
                    target.Kind = FlickTargetKind.Cart;
                    target.Cart = exactCart;
                    return true;
                }

                PhysGrabObject exactObj = wallHit.collider.GetComponentInParent<PhysGrabObject>();
                if (exactObj != null && !exactObj.isPlayer && !exactObj.isEnemy && exactObj.rb != null && !exactObj.rb.isKinematic)
                {
                    target.Kind = FlickTargetKind.PhysObject;
                    target.PhysObj = exactObj;
                    return true;
                }

                // Uses the collider's attached rigidbody, or one found up its parents. Kinematic
                // bodies are skipped because forces would not move them.
                Rigidbody exactRb = wallHit.collider.attachedRigidbody ?? wallHit.collider.GetComponentInParent<Rigidbody>();
                if (exactRb != null && !exactRb.isKinematic)
                {
                    target.Kind = FlickTargetKind.GenericRigidbody;
                    target.Rb = exactRb;
                    return true;
                }
            }

            // Reached when the ray hit plain geometry or nothing. The sweep stops 0.35 m past the
            // wall, roughly one sphere radius, so nearby players or monsters right at the wall
            // still count. Example: a wall at 4 m limits the sweep to 4.35 m.
            float sphereCastRange = hasWallHit ? Mathf.Min(maxRange, wallHit.distance + 0.35f) : maxRange;
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.35f, dir, sphereCastRange, ~0, QueryTriggerInteraction.Ignore);

            float bestEnemyDist = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // bestEnemyDist is shared by monsters and players, so the closest of either kind
                // wins. Equal distances keep the first one found.
                if (h.collider == null || h.distance >= bestEnemyDist) continue;

                if (TryExtractEnemy(h.collider, out Enemy e))
                {
                    bestEnemyDist = h.distance;
                    target = new FlickTarget { Kind = FlickTargetKind.Monster, Enemy = e };
                    continue;
                }

                if (TryExtractLivingPlayer(h.collider, out PlayerAvatar p))
                {
                    bestEnemyDist = h.distance;
                    target = new FlickTarget { Kind = FlickTargetKind.Player, Player = p };
                }
            }

            if (TryFindTargetedBalloon(origin, dir, sphereCastRange, out BirthdayBoyBalloon bestBalloon, out float balloonDist))
            {
                // A balloon replaces the monster or player only when strictly closer. With no
                // monster or player found, bestEnemyDist is still MaxValue, so any balloon is
                // taken.
                if (balloonDist < bestEnemyDist)
                {
                    target = new FlickTarget { Kind = FlickTargetKind.Balloon, Balloon = bestBalloon };
                }
            }

            return target.Kind != FlickTargetKind.None;
        }

        /// <summary>
        /// Nearest unpopped balloon along a thin ray. Triggers are included, and no other collider
        /// blocks it, because RaycastAll returns every hit. Returns false and null when there is
        /// none.
        /// </summary>
        private static bool TryFindDirectBalloon(Vector3 origin, Vector3 dir, float maxDistance, out BirthdayBoyBalloon balloon)
        {
            balloon = null;
            float bestDist = float.MaxValue;
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, maxDistance, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.distance >= bestDist) continue;
                BirthdayBoyBalloon b = h.collider.GetComponentInParent<BirthdayBoyBalloon>();
                if (b != null && !b.popped)
                {
                    bestDist = h.distance;
                    balloon = b;
                }
            }
            return balloon != null;
        }

        /// <summary>
        /// Tries the thin ray first and measures that result to the balloon's transform, not to the
        /// hit point. Otherwise it sweeps a 0.35 m sphere, including triggers, and reports the
        /// nearest unpopped balloon's hit distance. balloonDist is MaxValue when nothing is found.
        /// </summary>
        private static bool TryFindTargetedBalloon(Vector3 origin, Vector3 dir, float maxDistance, out BirthdayBoyBalloon balloon, out float balloonDist)
        {
            if (TryFindDirectBalloon(origin, dir, maxDistance, out balloon))
            {
                balloonDist = Vector3.Distance(origin, balloon.transform.position);
                return true;
            }

            balloon = null;
            balloonDist = float.MaxValue;
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.35f, dir, maxDistance, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.distance >= balloonDist) continue;
                BirthdayBoyBalloon b = h.collider.GetComponentInParent<BirthdayBoyBalloon>();
                if (b != null && !b.popped)
                {
                    balloonDist = h.distance;
                    balloon = b;
                }
            }
            return balloon != null;
        }

        /// <summary>
        /// Handles the abilities that act on a surface hit. Both need a grab object with a
        /// PhotonView that is neither player nor enemy. Rattle is sent to the master, and glint is
        /// broadcast to all with its duration. Unknown IDs return false.
        /// </summary>
        private bool ExecuteRaycastAbility(GhostAbilityId id, RaycastHit hit, Vector3 lookDir)
        {
            switch (id)
            {
                case GhostAbilityId.CursedRattle:
                {
                    PhysGrabObject obj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (obj != null && obj.photonView != null && !obj.isPlayer && !obj.isEnemy)
                    {
                        _net.SendToMaster(PoltergeistOpCode.CursedRattleRequest, obj.photonView.ViewID);
                        _state.ShowToast("Cursed Rattle!", 1.4f);
                        return true;
                    }
                    return false;
                }

                case GhostAbilityId.GhostlyGlint:
                {
                    PhysGrabObject obj = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (obj != null && obj.photonView != null && !obj.isPlayer && !obj.isEnemy)
                    {
                        _net.SendToAll(PoltergeistOpCode.GhostlyGlintBroadcast, true, obj.photonView.ViewID, Plugin.ConfigSettings.GhostlyGlintDuration.Value);
                        _state.ShowToast("Ghostly Glint!", 1.3f);
                        return true;
                    }
                    return false;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds the targeted enemy. An exact ray hit on an enemy is returned at once. Otherwise a
        /// wider 0.45 m sphere sweep, limited to 0.45 m past the first surface, returns the nearest
        /// enemy, or null.
        /// </summary>
        private Enemy FindTargetedEnemy(float maxRange)
        {
            Vector3 origin = _state.GhostPosition;
            Vector3 dir = _state.GhostRotation * Vector3.forward;

            bool hasHit = Physics.Raycast(origin, dir, out RaycastHit hit, maxRange, ~0, QueryTriggerInteraction.Ignore);
            if (hasHit)
            {
                if (TryExtractEnemy(hit.collider, out Enemy e))
                {
                    return e;
                }
            }

            float maxDist = hasHit ? Mathf.Min(maxRange, hit.distance + 0.45f) : maxRange;
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.45f, dir, maxDist, ~0, QueryTriggerInteraction.Ignore);
            Enemy bestEnemy = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.distance >= bestDist) continue;
                if (TryExtractEnemy(h.collider, out Enemy e))
                {
                    bestDist = h.distance;
                    bestEnemy = e;
                }
            }
            return bestEnemy;
        }

        /// <summary>
        /// Resolves an Enemy from any collider by checking, in order, an Enemy parent, an
        /// EnemyRigidbody's enemy, then an EnemyParent's Enemy. This lets hits on child colliders
        /// or separate rigidbody objects still count.
        /// </summary>
        private static bool TryExtractEnemy(Collider col, out Enemy enemy)
        {
            enemy = null;
            if (col == null) return false;
            enemy = col.GetComponentInParent<Enemy>();
            if (enemy != null) return true;
            EnemyRigidbody rb = col.GetComponentInParent<EnemyRigidbody>();
            if (rb != null && rb.enemy != null) { enemy = rb.enemy; return true; }
            EnemyParent par = col.GetComponentInParent<EnemyParent>();
            if (par != null && par.Enemy != null) { enemy = par.Enemy; return true; }
            return false;
        }

        /// <summary>
        /// Resolves a PlayerAvatar from a body, collision, tumble or health-grab collider. It then
        /// rejects dead or disabled avatars and any without a PhotonView, and always clears the out
        /// value when rejecting.
        /// </summary>
        private static bool TryExtractLivingPlayer(Collider col, out PlayerAvatar avatar)
        {
            avatar = null;
            if (col == null) return false;
            avatar = col.GetComponentInParent<PlayerAvatar>()
                     ?? col.GetComponentInParent<PlayerAvatarCollision>()?.PlayerAvatar
                     ?? col.GetComponentInParent<PlayerTumble>()?.playerAvatar
                     ?? col.GetComponentInParent<PlayerHealthGrab>()?.playerAvatar;
            if (avatar == null || avatar.deadSet || avatar.isDisabled || avatar.photonView == null)
            {
                avatar = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds an enemy's network view ID by checking its own view, its rigidbody's view, a view
        /// on its EnemyParent, then the nearest view up its hierarchy. Returns 0 when none exists,
        /// and callers treat 0 as no valid target.
        /// </summary>
        private static int GetEnemyViewId(Enemy enemy)
        {
            if (enemy == null) return 0;
            if (enemy.PhotonView != null) return enemy.PhotonView.ViewID;
            if (enemy.Rigidbody != null && enemy.Rigidbody.photonView != null) return enemy.Rigidbody.photonView.ViewID;
            if (enemy.EnemyParent != null)
            {
                PhotonView par = enemy.EnemyParent.GetComponent<PhotonView>();
                if (par != null) return par.ViewID;
            }
            PhotonView nested = enemy.GetComponentInParent<PhotonView>();
            return nested != null ? nested.ViewID : 0;
        }

        /// <summary>
        /// Always returns a point. On an aimed surface hit within maxRange it casts 4 m down from
        /// 0.25 m above the hit to land on the floor, and keeps the hit itself if that fails. With
        /// no aimed hit it tries 6 m straight down from the ghost. Failing both, it uses 3 m ahead
        /// of the ghost.
        /// </summary>
        private Vector3 FindFloorPlacementPoint(float maxRange)
        {
            if (TryRaycastTarget(maxRange, out RaycastHit hit))
            {
                if (Physics.Raycast(hit.point + Vector3.up * 0.25f, Vector3.down, out RaycastHit floorHit, 4f, ~0, QueryTriggerInteraction.Ignore))
                    return floorHit.point;
                return hit.point;
            }
            if (Physics.Raycast(_state.GhostPosition, Vector3.down, out RaycastHit straightDown, 6f, ~0, QueryTriggerInteraction.Ignore))
                return straightDown.point;
            return _state.GhostPosition + (_state.GhostRotation * Vector3.forward * 3f);
        }

        /// <summary>
        /// Single ray from the ghost along its facing. It uses all layers and ignores triggers, and
        /// is shared by hints, rattle, glint, flicker, decoy and floor placement.
        /// </summary>
        private bool TryRaycastTarget(float maxDistance, out RaycastHit hit)
        {
            Vector3 origin = _state.GhostPosition;
            Vector3 direction = _state.GhostRotation * Vector3.forward;
            return Physics.Raycast(origin, direction, out hit, maxDistance, ~0, QueryTriggerInteraction.Ignore);
        }

        private static int GetLocalActorNumber()
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.LocalPlayer == null) return 0;
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }
    }
}
