/*
 * Runs the monster-harassment abilities. Decoy, boop and tripwire requests arriving on the network
 * bus are executed only by the master client or in single player. Cold-spot requests are accepted
 * on every client. Tripwires and cold spots live as timestamped entries in two lists. UpdateTick
 * prunes expired tripwires every frame and applies cold-spot slows on a 0.15 second cadence.
 * FixedUpdateTick tests light enemies and gnomes against each tripwire zone. Handlers must be
 * registered on a bus before any request has effect, and Reset empties both lists and the cadence
 * timer.
 */
using System;
using System.Collections.Generic;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using Photon.Pun;
using UnityEngine;

namespace PoltergeistProtocol.Abilities
{
    public sealed class MonsterAbilities
    {
        /// <summary>
        /// Consulted only for the per-target boop cooldown in ExecuteSpectralBoop.
        /// </summary>
        private readonly GuardrailRegistry _guardrails;
        /// <summary>
        /// Used to broadcast the false-alarm effect to all clients after a decoy or boop has run.
        /// </summary>
        private readonly PoltergeistNetworkBus _net;

        // Server-side active tripwires: pos, forward right axis, expiry
        private sealed class TripwireEntry
        {
            public Vector3 Position;
            /// <summary>
            /// Horizontal unit vector lying along the wire, derived from the requested forward
            /// direction in ExecuteTinyTripwire.
            /// </summary>
            public Vector3 Right;
            public float HalfWidth;
            public float ExpiresAt;
            /// <summary>
            /// Instance ids of enemies this wire has already launched, so an enemy lingering in the
            /// zone is tripped at most once per wire.
            /// </summary>
            public readonly HashSet<int> TrippedEnemyIds = new HashSet<int>();
        }

        // Cold spot (slow field) data
        private sealed class ColdSpotEntry
        {
            public Vector3 Position;
            public float Radius;
            /// <summary>
            /// Clamped to 0.05..0.40 on creation, so the speed multiplier 1 - SlowPercent stays
            /// between 0.60 and 0.95.
            /// </summary>
            public float SlowPercent;
            public float ExpiresAt;
        }

        private readonly List<TripwireEntry> _tripwires = new List<TripwireEntry>();
        private readonly List<ColdSpotEntry> _coldSpots = new List<ColdSpotEntry>();
        /// <summary>
        /// Time.time before which cold spots are skipped; zero lets the first UpdateTick process
        /// them at once.
        /// </summary>
        private float _nextColdSpotTickAt;

        public MonsterAbilities(GuardrailRegistry guardrails, PoltergeistNetworkBus net)
        {
            _guardrails = guardrails;
            _net = net;
        }

        /// <summary>
        /// Clears ability state only; bus subscriptions made by RegisterNetworkHandlers stay in
        /// place.
        /// </summary>
        public void Reset()
        {
            _tripwires.Clear();
            _coldSpots.Clear();
            _nextColdSpotTickAt = 0f;
        }

        public void RegisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            // Each call adds another subscription, so calling it twice on one bus would run every
            // handler twice per message.
            bus.OnMessageReceived += HandleNetworkMessage;
        }

