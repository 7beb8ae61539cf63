/*
 * Handles support messages from the network bus: it cushions a falling object, shows a pulsing
 * light on an object, adds battery charge and tops up stamina. In multiplayer, cushion and
 * jump-start requests run only on the master client, while glint and goosebump messages run on
 * every receiver. Each glint adds a child light that UpdateTick fades and destroys once it
 * expires, and Reset destroys any lights still alive.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Abilities;

public sealed class SupportAbilities {
    private readonly GuardrailRegistry _guardrails;
    private readonly List<GlintPulseEntry> _glints = new List<GlintPulseEntry>();

    public SupportAbilities(GuardrailRegistry guardrails) {
        _guardrails = guardrails;
    }

    /// <summary>
    /// Lights are separate GameObjects parented to scene objects, so they are destroyed here, not
    /// just dropped from the list.
    /// </summary>
    public void Reset() {
        for (int i = 0; i < _glints.Count; i++) {
            if (_glints[i].LightObj != null) UnityEngine.Object.Destroy(_glints[i].LightObj);
        }
        _glints.Clear();
    }

    public void RegisterNetworkHandlers(PoltergeistNetworkBus bus) {
        bus.OnMessageReceived += HandleNetworkMessage;
    }

    public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus) {
        bus.OnMessageReceived -= HandleNetworkMessage;
    }

    /// <summary>
    /// Entries whose light or parent object is gone are removed, and their objects are destroyed.
    /// </summary>
    public void UpdateTick(float deltaTime) {
        float now = Time.time;
        for (int i = _glints.Count - 1; i >= 0; i--) {
            GlintPulseEntry g = _glints[i];
            if (g.LightObj == null || g.PointLight == null || now >= g.ExpiresAt) {
                if (g.LightObj != null) UnityEngine.Object.Destroy(g.LightObj);
                _glints.RemoveAt(i);
                continue;
            }

            // Intensity fades linearly over the lifetime while pulsing between 0.1 and 1.0 of its
            // level. Halfway through, at a sine peak, it is 0.5 × 2.2 × 1.0 = 1.1.
            float t = Mathf.InverseLerp(g.StartTime, g.ExpiresAt, now);
            float pulse = 0.55f + 0.45f * Mathf.Sin(now * 10f);
            g.PointLight.intensity = (1f - t) * 2.2f * pulse;
        }
    }

    private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor) {
        switch (opCode) {
            case PoltergeistOpCode.EmergencyCushionRequest:
                if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient) ExecuteEmergencyCushion(args);
                break;
            case PoltergeistOpCode.GhostlyGlintBroadcast:
                ExecuteGhostlyGlint(args);
                break;
            case PoltergeistOpCode.StaticJumpStartRequest:
                if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient) ExecuteStaticJumpStart(args);
                break;
            case PoltergeistOpCode.GoosebumpBoostRequest:
                ExecuteGoosebumpBoost(args);
                break;
        }
    }

    /// <summary>
    /// Raises drag for the configured duration. Velocity is cut only while falling faster than 0.5
    /// m/s: (2, -10, 0) becomes (1.2, -2.5, 0).
    /// </summary>
    private void ExecuteEmergencyCushion(object[] args) {
        if (args.Length < 1 || args[0] is not int viewId) return;
        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        if (pgo == null || pgo.rb == null || pgo.isPlayer || pgo.isEnemy) return;
        if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Valuable, viewId, out _)) return;

        var config = Plugin.ConfigSettings;
        float duration = config.EmergencyCushionDuration.Value;
        _guardrails.ApplySafeLootProtection(pgo, duration, suppressEnemyInvestigate: false);
        pgo.OverrideDrag(config.EmergencyCushionDragValue.Value, duration);
        pgo.OverrideAngularDrag(config.EmergencyCushionDragValue.Value, duration);

        Vector3 v = pgo.rb.linearVelocity;
        if (v.y < -0.5f) {
            pgo.rb.linearVelocity = new Vector3(v.x * 0.6f, v.y * 0.25f, v.z * 0.6f);
        }

        if (pgo.impactDetector?.impactAudio?.impactLight?.Sounds is { Length: > 0 }) {
            pgo.impactDetector.impactAudio.impactLight.Play(pgo.rb.position, 0.35f, 1f, 1f, 1f);
        }
    }

    /// <summary>
    /// The duration is clamped to 0.5–6 s. The starting intensity of 2 is overwritten by the next
    /// UpdateTick.
    /// </summary>
    private void ExecuteGhostlyGlint(object[] args) {
        if (args.Length < 2 || args[0] is not int viewId || args[1] is not float duration) return;
        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        PhysGrabObject pgo = view.GetComponent<PhysGrabObject>();
        if (pgo == null) return;

        if (ValuableDiscover.instance != null) {
            ValuableDiscover.instance.New(pgo, ValuableDiscoverGraphic.State.Reminder, null);
        }

        GameObject lightObj = new GameObject("Poltergeist_GlintLight");
        lightObj.transform.SetParent(pgo.transform, false);
        lightObj.transform.localPosition = Vector3.up * 0.25f;
        Light light = lightObj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.65f, 0.92f, 1f, 1f);
        light.range = 3.2f;
        light.intensity = 2f;

        _glints.Add(new GlintPulseEntry {
            LightObj = lightObj,
            PointLight = light,
            StartTime = Time.time,
            ExpiresAt = Time.time + Mathf.Clamp(duration, 0.5f, 6f)
        });
    }

    /// <summary>
    /// The charge percent is clamped to 0.02–0.25 and scaled by 100, so 0.1 adds 10. The displayed
    /// percent is the new battery life rounded up and kept within 1–100.
    /// </summary>
    private void ExecuteStaticJumpStart(object[] args) {
        if (args.Length < 1 || args[0] is not int viewId) return;
        PhotonView view = PhotonView.Find(viewId);
        if (view == null) return;

        ItemBattery battery = view.GetComponent<ItemBattery>() ?? view.GetComponentInChildren<ItemBattery>();
        if (battery == null || battery.isUnchargable) return;

        float pct = Mathf.Clamp(Plugin.ConfigSettings.StaticJumpStartChargePercent.Value, 0.02f, 0.25f);
        float add = 100f * pct;
        battery.ReceiveCharge(add);
        int newPct = Mathf.Clamp(Mathf.CeilToInt(battery.batteryLife), 1, 100);
        battery.BatteryFullPercentChange(newPct, chargeChange: true, inModule: true);
        battery.OverrideBatteryShow(2.5f);
    }

    /// <summary>
    /// Every receiver plays the sound at the target. Stamina changes only on the client whose local
    /// avatar is the target: with EnergyStart 40 and percent 0.2, it adds 8, capped at 40.
    /// </summary>
    private static void ExecuteGoosebumpBoost(object[] args) {
        if (args.Length < 1 || args[0] is not int viewId) return;
        PhotonView view = PhotonView.Find(viewId);
        PlayerAvatar target = view != null ? view.GetComponent<PlayerAvatar>() : null;
        if (target == null || target.deadSet) return;

        var head = PlayerAvatar.instance?.playerDeathHead;
        if (head?.eyeFlashPositiveSound is { Sounds.Length: > 0 }) {
            head.eyeFlashPositiveSound.Play(target.transform.position, 0.55f, 1f, 1f, 1f);
        }

        if (target == PlayerAvatar.instance && PlayerController.instance != null) {
            PlayerController pc = PlayerController.instance;
            float pct = Mathf.Clamp(Plugin.ConfigSettings.GoosebumpBoostStaminaGainPercent.Value, 0.05f, 0.35f);
            float add = pc.EnergyStart * pct;
            pc.EnergyCurrent = Mathf.Min(pc.EnergyStart, pc.EnergyCurrent + add);
        }
    }

    private sealed class GlintPulseEntry {
        public GameObject LightObj;
        public Light PointLight;
        public float StartTime;
        public float ExpiresAt;
    }
}
