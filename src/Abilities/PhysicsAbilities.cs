/*
 * Runs ghost ability requests that arrive on the network bus and keeps the timed effects some of
 * them start. HandleNetworkMessage applies silent balloon-pop broadcasts on every client, but runs
 * ability requests only on the master client or in single-player. Each ability checks its
 * arguments and finds its target by view id. It then asks CheckSeanceCombo whether a second ghost
 * joined in, and otherwise consumes a guardrail cooldown before acting. Door holds and cursed
 * rattles are stored as entries that FixedUpdateTick drives every physics step until they expire
 * or their target goes away, and Reset drops all of them.
 */
using System.Collections.Generic;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Abilities;

/// <summary>
/// Ability dispatcher: maps network bus requests to physics, interaction magnitudes, and broadcast commands.
/// </summary>
public sealed class PhysicsAbilities
{
    /// <summary>
    /// Gives per-target cooldowns by category and view id, and loot protection for objects being
    /// pushed around.
    /// </summary>
    private readonly GuardrailRegistry _guardrails;
    private readonly PoltergeistNetworkBus _net;

    /// <summary>
    /// Active door holds, kept until their time runs out or the hinge breaks or is destroyed.
    /// </summary>
    private readonly List<DoorHoldEntry> _doorHolds = new();
    /// <summary>
    /// Active rattles, kept until their time runs out or the object is dead or destroyed.
    /// </summary>
    private readonly List<RattleEntry> _rattles = new();
    /// <summary>
    /// At most one open combo window per target view id, so a newer request on the same target
    /// replaces the older one, even when its opcode differs.
    /// </summary>
    private readonly Dictionary<int, SeanceWindowEntry> _seanceWindows = new();

    public PhysicsAbilities(GuardrailRegistry guardrails, PoltergeistNetworkBus net)
    {
        _guardrails = guardrails;
        _net = net;
    }

    /// <summary>
    /// Drops every hold, rattle and combo window at once, so their effects stop from the next
    /// physics tick.
    /// </summary>
    public void Reset()
    {
        _doorHolds.Clear();
        _rattles.Clear();
        _seanceWindows.Clear();
    }