        public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            bus.OnMessageReceived -= HandleNetworkMessage;
        }

        public void UpdateTick(float deltaTime)
        {
            // All expiries are absolute Time.time stamps set when the entry was added, so they are
            // compared against the current time.
            float now = Time.time;

            // Prune expired tripwires
            for (int i = _tripwires.Count - 1; i >= 0; i--)
            {
                // The loop walks from the end so RemoveAt never shifts an entry that has not been
                // checked yet; tripwires are pruned every frame, before the cold-spot cadence
                // check.
                if (now >= _tripwires[i].ExpiresAt)
                {
                    _tripwires.RemoveAt(i);
                }
            }

            // Cold Spot application (lighter cadence)
            if (now < _nextColdSpotTickAt)
            {
                return;
            }
            // Example: a tick at now = 10.00 processes cold spots and sets the next tick to 10.15,
            // so frames at 10.05 and 10.10 return early. Expired cold spots are likewise only
            // removed on these ticks.
            _nextColdSpotTickAt = now + 0.15f;
            for (int i = _coldSpots.Count - 1; i >= 0; i--)
            {
                ColdSpotEntry spot = _coldSpots[i];
                if (now >= spot.ExpiresAt)
                {
                    _coldSpots.RemoveAt(i);
                    continue;
                }
                // Each live spot re-applies its slow on every cadence tick for as long as it
                // exists.
                ApplyColdSpotToEntities(spot);
            }
        }

        /// <summary>
        /// Tests every spawned enemy against every active wire. In multiplayer, non-master clients
        /// return before touching the director.
        /// </summary>
        public void FixedUpdateTick(float fixedDeltaTime)
        {
            // Trip detection should be server authoritative (or single-player).
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (_tripwires.Count == 0)
            {
                return;
            }

            EnemyDirector director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
            {
                return;
            }

            for (int t = 0; t < _tripwires.Count; t++)
            {
                TripwireEntry tw = _tripwires[t];
                for (int i = 0; i < director.enemiesSpawned.Count; i++)
                {
                    EnemyParent parent = director.enemiesSpawned[i];
                    if (parent == null || !parent.Spawned || parent.Enemy == null)
                    {
                        continue;
                    }
                    Enemy enemy = parent.Enemy;
                    // Allow light enemies and gnomes. Skip heavier ones
                    if (enemy.Type > EnemyType.Light &&
                        enemy.GetComponent<EnemyGnome>() == null)
                    {
                        continue;
                    }
                    // The instance id is the key into the wire's TrippedEnemyIds set.
                    int id = enemy.GetInstanceID();
                    if (tw.TrippedEnemyIds.Contains(id))
                    {
                        continue;
                    }

                    // Measured from CenterTransform when present, else the root transform. Enemies
                    // more than 0.75 above or below the wire are ignored.
                    Vector3 delta = (enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position) - tw.Position;
                    if (Mathf.Abs(delta.y) > 0.75f)
                    {
                        continue;
                    }

                    // xOffset is distance along the wire and zOffset distance across it. worldFwd
                    // is the reverse of the requested forward: for forward (0,0,1), Right is
                    // (1,0,0) and worldFwd is (0,0,-1). Detection uses absolute values, so the
                    // sign matters only for the launch direction.
                    float xOffset = Mathf.Abs(Vector3.Dot(delta, tw.Right));
                    Vector3 worldFwd = Vector3.Cross(Vector3.up, tw.Right).normalized;
                    float zOffset = Mathf.Abs(Vector3.Dot(delta, worldFwd));

                    // The zone is a box 2 × HalfWidth long, 1.3 deep and 1.5 tall. With a
                    // configured width of 2 (HalfWidth 1), an enemy at delta (0.8, 0.2, 0.5)
                    // trips.
                    if (xOffset <= tw.HalfWidth && zOffset <= 0.65f)
                    {
                        tw.TrippedEnemyIds.Add(id);
                        TripSmallEnemy(enemy, worldFwd);
                    }
                }
            }
        }

        // ---------------- Network handlers ----------------

        private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
        {
            switch (opCode)
            {
                // Decoy, boop and tripwire requests are executed only where enemy state is
                // authoritative; other clients drop them.
                case PoltergeistOpCode.AcousticDecoyRequest:
                    if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                    {
                        ExecuteAcousticDecoy(args);
                    }
                    break;

                case PoltergeistOpCode.SpectralBoopRequest:
                    if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                    {
                        ExecuteSpectralBoop(args);
                    }
                    break;

                case PoltergeistOpCode.TinyTripwireRequest:
                    if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                    {
                        ExecuteTinyTripwire(args);
                    }
                    break;

                case PoltergeistOpCode.ColdSpotRequest:
                    // Runs on every receiving client, so each keeps its own cold-spot list. The
                    // monster slow inside ApplyColdSpotToEntities is still limited to the master.
                    HandleColdSpotSync(args);
                    break;

                default:
                    break;
            }
        }

        private void ExecuteAcousticDecoy(object[] args)
        {
            // Needs three boxed floats; a shorter array or any other type drops the request
            // silently.
            if (args.Length < 3 || !(args[0] is float x && args[1] is float y && args[2] is float z))
            {
                return;
            }
            Vector3 pos = new Vector3(x, y, z);
            float radius = Plugin.ConfigSettings.AcousticDecoyInvestigateRadius.Value;
            // Enemies within the configured radius investigate the point. The broadcast's trailing
            // byte is 1 here, while the boop sends 0.
            SemiFunc.EnemyInvestigate(pos, radius, false);
            _net.SendToAll(PoltergeistOpCode.PhantomFalseAlarmBroadcast, true, x, y, z, (byte)1);
        }

        private void ExecuteSpectralBoop(object[] args)
        {
            // Layout: target view id, push direction (fx, fy, fz), then the investigate point (tx,
            // ty, tz).
            if (args.Length < 7 || !(args[0] is int targetViewId) || !(args[1] is float fx) || !(args[2] is float fy) || !(args[3] is float fz) ||
                !(args[4] is float tx) || !(args[5] is float ty) || !(args[6] is float tz))
            {
                return;
            }

            PhotonView view = PhotonView.Find(targetViewId);
            if (view == null)
            {
                return;
            }
            // The Enemy component is looked up on the view's object first, then in its children.
            Enemy enemy = view.GetComponent<Enemy>() ?? view.GetComponentInChildren<Enemy>();
            if (enemy == null)
            {
                return;
            }

            // Strict per-target cooldown to prevent boop spam jitter.
            if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.MonsterBoop, targetViewId, out _))
            {
                return;
            }

            // The cooldown is consumed only after the target has resolved to an enemy. A near-zero
            // direction falls back to world forward so Normalize never produces a zero push.
            Vector3 boopDir = new Vector3(fx, fy, fz);
            if (boopDir.sqrMagnitude < 0.0001f)
            {
                boopDir = Vector3.forward;
            }
            boopDir.Normalize();

            float impulse = Plugin.ConfigSettings.SpectralBoopImpulse.Value;
            // Enemies of type Heavy and above get 45% of the impulse; for example, a configured 10
            // becomes 4.5.
            if (enemy.Type >= EnemyType.Heavy)
            {
                // Heavy enemies: only a brief, weak stumble.
                impulse *= 0.45f;
            }

            // Authoritative push
            if (enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.rb != null)
            {
                enemy.Rigidbody.rb.WakeUp();
                // A small upward component is added before renormalising: direction (1,0,0)
                // becomes about (0.989, 0.148, 0).
                enemy.Rigidbody.rb.AddForce((boopDir + Vector3.up * 0.15f).normalized * impulse, ForceMode.Impulse);
            }

            // Interrupt investigate / chase for everyone tracking this enemy.
            enemy.DisableChase(1.2f);
            if (enemy.HasStateInvestigate && enemy.StateInvestigate != null)
            {
                // The enemy's investigate target is redirected to the sender-supplied point.
                enemy.StateInvestigate.Set(new Vector3(tx, ty, tz), false);
            }

            // The effect is placed at the enemy's position after the push has been applied.
            Vector3 fxPos = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
            _net.SendToAll(PoltergeistOpCode.PhantomFalseAlarmBroadcast, true, fxPos.x, fxPos.y, fxPos.z, (byte)0);
        }

        private void ExecuteTinyTripwire(object[] args)
        {
            if (args.Length < 5 || !(args[0] is float x) || !(args[1] is float y) || !(args[2] is float z) ||
                !(args[3] is float fwdX) || !(args[4] is float fwdZ))
            {
                return;
            }

            // Only the horizontal part of forward is sent and used. A near-zero vector falls back
            // to world forward.
            Vector3 fwd = new Vector3(fwdX, 0f, fwdZ);
            if (fwd.sqrMagnitude < 0.001f)
            {
                fwd = Vector3.forward;
            }
            fwd.Normalize();
            // Right is perpendicular to forward in the horizontal plane; for forward (0,0,1) it is
            // (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;

            PoltergeistConfig cfg = Plugin.ConfigSettings;
            // Example: width 3 and duration 8 give HalfWidth 1.5 and an expiry 8 seconds after
            // Time.time.
            _tripwires.Add(new TripwireEntry
            {
                Position = new Vector3(x, y, z),
                Right = right,
                HalfWidth = cfg.TinyTripwireWidth.Value * 0.5f,
                ExpiresAt = Time.time + cfg.TinyTripwireDuration.Value
            });
        }

        /// <summary>
        /// Radius, percentage and duration come from the receiving client's own config, not from
        /// the message.
        /// </summary>
        private void HandleColdSpotSync(object[] args)
        {
            if (args.Length < 3 || !(args[0] is float x) || !(args[1] is float y) || !(args[2] is float z))
            {
                return;
            }

            PoltergeistConfig cfg = Plugin.ConfigSettings;
            Vector3 pos = new Vector3(x, y, z);
            _coldSpots.Add(new ColdSpotEntry
            {
                Position = pos,
                Radius = cfg.ColdSpotSlowRadius.Value,
                SlowPercent = Mathf.Clamp(cfg.ColdSpotSlowPercent.Value, 0.05f, 0.40f),
                ExpiresAt = Time.time + cfg.ColdSpotSlowDuration.Value
            });

            // Shared spooky freeze SFX — heard by everyone.
            PlayerDeathHead deathHead = PlayerAvatar.instance?.playerDeathHead;
            // The sound plays only when the local death head has at least one clip, and on each
            // client at the spot position.
            if (deathHead?.eyeFlashNegativeSound != null &&
                deathHead.eyeFlashNegativeSound.Sounds != null &&
                deathHead.eyeFlashNegativeSound.Sounds.Length > 0)
            {
                deathHead.eyeFlashNegativeSound.Play(pos, 0.4f, 1f, 1f, 1f);
            }
        }

        // ---------------- Helpers ----------------

        private static void TripSmallEnemy(Enemy enemy, Vector3 fwd)
        {
            // Compact launch using the EnemyRigidbody override API
            if (enemy.HasRigidbody && enemy.Rigidbody != null)
            {
                // Follow-position is suspended first, then the body is woken and launched. For
                // worldFwd (0,0,-1), the launch is (0, 1.1, -0.6) normalised and scaled by 4.5,
                // about (0, 3.95, -2.15), plus a random torque of magnitude up to 6.
                enemy.Rigidbody.DisableFollowPosition(0.9f, 1f);
                if (enemy.Rigidbody.rb != null)
                {
                    enemy.Rigidbody.rb.WakeUp();
                    Vector3 launch = (fwd * 0.6f + Vector3.up * 1.1f).normalized * 4.5f;
                    enemy.Rigidbody.rb.AddForce(launch, ForceMode.Impulse);
                    enemy.Rigidbody.rb.AddTorque(UnityEngine.Random.insideUnitSphere * 6f, ForceMode.Impulse);
                }
            }

            if (enemy.HasStateStunned && enemy.StateStunned != null)
            {
                // Stunned for 1.1 seconds when the enemy has that state.
                enemy.StateStunned.Set(1.1f);
            }

            Vector3 pos = enemy.transform.position;
            if (PlayerAvatar.instance?.landSound != null &&
                PlayerAvatar.instance.landSound.Sounds != null &&
                PlayerAvatar.instance.landSound.Sounds.Length > 0)
            {
                // Plays the local avatar's landing sound at the enemy's root position as feedback.
                PlayerAvatar.instance.landSound.Play(pos, 0.6f, 1f, 1f, 1f);
            }
        }

        private static void ApplyColdSpotToEntities(ColdSpotEntry spot)
        {
            // A squared radius avoids square roots in the distance tests. SlowPercent 0.3 gives
            // mult 0.7.
            float radiusSqr = spot.Radius * spot.Radius;
            float mult = 1f - spot.SlowPercent;

            // Monsters: apply only on host / single player to the authoritative list
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director != null && director.enemiesSpawned != null)
                {
                    for (int i = 0; i < director.enemiesSpawned.Count; i++)
                    {
                        EnemyParent parent = director.enemiesSpawned[i];
                        if (parent == null || !parent.Spawned || parent.Enemy == null)
                        {
                            continue;
                        }
                        Enemy enemy = parent.Enemy;
                        if (!enemy.HasNavMeshAgent || enemy.NavMeshAgent == null)
                        {
                            continue;
                        }
                        Vector3 pos = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                        if ((pos - spot.Position).sqrMagnitude > radiusSqr)
                        {
                            continue;
                        }
                        // Example with mult 0.7: DefaultSpeed 2 gives 1.4, while DefaultSpeed 0.5
                        // gives 0.35, which is raised to the 0.4 floor.
                        float slowSpeed = enemy.NavMeshAgent.DefaultSpeed * mult;
                        slowSpeed = Mathf.Max(0.4f, slowSpeed);
                        enemy.NavMeshAgent.OverrideAgent(slowSpeed, enemy.NavMeshAgent.DefaultAcceleration, 0.25f);
                    }
                }
            }

            // Slow living players (each client affects itself)
            if (!Plugin.ConfigSettings.ColdSpotAffectLivingPlayers.Value)
            {
                // Player slowing is gated by config. Each client checks only its own living
                // avatar, so players are slowed locally wherever the spot was synced.
                return;
            }
            PlayerAvatar local = PlayerAvatar.instance;
            if (local != null &&
                !local.deadSet &&
                PlayerController.instance != null &&
                (local.transform.position - spot.Position).sqrMagnitude <= radiusSqr)
            {
                // The player receives the multiplier itself, with no floor, unlike the enemy
                // speed.
                PlayerController.instance.OverrideSpeed(mult, 0.25f, 1f);
            }
        }
    }
}
