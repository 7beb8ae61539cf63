/*
 * Runs the monster-facing abilities received over the network bus. Acoustic decoy requests are
 * handled only by the master client, or in single player: they make nearby enemies investigate a
 * point and broadcast DecoyAudioBroadcast so every peer plays the sound. Cold spot requests are
 * kept as timed zones on every peer. UpdateTick, called each frame, expires zones and applies
 * their slow about every 0.15 s, and Reset clears the zones and the throttle.
 */
using System.Collections.Generic;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Abilities;

public sealed class MonsterAbilities
{
    private readonly GuardrailRegistry _guardrails;
    private readonly PoltergeistNetworkBus _net;

    // Cold spot zones tracked for AoE slows.
    private readonly List<ColdSpotEntry> _coldSpots = new();
    /// <summary>
    /// Time.time before which UpdateTick does nothing; it is zero after Reset, so the next tick
    /// runs.
    /// </summary>
    private float _nextColdSpotTickAt;

    private sealed class ColdSpotEntry
    {
        public Vector3 Position;
        public float Radius;
        public float SlowPercent;
        public float ExpiresAt;
    }

    public MonsterAbilities(GuardrailRegistry guardrails, PoltergeistNetworkBus net)
    {
        _guardrails = guardrails;
        _net = net;
    }

    public void Reset()
    {
        _coldSpots.Clear();
        _nextColdSpotTickAt = 0f;
    }

    public void RegisterNetworkHandlers(PoltergeistNetworkBus bus)
    {
        bus.OnMessageReceived += HandleNetworkMessage;
    }

    public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus)
    {
        bus.OnMessageReceived -= HandleNetworkMessage;
    }

    public void UpdateTick(float deltaTime)
    {
        float now = Time.time;
        if (now < _nextColdSpotTickAt)
            return;

        // The 0.25 passed to the speed overrides is longer than this 0.15 s interval between
        // ticks.
        _nextColdSpotTickAt = now + 0.15f;

        for (int i = _coldSpots.Count - 1; i >= 0; i--)
        {
            var spot = _coldSpots[i];
            if (now >= spot.ExpiresAt)
            {
                _coldSpots.RemoveAt(i);
                continue;
            }

            ApplyColdSpotToEntities(spot);
        }
    }

    private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
    {
        switch (opCode)
        {
            case PoltergeistOpCode.AcousticDecoyRequest:
                // Non-master clients drop decoy requests, so enemies are steered only once, by the
                // master.
                if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
                    return;
                ExecuteAcousticDecoy(args);
                break;

            case PoltergeistOpCode.ColdSpotRequest:
                HandleColdSpotSync(args);
                break;
        }
    }

    private void ExecuteAcousticDecoy(object[] args)
    {
        // Payload is [x, y, z] as floats; shorter or mistyped payloads are dropped.
        if (args.Length < 3 || !(args[0] is float) || !(args[1] is float) || !(args[2] is float))
            return;

        Vector3 pos = new Vector3((float)args[0], (float)args[1], (float)args[2]);
        float radius = Plugin.ConfigSettings.AcousticDecoyInvestigateRadius.Value;

        SemiFunc.EnemyInvestigate(pos, radius, false);
        // Audio type 1 asks receivers to play the hinge-open sound.
        _net.SendToAll(PoltergeistOpCode.DecoyAudioBroadcast, true, pos.x, pos.y, pos.z, (byte)1);
    }

    private void HandleColdSpotSync(object[] args)
    {
        if (args.Length < 3 || !(args[0] is float) || !(args[1] is float) || !(args[2] is float))
            return;

        var cfg = Plugin.ConfigSettings;
        Vector3 pos = new Vector3((float)args[0], (float)args[1], (float)args[2]);

        // Example: a configured slow of 0.6 is clamped to 0.4, which gives a speed multiplier of
        // 0.6; a configured 0.01 becomes 0.05.
        _coldSpots.Add(new ColdSpotEntry
        {
            Position = pos,
            Radius = cfg.ColdSpotSlowRadius.Value,
            SlowPercent = Mathf.Clamp(cfg.ColdSpotSlowPercent.Value, 0.05f, 0.4f),
            ExpiresAt = Time.time + cfg.ColdSpotSlowDuration.Value
        });

        // The cue uses the local avatar's death-head eye sound and plays only if that sound has
        // clips.
        var eyeSound = PlayerAvatar.instance?.playerDeathHead?.eyeFlashNegativeSound;
        if (eyeSound != null && eyeSound.Sounds != null && eyeSound.Sounds.Length > 0)
            eyeSound.Play(pos, 0.4f, 1f, 1f, 1f);
    }

    private static void ApplyColdSpotToEntities(ColdSpotEntry spot)
    {
        float r2 = spot.Radius * spot.Radius;
        float speedMult = 1f - spot.SlowPercent;

        // Enemy speed is changed only by the master client or in single player; the player slow
        // below runs on every peer for its own avatar.
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            var director = EnemyDirector.instance;
            if (director != null && director.enemiesSpawned != null)
            {
                for (int i = 0; i < director.enemiesSpawned.Count; i++)
                {
                    var parent = director.enemiesSpawned[i];
                    if (parent == null || !parent.Spawned || parent.Enemy == null)
                        continue;

                    var enemy = parent.Enemy;
                    if (!enemy.HasNavMeshAgent || enemy.NavMeshAgent == null)
                        continue;

                    Vector3 ePos = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                    if ((ePos - spot.Position).sqrMagnitude > r2)
                        continue;

                    // Example: default speed 3 with a 0.3 slow gives 2.1, while default speed 0.5
                    // gives 0.35, which is raised to the 0.4 floor. Acceleration stays at its
                    // default.
                    float slowed = Mathf.Max(0.4f, enemy.NavMeshAgent.DefaultSpeed * speedMult);
                    enemy.NavMeshAgent.OverrideAgent(slowed, enemy.NavMeshAgent.DefaultAcceleration, 0.25f);
                }
            }
        }

        // When living players are affected, only the local avatar is checked, and only while it is
        // alive.
        if (!Plugin.ConfigSettings.ColdSpotAffectLivingPlayers.Value)
            return;

        var avatar = PlayerAvatar.instance;
        if (avatar != null && !avatar.deadSet && PlayerController.instance != null)
        {
            if ((avatar.transform.position - spot.Position).sqrMagnitude <= r2)
                PlayerController.instance.OverrideSpeed(speedMult, 0.25f, 1f);
        }
    }
}