    /// <summary>
    /// Each call adds one subscription, so calling it twice without unregistering would run every
    /// message twice.
    /// </summary>
    public void RegisterNetworkHandlers(PoltergeistNetworkBus bus) => bus.OnMessageReceived += HandleNetworkMessage;
    public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus) => bus.OnMessageReceived -= HandleNetworkMessage;

    /// <summary>
    /// Must be called once per physics step, because the damping and torque amounts below are fixed
    /// per call and are not scaled by time.
    /// </summary>
    public void FixedUpdateTick(float fixedDeltaTime)
    {
        float now = Time.time;

        // Loops backwards so that RemoveAt does not skip the entry after the removed one.
        for (int i = _doorHolds.Count - 1; i >= 0; i--)
        {
            DoorHoldEntry entry = _doorHolds[i];
            // ExpiresAt was set from Time.time, so expiry is checked on the same clock.
            if (entry.Hinge == null || entry.Rb == null || entry.Hinge.broken || now >= entry.ExpiresAt)
            {
                _doorHolds.RemoveAt(i);
                continue;
            }

            entry.Rb.WakeUp();
            // Strong damping on every tick keeps the door almost still, so the torque below only
            // has to fix small drift.
            entry.Rb.linearVelocity *= 0.2f;
            entry.Rb.angularVelocity *= 0.15f;

            // The rotation that turns the door's current rotation back to the stored one.
            Quaternion delta = entry.HeldRotation * Quaternion.Inverse(entry.Rb.rotation);
            delta.ToAngleAxis(out float angleDeg, out Vector3 axis);
            // ToAngleAxis gives 0 to 360 degrees, so 350 becomes -10 and the door turns the short
            // way back.
            if (angleDeg > 180f)
                angleDeg -= 360f;

            // Small angles and near-zero axes are skipped, so a door that is already in place gets
            // no jitter.
            if (Mathf.Abs(angleDeg) > 0.25f && axis.sqrMagnitude > 0.001f)
            {
                // Example: a 10 degree drift gives 10 × 0.01745 × 35 ≈ 6.1 of velocity change,
                // while 40 degrees gives about 24.4, which the clamp limits to 18.
                Vector3 torque = axis.normalized * (angleDeg * Mathf.Deg2Rad * 35f);
                entry.Rb.AddTorque(Vector3.ClampMagnitude(torque, 18f), ForceMode.VelocityChange);
            }
        }

        // The entries are classes, so changing NextSoundAt below updates the stored entry in
        // place.
        for (int i = _rattles.Count - 1; i >= 0; i--)
        {
            RattleEntry entry = _rattles[i];
            if (entry.Pgo == null || entry.Rb == null || entry.Pgo.dead || now >= entry.ExpiresAt)
            {
                _rattles.RemoveAt(i);
                continue;
            }

            entry.Rb.WakeUp();
            // Capping the speed keeps a rattling object from being thrown away.
            entry.Rb.linearVelocity = Vector3.ClampMagnitude(entry.Rb.linearVelocity, 1.4f);

            Vector3 toAnchor = entry.AnchorPos - entry.Rb.position;
            // A spring pulls the object toward where the rattle began: 0.5 m away gives 12, and 1
            // m gives 24, which the clamp limits to 14.
            Vector3 snapBackForce = toAnchor * 24f;
            entry.Rb.AddForce(Vector3.ClampMagnitude(snapBackForce, 14f), ForceMode.Acceleration);

            // Random shaking scaled by the configured strength; the vertical part is made upward
            // below, so the object hops rather than being pushed into the floor.
            Vector3 jitter = UnityEngine.Random.insideUnitSphere * (entry.Strength * 0.22f);
            jitter.y = Mathf.Abs(jitter.y) * 1.15f;
            entry.Rb.AddForce(jitter, ForceMode.Acceleration);

            // Sine and cosine waves at different fast rates give a tumbling spin that changes over
            // time and does not depend on frame timing.
            Vector3 violentTorque = new Vector3(
                Mathf.Sin(now * 68f),
                Mathf.Cos(now * 57f),
                Mathf.Sin(now * 79f)) * entry.Strength;
            entry.Rb.AddTorque(violentTorque, ForceMode.Acceleration);

            // Plays a sound at most once every 0.18 s; NextSoundAt starts at the creation time, so
            // the first tick already plays one.
            if (now >= entry.NextSoundAt)
            {
                entry.NextSoundAt = now + 0.18f;
                PhysGrabObjectImpactDetector detector = entry.Pgo.impactDetector;
                // Uses the object's own light impact sound when it has one, and otherwise falls
                // back to the local player's landing sound at a lower volume.
                if (detector != null && detector.impactAudio != null
                    && detector.impactAudio.impactLight != null
                    && detector.impactAudio.impactLight.Sounds != null
                    && detector.impactAudio.impactLight.Sounds.Length > 0)
                {
                    detector.impactAudio.impactLight.Play(entry.Rb.position, 0.6f);
                }
                else if (PlayerAvatar.instance?.landSound != null
                    && PlayerAvatar.instance.landSound.Sounds != null
                    && PlayerAvatar.instance.landSound.Sounds.Length > 0)
                {
                    PlayerAvatar.instance.landSound.Play(entry.Rb.position, 0.45f);
                }
            }
        }
    }

    /// <summary>
    /// Sends each opcode to the matching Execute method; opcodes not listed are ignored.
    /// </summary>
    private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
    {
        // Silent balloon pops are a broadcast from the master, so they run on every client before
        // the master-only check.
        if (opCode == PoltergeistOpCode.BalloonPopSilentBroadcast)
        {
            HandleBalloonPopSilentBroadcast(args);
            return;
        }

        // Ability requests are only executed by the master client.
        if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            return;

        // Arguments are untyped objects, so each Execute method checks their count and types and
        // does nothing when they are wrong.
        switch (opCode)
        {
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
            case PoltergeistOpCode.MonsterFlickRequest:
                ExecuteMonsterFlick(args, senderActor);
                break;
            case PoltergeistOpCode.PlayerFlickRequest:
                ExecutePlayerFlick(args, senderActor);
                break;
            case PoltergeistOpCode.BalloonPopRequest:
                ExecuteBalloonPop(args);
                break;
        }
    }

    /// <summary>
    /// Returns true only for the second of two requests with the same opcode, on the same target,
    /// from different actors, inside the configured window. It also sets forceMult to the combo
    /// multiplier and tells every client. Any other request opens or replaces the window and leaves
    /// forceMult at 1.
    /// </summary>
    private bool CheckSeanceCombo(int targetViewId, int senderActor, PoltergeistOpCode opCode, out float forceMult)
    {
        forceMult = 1f;
        PoltergeistConfig cfg = Plugin.ConfigSettings;
        if (!cfg.SeanceEnabled.Value)
            return false;

        float now = Time.unscaledTime;
        // A repeat from the same actor does not count as a combo; it only resets the window's
        // start time.
        if (_seanceWindows.TryGetValue(targetViewId, out SeanceWindowEntry prior)
            && prior.OpCode == opCode
            && prior.LastActorNr != senderActor
            && now - prior.Timestamp <= cfg.SeanceWindowSeconds.Value)
        {
            // The window is used up, so a third ghost then opens a new window and does not get a
            // second combo.
            forceMult = cfg.SeanceForceMultiplier.Value;
            _seanceWindows.Remove(targetViewId);
            _net.SendToAll(PoltergeistOpCode.SeanceNotifyBroadcast, true, targetViewId, prior.LastActorNr, senderActor);
            return true;
        }

        // Uses unscaled time, so the combo window is measured in real seconds even if the game's
        // time scale changes.
        _seanceWindows[targetViewId] = new SeanceWindowEntry
        {
            LastActorNr = senderActor,
            Timestamp = now,
            OpCode = opCode
        };
        return false;
    }

    /// <summary>
    /// Pushes a loose physics object with an impulse in the requested direction, scaled by mass and
    /// capped by configuration.
    /// </summary>
    private void ExecuteFlick(object[] args, int senderActor)
    {
        if (args.Length < 4 || args[0] is not int viewId || args[1] is not float fx || args[2] is not float fy || args[3] is not float fz)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        // Objects with a grab component must not be players, enemies or kinematic; anything else
        // must have a non-kinematic Rigidbody on the view or a child.
        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        Rigidbody rb = null;
        if (pgo != null)
        {
            if (pgo.isPlayer || pgo.isEnemy || pgo.rb == null || pgo.rb.isKinematic)
                return;

            rb = pgo.rb;
        }
        else
        {
            rb = view.GetComponent<Rigidbody>() ?? view.GetComponentInChildren<Rigidbody>();
            if (rb == null || rb.isKinematic)
                return;
        }

        // The combo check runs before the cooldown, so a combo still goes through while the target
        // is cooling down.
        bool seance = CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.FlickRequest, out float mult);

        // Hinged objects use the door cooldown and everything else uses the valuable cooldown.
        TargetCategory category = pgo != null && pgo.hasHinge ? TargetCategory.Door : TargetCategory.Valuable;
        if (!seance && !_guardrails.TryConsumeTargetCooldown(category, viewId, out _))
            return;

        // Loot protection gets 1.4 on a combo and 0.8 otherwise, and only for objects that have a
        // grab component.
        if (pgo != null)
            _guardrails.ApplySafeLootProtection(pgo, seance ? 1.4f : 0.8f);

        PoltergeistConfig cfg = Plugin.ConfigSettings;
        Vector3 direction = new Vector3(fx, fy, fz);
        // A zero direction falls back to world forward, so Normalize never gets a zero vector.
        if (direction.sqrMagnitude < 0.0001f)
            direction = Vector3.forward;
        direction.Normalize();

        float mass = Mathf.Max(0.25f, rb.mass);
        float maxMass = Mathf.Max(0.5f, cfg.PoltergeistFlickMaxMass.Value);
        // Objects heavier than the configured limit get a factor from 0.25 to 0.55, unless this is
        // a combo. Example: a limit of 2 and a mass of 4 give 2/4 = 0.5.
        float massMult = seance || mass <= maxMass ? 1f : Mathf.Clamp(maxMass / mass, 0.25f, 0.55f);
        // The force is the smaller of the configured maximum and 8.5·√mass, both times the combo
        // multiplier. Example: a maximum of 10 and a mass of 4 give min(10, 17) × 0.5 = 5, and a
        // mass of 1 gives 8.5.
        float finalForce = Mathf.Min(cfg.MaxFlickForce.Value * mult, 8.5f * Mathf.Sqrt(mass) * mult) * massMult;

        rb.WakeUp();
        rb.AddForce(direction * finalForce, ForceMode.Impulse);

        // Adds a random spin of up to 40% of the force, but never more than 4.5.
        Vector3 twist = UnityEngine.Random.insideUnitSphere * Mathf.Min(4.5f, finalForce * 0.4f);
        rb.AddTorque(twist, ForceMode.Impulse);

        if (pgo != null)
        {
            PhysGrabObjectImpactDetector detector = pgo.impactDetector;
            if (detector != null && detector.impactAudio != null && detector.impactAudio.impactLight != null
                && detector.impactAudio.impactLight.Sounds != null && detector.impactAudio.impactLight.Sounds.Length > 0)
            {
                detector.impactAudio.impactLight.Play(rb.position, seance ? 0.75f : 0.55f);
            }
        }
    }

    /// <summary>
    /// Knocks an enemy back through the game's stun calls, stops it chasing, and sends it to check
    /// a noise position given by the requester.
    /// </summary>
    private void ExecuteMonsterFlick(object[] args, int senderActor)
    {
        if (args.Length < 7
            || args[0] is not int viewId
            || args[1] is not float dirX
            || args[2] is not float dirY
            || args[3] is not float dirZ
            || args[4] is not float noiseX
            || args[5] is not float noiseY
            || args[6] is not float noiseZ)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        // The view id may point to the enemy itself, a child, a parent, its rigidbody part or its
        // parent component, so each is tried in turn.
        Enemy enemy = view.GetComponent<Enemy>()
            ?? view.GetComponentInChildren<Enemy>()
            ?? view.GetComponentInParent<Enemy>()
            ?? view.GetComponent<EnemyRigidbody>()?.enemy
            ?? view.GetComponentInChildren<EnemyRigidbody>()?.enemy
            ?? view.GetComponent<EnemyParent>()?.Enemy;
        if (enemy == null)
            return;

        // A combo skips the monster cooldown, as in ExecuteFlick.
        bool seance = CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.MonsterFlickRequest, out float mult);
        if (!seance && !_guardrails.TryConsumeTargetCooldown(TargetCategory.MonsterBoop, viewId, out _))
            return;

        // The vertical part is at least 0.05 plus 0.22, so the enemy is always lifted a little
        // before the vector is normalized.
        Vector3 flickDirection = new Vector3(dirX, Mathf.Max(dirY, 0.05f) + 0.22f, dirZ);
        if (flickDirection.sqrMagnitude < 0.0001f)
            flickDirection = Vector3.forward;
        flickDirection.Normalize();

        // Enemies of type Heavy or above get 0.6 of the force, Medium gets 0.85, and all others
        // get the full force.
        float typeScale = enemy.Type >= EnemyType.Heavy ? 0.6f : enemy.Type == EnemyType.Medium ? 0.85f : 1f;
        float finalForce = Plugin.ConfigSettings.MonsterFlickForce.Value * typeScale * mult;

        // Use the game's stun pipeline, then suppress chasing and send the enemy to investigate the noise position.
        float stunDuration = (enemy.Type >= EnemyType.Heavy ? 0.65f : 0.95f) * (seance ? 1.35f : 1f);
        // Stun length: 0.95 s for lighter enemies and 0.65 s for Heavy or above, times 1.35 on a
        // combo (for example 0.95 × 1.35 ≈ 1.28 s).
        if (enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.rb != null)
        {
            EnemyRigidbody body = enemy.Rigidbody;
            Rigidbody rb = body.rb;

            // A stun reset speed at or near zero is replaced by 1 when following is disabled.
            float releaseSpeed = body.stunResetSpeed > 0.01f ? body.stunResetSpeed : 1f;
            body.DisableFollowPosition(stunDuration, releaseSpeed);
            body.DisableFollowRotation(stunDuration, releaseSpeed);
            body.DisableNoGravity(stunDuration);
            // Warping and impact handling stay off a bit longer than the stun, so the enemy can
            // land before they return.
            body.WarpDisable(stunDuration + 0.25f);
            body.OverrideColliderMaterialStunned(stunDuration);
            if (body.physGrabObject != null)
            {
                body.physGrabObject.OverrideDrag(0.05f, stunDuration);
                body.physGrabObject.OverrideAngularDrag(0.05f, stunDuration);
            }
            if (body.impactDetector != null)
                body.impactDetector.ImpactDisable(stunDuration + 0.5f);
            if (enemy.HasStateStunned && enemy.StateStunned != null)
                enemy.StateStunned.Set(stunDuration);

            // Force is only applied to a non-kinematic body; kinematic enemies get the stun and
            // state changes only.
            if (!rb.isKinematic)
            {
                rb.WakeUp();
                rb.AddForce(flickDirection * finalForce, ForceMode.VelocityChange);
                // The spin axis is horizontal and at a right angle to the push; for a straight-up
                // push this is zero, so a random axis is used.
                Vector3 twist = Vector3.Cross(Vector3.up, flickDirection);
                if (twist.sqrMagnitude < 0.001f)
                    twist = UnityEngine.Random.onUnitSphere;
                rb.AddTorque(twist.normalized * (finalForce * 0.45f), ForceMode.VelocityChange);
            }
        }
        else if (enemy.HasStateStunned && enemy.StateStunned != null)
        {
            enemy.StateStunned.Set(stunDuration);
        }

        // Chasing stays off for at least 1.2 s: 0.95 + 0.4 = 1.35 s for lighter enemies, while
        // Heavy ones get 0.65 + 0.4 = 1.05, which is raised to 1.2.
        enemy.DisableChase(Mathf.Max(1.2f, stunDuration + 0.4f));
        if (enemy.HasStateInvestigate && enemy.StateInvestigate != null)
            enemy.StateInvestigate.Set(new Vector3(noiseX, noiseY, noiseZ), false);

        // Tells every client to play a decoy sound at the enemy's centre, or at its transform when
        // it has no centre.
        Vector3 sourcePos = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
        _net.SendToAll(PoltergeistOpCode.DecoyAudioBroadcast, true, sourcePos.x, sourcePos.y, sourcePos.z, (byte)0);
    }

    /// <summary>
    /// Shoves a living, enabled player, using tumble physics when they are tumbling and a direct
    /// impulse otherwise.
    /// </summary>
    private void ExecutePlayerFlick(object[] args, int senderActor)
    {
        if (args.Length < 4
            || args[0] is not int viewId
            || args[1] is not float dirX
            || args[2] is not float dirY
            || args[3] is not float dirZ)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        // The avatar may be found on the view, a child, a parent, or through a tumble component.
        PlayerAvatar avatar = view.GetComponent<PlayerAvatar>()
            ?? view.GetComponentInChildren<PlayerAvatar>()
            ?? view.GetComponentInParent<PlayerAvatar>()
            ?? view.GetComponent<PlayerTumble>()?.playerAvatar;
        if (avatar == null || avatar.deadSet || avatar.isDisabled)
            return;

        // A combo skips the player cooldown, as in the other flicks.
        bool seance = CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.PlayerFlickRequest, out float mult);
        if (!seance && !_guardrails.TryConsumeTargetCooldown(TargetCategory.Player, viewId, out _))
            return;

        // Limiting the vertical input to the range -0.1 to 0.5 and adding 0.32 keeps the push's
        // vertical part between 0.22 and 0.82 before normalizing.
        Vector3 flickDirection = new Vector3(dirX, Mathf.Clamp(dirY, -0.1f, 0.5f) + 0.32f, dirZ);
        if (flickDirection.sqrMagnitude < 0.0001f)
            flickDirection = Vector3.forward;
        flickDirection.Normalize();

        float finalForce = Plugin.ConfigSettings.PlayerFlickForce.Value * mult;

        // Tumble forces are multiplied by the tumble body's mass (at least 0.5, or 1 without a
        // body), so heavier bodies get the same change in motion.
        if (avatar.tumble != null
            && (avatar.isTumbling || avatar.tumble.isTumbling))
        {
            float mass = avatar.tumble.rb != null ? Mathf.Max(0.5f, avatar.tumble.rb.mass) : 1f;
            avatar.tumble.TumbleForce(flickDirection * (finalForce * mass));
            avatar.tumble.TumbleTorque(UnityEngine.Random.insideUnitSphere * (finalForce * 0.4f * mass));
        }
        else
        {
            avatar.ForceImpulse(flickDirection * finalForce);
        }

        Vector3 sourcePos = avatar.transform.position + Vector3.up;
        _net.SendToAll(PoltergeistOpCode.DecoyAudioBroadcast, true, sourcePos.x, sourcePos.y, sourcePos.z, (byte)0);
    }

    /// <summary>
    /// Finds the unpopped balloon nearest a position, within 2.5 m, marks it popped and removes it
    /// for every client.
    /// </summary>
    private void ExecuteBalloonPop(object[] args)
    {
        if (args.Length < 4
            || args[0] is not int bbViewId
            || args[1] is not float px
            || args[2] is not float py
            || args[3] is not float pz)
            return;

        Vector3 targetPos = new Vector3(px, py, pz);
        EnemyBirthdayBoy bb = null;
        // A view id of 0 or less means no enemy is given, and every enemy of that type is
        // searched.
        if (bbViewId > 0)
        {
            PhotonView view = PhotonView.Find(bbViewId);
            bb = view?.GetComponent<EnemyBirthdayBoy>() ?? view?.GetComponentInChildren<EnemyBirthdayBoy>(true);
        }

        Vector3 matchedKey = default;
        GameObject matchedGo = null;
        BirthdayBoyBalloon matchedBalloon = null;
        // 2.5 m is the largest distance at which a balloon counts as hit.
        float bestDist = 2.5f;

        // If the given enemy has no match, all such enemies are searched, including inactive ones.
        if (bb == null || !TryFindClosestUnpoppedBalloon(bb, targetPos, bestDist, out matchedKey, out matchedGo, out matchedBalloon, out bestDist))
        {
            bb = null;
            EnemyBirthdayBoy[] allBabies = UnityEngine.Object.FindObjectsByType<EnemyBirthdayBoy>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < allBabies.Length; i++)
            {
                EnemyBirthdayBoy candidate = allBabies[i];
                if (candidate == null)
                    continue;

                // Passing the best distance so far as the limit means each candidate only wins by
                // being closer, so the nearest balloon of all is chosen.
                if (TryFindClosestUnpoppedBalloon(candidate, targetPos, bestDist, out Vector3 candKey, out GameObject candGo, out BirthdayBoyBalloon candBalloon, out float candDist))
                {
                    bb = candidate;
                    matchedKey = candKey;
                    matchedGo = candGo;
                    matchedBalloon = candBalloon;
                    bestDist = candDist;
                }
            }
        }

        if (bb == null || matchedGo == null || matchedBalloon == null)
            return;

        // Marked popped at once, so a later request skips this balloon even before the removal
        // arrives.
        matchedBalloon.popped = true;

        // An active enemy removes the balloon through its own RPC, while an inactive one needs the
        // mod's own broadcast.
        if (bb.gameObject.activeInHierarchy)
        {
            DispatchRemoveBalloonRpc(bb, matchedKey);
        }
        else
        {
            // The view id is sent as 0 when there is no photon view, and then receivers search
            // every such enemy by key.
            int silentViewId = bb.photonView != null ? bb.photonView.ViewID : 0;
            _net.SendToAll(PoltergeistOpCode.BalloonPopSilentBroadcast, true, silentViewId, matchedKey.x, matchedKey.y, matchedKey.z);
        }
    }

    /// <summary>
    /// Runs on every client: it finds the balloon nearest the sent key, plays the pop effect,
    /// destroys its object and removes it from the dictionary.
    /// </summary>
    private static void HandleBalloonPopSilentBroadcast(object[] args)
    {
        if (args.Length < 4
            || args[0] is not int viewId
            || args[1] is not float rawKeyX
            || args[2] is not float rawKeyY
            || args[3] is not float rawKeyZ)
            return;

        Vector3 keyTarget = new Vector3(rawKeyX, rawKeyY, rawKeyZ);
        EnemyBirthdayBoy bb = null;
        if (viewId > 0)
        {
            PhotonView view = PhotonView.Find(viewId);
            bb = view?.GetComponent<EnemyBirthdayBoy>() ?? view?.GetComponentInChildren<EnemyBirthdayBoy>(true);
        }

        Vector3 matchedKey = default;
        GameObject matchedGo = null;
        float bestDist = 2.5f;

        // Matches by distance within 2.5 m, not by exact key, and does not check the popped flag,
        // so the balloon the master marked is still found.
        if (bb == null || !TryFindClosestBalloonEntry(bb, keyTarget, bestDist, out matchedKey, out matchedGo, out bestDist))
        {
            bb = null;
            EnemyBirthdayBoy[] allBabies = UnityEngine.Object.FindObjectsByType<EnemyBirthdayBoy>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < allBabies.Length; i++)
            {
                EnemyBirthdayBoy candidate = allBabies[i];
                if (candidate == null)
                    continue;

                if (TryFindClosestBalloonEntry(candidate, keyTarget, bestDist, out Vector3 candKey, out GameObject candGo, out float candDist))
                {
                    bb = candidate;
                    matchedKey = candKey;
                    matchedGo = candGo;
                    bestDist = candDist;
                }
            }
        }

        if (bb == null || matchedGo == null)
            return;

        // The dictionary entry is removed last, because the effect call gets the key first.
        bb.BalloonPopEffect(matchedKey, false);
        UnityEngine.Object.Destroy(matchedGo);
        bb.balloons?.Remove(matchedKey);
    }

    /// <summary>
    /// Finds the balloon entry nearest keyTarget within maxDistance, measured to either the key or
    /// the object's current position. It returns false, with bestDistance equal to maxDistance,
    /// when nothing is that close.
    /// </summary>
    private static bool TryFindClosestBalloonEntry(
        EnemyBirthdayBoy bb,
        Vector3 keyTarget,
        float maxDistance,
        out Vector3 matchedKey,
        out GameObject matchedGo,
        out float bestDistance)
    {
        matchedKey = default;
        matchedGo = null;
        bestDistance = maxDistance;
        if (bb == null || bb.balloons == null)
            return false;

        bool found = false;
        foreach (KeyValuePair<Vector3, GameObject> entry in bb.balloons)
        {
            if (entry.Value == null)
                continue;

            // Whichever is nearer, the stored key or the balloon's current position, is used, so a
            // balloon that has drifted still matches its original key.
            float distance = Mathf.Min(Vector3.Distance(entry.Key, keyTarget), Vector3.Distance(entry.Value.transform.position, keyTarget));
            // A tie does not skip, so among entries at equal distance the last one found wins.
            if (distance > bestDistance)
                continue;

            bestDistance = distance;
            matchedKey = entry.Key;
            matchedGo = entry.Value;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Like TryFindClosestBalloonEntry, but it only considers entries with a balloon component that
    /// is not yet popped, and it also returns that component.
    /// </summary>
    private static bool TryFindClosestUnpoppedBalloon(
        EnemyBirthdayBoy bb,
        Vector3 targetPos,
        float maxDistance,
        out Vector3 matchedKey,
        out GameObject matchedGo,
        out BirthdayBoyBalloon matchedBalloon,
        out float bestDistance)
    {
        matchedKey = default;
        matchedGo = null;
        matchedBalloon = null;
        bestDistance = maxDistance;
        if (bb == null || bb.balloons == null)
            return false;

        bool found = false;
        foreach (KeyValuePair<Vector3, GameObject> entry in bb.balloons)
        {
            if (entry.Value == null)
                continue;

            // The search includes inactive children, so the component is found on a hidden balloon
            // too.
            BirthdayBoyBalloon balloon = entry.Value.GetComponentInChildren<BirthdayBoyBalloon>(true);
            if (balloon == null || balloon.popped)
                continue;

            float distance = Mathf.Min(Vector3.Distance(entry.Key, targetPos), Vector3.Distance(balloon.transform.position, targetPos));
            if (distance > bestDistance)
                continue;

            bestDistance = distance;
            matchedKey = entry.Key;
            matchedGo = entry.Value;
            matchedBalloon = balloon;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Sends the removal RPC to everyone in multiplayer when a photon view exists, and otherwise
    /// calls it directly on this machine only.
    /// </summary>
    private static void DispatchRemoveBalloonRpc(EnemyBirthdayBoy bb, Vector3 keyPos)
    {
        if (SemiFunc.IsMultiplayer() && bb.photonView != null)
            bb.photonView.RPC("RemoveBalloonRPC", RpcTarget.All, keyPos, false);
        else
            bb.RemoveBalloonRPC(keyPos, false);
    }

    /// <summary>
    /// Either holds a door at its current rotation for a set time, or throws it shut or open with
    /// an impulse.
    /// </summary>
    private void ExecuteDoorAction(object[] args, int senderActor)
    {
        if (args.Length < 5
            || args[0] is not int viewId
            || args[1] is not bool hold
            || args[2] is not float fx
            || args[3] is not float fy
            || args[4] is not float fz)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        PhysGrabHinge hinge = view.GetComponent<PhysGrabHinge>() ?? view.GetComponentInChildren<PhysGrabHinge>();
        if (hinge == null || hinge.broken)
            return;

        float applyMult = 1f;
        // Only slams can form a combo; a hold never opens a combo window and always needs the door
        // cooldown.
        bool panicSeance = !hold && CheckSeanceCombo(viewId, senderActor, PoltergeistOpCode.DoorActionRequest, out applyMult);
        if (!panicSeance && !_guardrails.TryConsumeTargetCooldown(TargetCategory.Door, viewId, out _))
            return;

        // Uses the grab object's body when there is one, and otherwise a Rigidbody on the hinge
        // itself.
        Rigidbody rb = hinge.physGrabObject != null ? hinge.physGrabObject.rb : hinge.GetComponent<Rigidbody>();
        if (rb == null)
            return;

        PoltergeistConfig cfg = Plugin.ConfigSettings;

        // The rotation is stored now, and FixedUpdateTick pulls the door back toward it until
        // ExpiresAt.
        if (hold)
        {
            _doorHolds.Add(new DoorHoldEntry
            {
                Hinge = hinge,
                Rb = rb,
                HeldRotation = rb.rotation,
                ExpiresAt = Time.time + cfg.DoorHoldDuration.Value
            });

            if (hinge.hingeAudio != null && hinge.hingeAudio.Close != null && hinge.hingeAudio.Close.Sounds != null && hinge.hingeAudio.Close.Sounds.Length > 0)
            {
                hinge.hingeAudio.Close.Play(rb.position, 0.55f);
            }
        }
        else
        {
            Vector3 direction = new Vector3(fx, fy, fz);
            if (direction.sqrMagnitude < 0.0001f)
                direction = hinge.transform.forward;
            direction.Normalize();

            // The force is capped at 36 even after the combo multiplier.
            float finalForce = Mathf.Min(cfg.DoorSlamForce.Value * applyMult, 36f);
            rb.WakeUp();
            // An open door is given the close impulse and a closed one the open impulse; both also
            // get the same directional push.
            if (!hinge.closed)
            {
                hinge.CloseImpulse(true, true);
                rb.AddForce(direction * finalForce, ForceMode.Impulse);
            }
            else
            {
                hinge.OpenImpulse();
                rb.AddForce(direction * finalForce, ForceMode.Impulse);
            }
        }
    }

    /// <summary>
    /// Either brakes an unheld cart or nudges it sideways along the ground; combos do not apply to
    /// carts.
    /// </summary>
    private void ExecuteCartAction(object[] args)
    {
        // The third argument must still be a float, but its value is not used because the push
        // stays horizontal.
        if (args.Length < 5
            || args[0] is not int viewId
            || args[1] is not bool freeze
            || args[2] is not float fx
            || args[3] is not float _
            || args[4] is not float fz)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        PhysGrabCart cart = view.GetComponent<PhysGrabCart>() ?? view.GetComponentInChildren<PhysGrabCart>();
        if (cart == null || cart.physGrabObject == null || cart.rb == null)
            return;

        // A cart being pulled or held by any player is left alone, and no cooldown is used.
        if (cart.cartBeingPulled || (cart.physGrabObject.playerGrabbing != null && cart.physGrabObject.playerGrabbing.Count > 0))
            return;

        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Cart, viewId, out _))
            return;

        // Each item in the cart gets loot protection of 1.2 before the cart is braked or pushed.
        if (cart.itemsInCart != null)
        {
            for (int i = 0; i < cart.itemsInCart.Count; i++)
                _guardrails.ApplySafeLootProtection(cart.itemsInCart[i], 1.2f);
        }

        PoltergeistConfig cfg = Plugin.ConfigSettings;
        // Braking locks the cart, stops it at once, and keeps drag at 25 for the configured brake
        // time, so it stays still.
        if (freeze)
        {
            cart.StateSwitch(PhysGrabCart.State.Locked);
            cart.rb.linearVelocity = Vector3.zero;
            cart.rb.angularVelocity = Vector3.zero;
            cart.physGrabObject.OverrideDrag(25f, cfg.CartBrakeDuration.Value);
            cart.physGrabObject.OverrideAngularDrag(25f, cfg.CartBrakeDuration.Value);
            if (cart.soundLocked != null && cart.soundLocked.Sounds != null && cart.soundLocked.Sounds.Length > 0)
            {
                cart.soundLocked.Play(cart.transform.position, 0.7f);
            }
        }
        else
        {
            // Only the horizontal parts are used; a zero vector falls back to the cart's forward
            // direction.
            Vector3 push = new Vector3(fx, 0f, fz);
            if (push.sqrMagnitude < 0.0001f)
                push = cart.transform.forward;
            push.Normalize();

            cart.rb.WakeUp();
            cart.rb.AddForce(push * cfg.CartTapForce.Value, ForceMode.Impulse);

            if (cart.soundHandled != null && cart.soundHandled.Sounds != null && cart.soundHandled.Sounds.Length > 0)
            {
                cart.soundHandled.Play(cart.transform.position, 0.55f);
            }
        }
    }

    /// <summary>
    /// Starts a rattle on a grabbable, non-player, non-enemy object, which FixedUpdateTick then
    /// shakes around its start position.
    /// </summary>
    private void ExecuteCursedRattle(object[] args)
    {
        if (args.Length < 1 || args[0] is not int viewId)
            return;

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
            return;

        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        // Unlike a flick, kinematic bodies are not rejected here.
        if (pgo == null || pgo.isPlayer || pgo.isEnemy || pgo.rb == null)
            return;

        // Uses the same valuable cooldown category that a flick on a non-hinged object uses.
        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Valuable, viewId, out _))
            return;

        PoltergeistConfig cfg = Plugin.ConfigSettings;
        float duration = cfg.CursedRattleDuration.Value;
        // Loot protection is passed the rattle's duration and is locked for that time.
        _guardrails.ApplySafeLootProtection(pgo, duration, locked: true);

        // AnchorPos is the body's position now, the point the spring in FixedUpdateTick pulls back
        // toward.
        _rattles.Add(new RattleEntry
        {
            Pgo = pgo,
            Rb = pgo.rb,
            AnchorPos = pgo.rb.position,
            Strength = cfg.CursedRattleStrength.Value,
            ExpiresAt = Time.time + duration,
            NextSoundAt = Time.time
        });
    }

    /// <summary>
    /// State of one door hold, read by FixedUpdateTick.
    /// </summary>
    private sealed class DoorHoldEntry
    {
        public PhysGrabHinge Hinge;
        public Rigidbody Rb;
        public Quaternion HeldRotation;
        public float ExpiresAt;
    }

    /// <summary>
    /// State of one rattle; NextSoundAt is changed on every tick that plays a sound.
    /// </summary>
    private sealed class RattleEntry
    {
        public PhysGrabObject Pgo;
        public Rigidbody Rb;
        public Vector3 AnchorPos;
        public float Strength;
        public float ExpiresAt;
        public float NextSoundAt;
    }

    /// <summary>
    /// The first request of a possible combo: who sent it, when (in unscaled time), and which
    /// ability it was.
    /// </summary>
    private sealed class SeanceWindowEntry
    {
        public int LastActorNr;
        public float Timestamp;
        public PoltergeistOpCode OpCode;
    }
}
