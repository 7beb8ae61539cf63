/*
 * Applies physical effects to networked objects when bus messages arrive: flicks, door holds and
 * slams, cart brakes and taps, a sustained rattle, and a hop of a dead player's head. In
 * multiplayer, HandleNetworkMessage drops messages on non-master clients, so the effects run on
 * the master client only. One-shot effects apply impulses right away. Door holds and rattles are
 * queued in lists that FixedUpdateTick drives each physics step until they expire or their objects
 * are gone. Most actions consume a per-target cooldown in the guardrail registry, which a seance
 * combo on flicks and door slams can skip.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Abilities;

public sealed class PhysicsAbilities {
    private readonly GuardrailRegistry _guardrails;
    private readonly PoltergeistNetworkBus _net;

    /// <summary>
    /// Filled by ExecuteDoorAction and drained by FixedUpdateTick; Reset empties it as well.
    /// </summary>
    private readonly List<DoorHoldEntry> _doorHolds = new List<DoorHoldEntry>();
    private readonly List<RattleEntry> _rattles = new List<RattleEntry>();
    /// <summary>
    /// Keyed by PhotonView ID. Holds the latest uncombined request per target, so a matching
    /// request from another actor can complete a combo.
    /// </summary>
    private readonly Dictionary<int, SeanceWindowEntry> _seanceWindows = new Dictionary<int, SeanceWindowEntry>();

    public PhysicsAbilities(GuardrailRegistry guardrails, PoltergeistNetworkBus net) {
        _guardrails = guardrails;
        _net = net;
    }

    public void Reset() {
        _doorHolds.Clear();
        _rattles.Clear();
        _seanceWindows.Clear();
    }

    public void RegisterNetworkHandlers(PoltergeistNetworkBus bus) {
        bus.OnMessageReceived += HandleNetworkMessage;
    }

    public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus) {
        bus.OnMessageReceived -= HandleNetworkMessage;
    }

    /// <summary>
    /// Walks both lists backwards so that RemoveAt on an expired or destroyed entry does not skip
    /// the next one. Expiry is checked against Time.time, the same clock used to set ExpiresAt when
    /// entries are added.
    /// </summary>
    public void FixedUpdateTick(float fixedDeltaTime) {
        float now = Time.time;

        for (int i = _doorHolds.Count - 1; i >= 0; i--) {
            DoorHoldEntry hold = _doorHolds[i];
            // Unity's overloaded == makes destroyed hinges and bodies compare equal to null, so
            // despawned doors leave the list here instead of throwing.
            if (hold.Hinge == null || hold.Rb == null || hold.Hinge.broken || now >= hold.ExpiresAt) {
                _doorHolds.RemoveAt(i);
                continue;
            }

            hold.Rb.WakeUp();
            // Damps the existing motion each step rather than zeroing it, so the door settles
            // toward the held pose.
            hold.Rb.linearVelocity *= 0.2f;
            hold.Rb.angularVelocity *= 0.15f;
            // Gives the rotation from the current pose to the held pose. ToAngleAxis reports 0 to
            // 360 degrees, so angles above 180 are wrapped to take the short way round: 350
            // becomes -10.
            Quaternion delta = hold.HeldRotation * Quaternion.Inverse(hold.Rb.rotation);
            delta.ToAngleAxis(out float angleDeg, out Vector3 axis);
            if (angleDeg > 180f) angleDeg -= 360f;
            // Skips corrections under a quarter degree, and skips degenerate axes that would
            // normalize badly.
            if (Mathf.Abs(angleDeg) > 0.25f && axis.sqrMagnitude > 0.001f) {
                // Proportional correction: 10 degrees is 0.1745 rad, times 35 gives about 6.1 as a
                // velocity change, and the clamp below caps it at 18.
                Vector3 torqueTarget = axis.normalized * (angleDeg * Mathf.Deg2Rad * 35f);
                hold.Rb.AddTorque(Vector3.ClampMagnitude(torqueTarget, 18f), ForceMode.VelocityChange);
            }

        }

        for (int i = _rattles.Count - 1; i >= 0; i--) {
            RattleEntry entry = _rattles[i];
            if (entry.Pgo == null || entry.Rb == null || entry.Pgo.dead || now >= entry.ExpiresAt) {
                _rattles.RemoveAt(i);
                continue;
            }

            entry.Rb.WakeUp();
            // Caps drift speed so the object shakes in place instead of travelling.
            entry.Rb.linearVelocity = Vector3.ClampMagnitude(entry.Rb.linearVelocity, 0.35f);
            Vector3 toAnchor = entry.AnchorPos - entry.Rb.position;
            // Spring toward the anchor. An offset of 0.2 m gives 2.8 m/s², and the clamp limits
            // the pull to 6.
            Vector3 pull = toAnchor * 14f;
            entry.Rb.AddForce(Vector3.ClampMagnitude(pull, 6f), ForceMode.Acceleration);

            // Sine and cosine at different frequencies make the shake irregular rather than a
            // single steady wobble.
            float wobble = Mathf.Sin(now * 58f);
            Vector3 torque = new Vector3(wobble, Mathf.Cos(now * 47f), -wobble) * 3.8f;
            entry.Rb.AddTorque(torque, ForceMode.Acceleration);

            // Throttles the rattle sound to one play every 0.28 s. The first play comes on the
            // first tick because NextSoundAt starts at the creation time.
            if (now >= entry.NextSoundAt) {
                entry.NextSoundAt = now + 0.28f;
                var det = entry.Pgo.impactDetector;
                if (det != null && det.impactAudio != null && det.impactAudio.impactLight != null) {
                    var sounds = det.impactAudio.impactLight.Sounds;
                    if (sounds != null && sounds.Length > 0) {
                        det.impactAudio.impactLight.Play(entry.Rb.position, 0.32f, 1f, 1f, 1f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// In single player SemiFunc.IsMultiplayer is false, so the handler runs locally. Only flick
    /// and door actions need the sender, for combo tracking.
    /// </summary>
    private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor) {
        if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient) {
            return;
        }

        switch (opCode) {
            case PoltergeistOpCode.FlickRequest:
                ExecuteFlick(args, senderActor);
                break;
            case PoltergeistOpCode.DoorActionRequest:
                ExecuteDoorAction(args, senderActor);
                break;
            case PoltergeistOpCode.CartActionRequest:
                ExecuteCartAction(args);
                break;
            case PoltergeistOpCode.CursedRattleRequest:
                ExecuteCursedRattle(args);
                break;
            case PoltergeistOpCode.HeadWiggleRequest:
                ExecuteHeadWiggle(args);
                break;
        }
    }

    #region Seance Combo

    /// <summary>
    /// Returns true when a different actor sends the same opcode at the same target within
    /// SeanceWindowSeconds of the stored request. In that case it sets forceMult, consumes the
    /// window and broadcasts both actor numbers. Otherwise the current request overwrites the
    /// window, so a repeat by the same actor only refreshes the timestamp. When the feature is
    /// disabled, nothing is recorded. The window uses unscaledTime, so time scale does not change
    /// it.
    /// </summary>
    private bool CheckSeanceCombo(int targetViewId, int senderActor, PoltergeistOpCode opCode, out float forceMult) {
        forceMult = 1f;
        var config = Plugin.ConfigSettings;
        if (!config.SeanceEnabled.Value) return false;

        float nowTime = Time.unscaledTime;
        if (_seanceWindows.TryGetValue(targetViewId, out SeanceWindowEntry window)) {
            if (window.OpCode == opCode && window.LastActorNr != senderActor && (nowTime - window.Timestamp) <= config.SeanceWindowSeconds.Value) {
                forceMult = config.SeanceForceMultiplier.Value;
                _seanceWindows.Remove(targetViewId);
                _net.SendToAll(PoltergeistOpCode.SeanceNotifyBroadcast, true, targetViewId, window.LastActorNr, senderActor);
                return true;
            }
        }

        _seanceWindows[targetViewId] = new SeanceWindowEntry { LastActorNr = senderActor, Timestamp = nowTime, OpCode = opCode };
        return false;
    }

    #endregion

    #region Targeted Actions

    private void ExecuteFlick(object[] args, int senderActor) {
        // Drops the message unless it carries an int view ID and three float direction components.
        if (args.Length < 4 || args[0] is not int viewId || args[1] is not float fx || args[2] is not float fy || args[3] is not float fz) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        if (pgo == null || pgo.isPlayer || pgo.isEnemy || pgo.isCart || pgo.rb == null) return;

        bool combo = CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.FlickRequest, out float forceMult);
        // Hinged objects share the door cooldown, so a door cannot be flicked and slammed back to
        // back.
        TargetCategory cat = pgo.hasHinge ? TargetCategory.Door : TargetCategory.Physics;
        // A combo skips consuming the cooldown entirely.
        if (!combo && !_guardrails.TryConsumeTargetCooldown(cat, viewId, out _)) return;

        // Passes a larger protection value on a combo (1.2) than on a normal flick (0.5).
        _guardrails.ApplySafeLootProtection(pgo, combo ? 1.2f : 0.5f);

        var config = Plugin.ConfigSettings;
        Vector3 dir = new Vector3(fx, fy, fz);
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
        dir.Normalize();

        // The 0.25 floor keeps very light bodies from getting near-zero force from the square-root
        // term below.
        float effectiveMass = Mathf.Max(0.25f, pgo.rb.mass);
        float massCap = Mathf.Max(0.5f, config.PoltergeistFlickMaxMass.Value);
        // Above the mass cap, force is scaled by cap/mass, clamped to 0.12–0.35. Example: mass 4,
        // cap 2, MaxFlickForce 10, no combo. The scale is 0.35, min(10, 4.5·√4 = 9) is 9, so the
        // final force is 3.15.
        float forceScale = combo || effectiveMass <= massCap ? 1f : Mathf.Clamp(massCap / effectiveMass, 0.12f, 0.35f);
        float finalForce = Mathf.Min(config.MaxFlickForce.Value * forceMult, 4.5f * Mathf.Sqrt(effectiveMass) * forceMult) * forceScale;

        pgo.rb.WakeUp();
        pgo.rb.AddForce(dir * finalForce, ForceMode.Impulse);
        // Random spin is capped at 2.4, or at 35% of the push if that is lower.
        Vector3 spin = UnityEngine.Random.insideUnitSphere * Mathf.Min(2.4f, finalForce * 0.35f);
        pgo.rb.AddTorque(spin, ForceMode.Impulse);

        var det = pgo.impactDetector;
        if (det != null && det.impactAudio != null && det.impactAudio.impactLight != null) {
            var sounds = det.impactAudio.impactLight.Sounds;
            if (sounds != null && sounds.Length > 0) {
                det.impactAudio.impactLight.Play(pgo.rb.position, combo ? 0.7f : 0.45f, 1f, 1f, 1f);
            }
        }
    }

    /// <summary>
    /// A hold records the current rotation for FixedUpdateTick to keep. A slam pushes the door
    /// instead.
    /// </summary>
    private void ExecuteDoorAction(object[] args, int senderActor) {
        if (args.Length < 5 || args[0] is not int viewId || args[1] is not bool shouldHold || args[2] is not float fx || args[3] is not float fy || args[4] is not float fz) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        // Looks for the hinge on the view's own object first, then in its children.
        PhysGrabHinge hinge = view.GetComponent<PhysGrabHinge>() ?? view.GetComponentInChildren<PhysGrabHinge>();
        if (hinge == null || hinge.broken) return;

        float forceMult = 1f;
        // Short-circuiting means holds never call CheckSeanceCombo, so holds neither record nor
        // complete combo windows.
        bool combo = !shouldHold && CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.DoorActionRequest, out forceMult);
        if (!combo && !_guardrails.TryConsumeTargetCooldown(TargetCategory.Door, viewId, out _)) return;

        // Prefers the grab object's body and falls back to a Rigidbody on the hinge itself.
        Rigidbody rb = hinge.physGrabObject != null ? hinge.physGrabObject.rb : hinge.GetComponent<Rigidbody>();
        if (rb == null) return;

        var config = Plugin.ConfigSettings;

        if (shouldHold) {
            _doorHolds.Add(new DoorHoldEntry {
                Hinge = hinge,
                Rb = rb,
                HeldRotation = rb.rotation,
                ExpiresAt = Time.time + config.DoorHoldDuration.Value
            });

            if (hinge.hingeAudio != null && hinge.hingeAudio.Close != null && hinge.hingeAudio.Close.Sounds != null && hinge.hingeAudio.Close.Sounds.Length > 0) {
                hinge.hingeAudio.Close.Play(rb.position, 0.5f, 1f, 1f, 1f);
            }
        } else {
            Vector3 dir = new Vector3(fx, fy, fz);
            if (dir.sqrMagnitude < 0.0001f) dir = hinge.transform.forward;
            dir.Normalize();

            // The slam is capped at 28 even after a combo multiplier.
            float finalForce = Mathf.Min(config.DoorSlamForce.Value * forceMult, 28f);
            rb.WakeUp();
            // An open door gets a close impulse and a closed door an open impulse. Both then get
            // the same directional push.
            if (!hinge.closed) {
                hinge.CloseImpulse(true, true);
                rb.AddForce(dir * finalForce, ForceMode.Impulse);
            } else {
                hinge.OpenImpulse();
                rb.AddForce(dir * finalForce, ForceMode.Impulse);
            }
        }
    }

    /// <summary>
    /// Only the x and z components become the push direction, so a tap stays horizontal.
    /// </summary>
    private void ExecuteCartAction(object[] args) {
        if (args.Length < 5 || args[0] is not int viewId || args[1] is not bool shouldBrake || args[2] is not float fx || args[3] is not float || args[4] is not float fz) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PhysGrabCart cart = view.GetComponent<PhysGrabCart>() ?? view.GetComponentInChildren<PhysGrabCart>();
        if (cart == null || cart.physGrabObject == null || cart.rb == null) return;

        // Carts that a player is pulling or holding are left alone.
        if (cart.cartBeingPulled || (cart.physGrabObject.playerGrabbing != null && cart.physGrabObject.playerGrabbing.Count > 0)) return;
        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Cart, viewId, out _)) return;

        // Every item in the cart gets loot protection before the cart is braked or pushed.
        if (cart.itemsInCart != null) {
            for (int i = 0; i < cart.itemsInCart.Count; i++) {
                _guardrails.ApplySafeLootProtection(cart.itemsInCart[i], 1f);
            }
        }

        var config = Plugin.ConfigSettings;

        if (shouldBrake) {
            cart.StateSwitch(PhysGrabCart.State.Locked);
            cart.rb.linearVelocity = Vector3.zero;
            cart.rb.angularVelocity = Vector3.zero;
            // Braking locks the cart, zeroes its motion and raises drag for CartBrakeDuration, so
            // it stays stopped after the lock.
            cart.physGrabObject.OverrideDrag(25f, config.CartBrakeDuration.Value);
            cart.physGrabObject.OverrideAngularDrag(25f, config.CartBrakeDuration.Value);

            if (cart.soundLocked != null && cart.soundLocked.Sounds != null && cart.soundLocked.Sounds.Length > 0) {
                cart.soundLocked.Play(cart.transform.position, 0.7f, 1f, 1f, 1f);
            }
        } else {
            Vector3 flatDir = new Vector3(fx, 0f, fz);
            if (flatDir.sqrMagnitude < 0.0001f) flatDir = cart.transform.forward;
            flatDir.Normalize();

            cart.rb.WakeUp();
            cart.rb.AddForce(flatDir * config.CartTapForce.Value, ForceMode.Impulse);

            if (cart.soundHandled != null && cart.soundHandled.Sounds != null && cart.soundHandled.Sounds.Length > 0) {
                cart.soundHandled.Play(cart.transform.position, 0.45f, 1f, 1f, 1f);
            }
        }
    }

    /// <summary>
    /// Records the object's current position as the anchor. FixedUpdateTick does the shaking until
    /// the duration ends.
    /// </summary>
    private void ExecuteCursedRattle(object[] args) {
        if (args.Length < 1 || args[0] is not int viewId) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        if (pgo == null || pgo.isPlayer || pgo.isEnemy || pgo.isCart || pgo.rb == null) return;
        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Valuable, viewId, out _)) return;

        var config = Plugin.ConfigSettings;
        float duration = config.CursedRattleDuration.Value;
        // Protection lasts the whole rattle and asks for enemy investigation to be suppressed.
        _guardrails.ApplySafeLootProtection(pgo, duration, suppressEnemyInvestigate: true);

        _rattles.Add(new RattleEntry {
            Pgo = pgo,
            Rb = pgo.rb,
            AnchorPos = pgo.rb.position,
            ExpiresAt = Time.time + duration,
            NextSoundAt = Time.time
        });
    }

    private void ExecuteHeadWiggle(object[] args) {
        if (args.Length < 3 || args[0] is not int viewId || args[1] is not float fx || args[2] is not float fz) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PlayerDeathHead head = view.GetComponent<PlayerDeathHead>();
        if (head == null) return;

        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Head, viewId, out _)) return;

        PhysGrabObject pgo = head.physGrabObject;
        // The hop applies only when no player is holding the head.
        if (pgo != null && pgo.rb != null && (pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0)) {
            var cfg = Plugin.ConfigSettings;
            float hop = Mathf.Min(cfg.MaxHeadHopImpulse.Value, 3.2f);
            // The fixed 1.15 vertical component keeps the hop tilted upward; a zero-length result
            // falls back to straight up.
            Vector3 away = new Vector3(fx, 1.15f, fz);
            if (away.sqrMagnitude < 0.001f) away = Vector3.up;
            away.Normalize();
            pgo.rb.WakeUp();
            pgo.rb.AddForce(away * hop, ForceMode.Impulse);
            pgo.rb.AddTorque(new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-1.5f, 1.5f)), ForceMode.Impulse);
        }

        // In multiplayer an RPC flashes the eye on all clients. In single player the light is set
        // directly, with 2 used when the stored intensity is not positive.
        if (SemiFunc.IsMultiplayer() && head.photonView != null) {
            head.photonView.RPC("FlashEyeRPC", RpcTarget.All, 1);
        } else if (head.eyeFlashLight != null) {
            head.eyeFlashLight.color = head.eyeFlashPositiveColor;
            head.eyeFlashLight.intensity = head.eyeFlashLightIntensity > 0f ? head.eyeFlashLightIntensity : 2f;
        }

        // Prefers the short spectated jump sound and falls back to the positive eye flash sound.
        Sound jumpScare = (head.spectatedJumpShortSound != null && head.spectatedJumpShortSound.Sounds != null && head.spectatedJumpShortSound.Sounds.Length > 0)
            ? head.spectatedJumpShortSound
            : head.eyeFlashPositiveSound;

        if (jumpScare != null && jumpScare.Sounds != null && jumpScare.Sounds.Length > 0) {
            jumpScare.Play(head.transform.position, 0.75f, 1f, 1f, 1f);
        }
    }

    #endregion

    private sealed class DoorHoldEntry {
        public PhysGrabHinge Hinge;
        public Rigidbody Rb;
        public Quaternion HeldRotation;
        public float ExpiresAt;
    }

    /// <summary>
    /// A class rather than a struct, so updating NextSoundAt inside the tick loop changes the
    /// stored entry.
    /// </summary>
    private sealed class RattleEntry {
        public PhysGrabObject Pgo;
        public Rigidbody Rb;
        public Vector3 AnchorPos;
        public float ExpiresAt;
        public float NextSoundAt;
    }

    private sealed class SeanceWindowEntry {
        public int LastActorNr;
        public float Timestamp;
        public PoltergeistOpCode OpCode;
    }
}
