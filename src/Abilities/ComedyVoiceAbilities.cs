/*
 * Runs the ghost-side voice, light and sound effects that peers receive over the network bus.
 * HandleNetworkMessage routes three opcodes to handlers that check the object[] payload, then
 * either act at once (decoy sounds, flicker bursts) or queue timed entries. Three lists hold the
 * queued voice overrides, prop-light flickers and flashlight pulses. UpdateTick must be called
 * every frame to re-apply, step and expire them by Time.time. Reset restores voice chat and light
 * intensity before clearing the lists, and handlers stay attached only between
 * RegisterNetworkHandlers and UnregisterNetworkHandlers on the same bus.
 */
using System.Collections.Generic;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Networking;
using UnityEngine;

namespace PoltergeistProtocol.Abilities;

public sealed class ComedyVoiceAbilities
{
    /// <summary>
    /// Holds at most one entry per voice chat, because a new hijack removes any earlier entry for
    /// the same chat before adding its own.
    /// </summary>
    private readonly List<VoiceOverrideEntry> _voiceOverrides = new();
    private readonly List<LightFlickerEntry> _lightFlickers = new();
    private readonly List<FlashlightPulseEntry> _flashlightPulses = new();

    private sealed class VoiceOverrideEntry
    {
        public PlayerVoiceChat VoiceChat;
        public Enemy TargetEnemy;
        public bool Distort;
        public float Pitch;
        public float Range;
        public float ExpiresAt;
    }

    private sealed class LightFlickerEntry
    {
        public PropLight Light;
        /// <summary>
        /// Intensity the flicker scales from and puts back when the entry ends; it is taken from
        /// the light's originalIntensity, or from its current intensity when that value is not
        /// positive.
        /// </summary>
        public float OriginalIntensity;
        public float ExpiresAt;
        /// <summary>
        /// Time.time at which the next random intensity step is due; it starts at the creation time
        /// so the first tick steps at once.
        /// </summary>
        public float NextStepAt;
    }

    private sealed class FlashlightPulseEntry
    {
        public PlayerAvatar Avatar;
        public float ExpiresAt;
        /// <summary>
        /// The first pulse is due 0.45 s after creation, and later pulses follow every 0.48 s.
        /// </summary>
        public float NextPulseAt;
    }

    /// <summary>
    /// Puts voice chat pitch and mixers back and restores each surviving, still-on light to its
    /// original intensity; flashlight pulses need no undo and are just dropped.
    /// </summary>
    public void Reset()
    {
        for (int i = 0; i < _voiceOverrides.Count; i++)
            RestoreVoiceChat(_voiceOverrides[i].VoiceChat);
        _voiceOverrides.Clear();

        for (int i = 0; i < _lightFlickers.Count; i++)
        {
            var lf = _lightFlickers[i];
            if (lf.Light != null && !lf.Light.turnedOff)
                lf.Light.SetIntensity(lf.OriginalIntensity);
        }
        _lightFlickers.Clear();
        _flashlightPulses.Clear();
    }

    public void RegisterNetworkHandlers(PoltergeistNetworkBus bus)
    {
        bus.OnMessageReceived += HandleNetworkMessage;
    }

    public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus)
    {
        bus.OnMessageReceived -= HandleNetworkMessage;
    }

    /// <summary>
    /// Reports whether vc has an unexpired override and whether that override is distorted. Entries
    /// past ExpiresAt that UpdateTick has not pruned yet count as inactive, and a null vc gives
    /// false.
    /// </summary>
    public bool HasActiveVoiceOverride(PlayerVoiceChat vc, out bool distorted)
    {
        distorted = false;
        if (vc == null)
            return false;

        float now = Time.time;
        for (int i = 0; i < _voiceOverrides.Count; i++)
        {
            var e = _voiceOverrides[i];
            if (e.VoiceChat == vc && now < e.ExpiresAt)
            {
                distorted = e.Distort;
                return true;
            }
        }
        return false;
    }

    public void UpdateTick(float deltaTime)
    {
        float now = Time.time;

        // Walks backwards so RemoveAt does not skip the next entry. An entry ends when its chat or
        // enemy is gone or its time is up, and its voice chat is restored before removal.
        for (int i = _voiceOverrides.Count - 1; i >= 0; i--)
        {
            var e = _voiceOverrides[i];
            if (e.VoiceChat == null || e.TargetEnemy == null || now >= e.ExpiresAt)
            {
                RestoreVoiceChat(e.VoiceChat);
                _voiceOverrides.RemoveAt(i);
                continue;
            }

            // The voice is placed at the enemy's CenterTransform when it has one, else at its root
            // transform, and the position is re-read each tick so the voice follows the enemy.
            Vector3 enemyPos = e.TargetEnemy.CenterTransform != null
                ? e.TargetEnemy.CenterTransform.position
                : e.TargetEnemy.transform.position;

            var vc = e.VoiceChat;
            // Every override is re-issued each tick with the same 0.25 argument, so they keep
            // being renewed only while the entry stays in the list.
            vc.OverridePositionActivate(enemyPos, 0.25f);
            vc.VoiceTargetsAll(0.25f);
            vc.OverrideDisableEnemyInvestigate(0.25f);
            vc.OverridePitch(e.Pitch, 0.08f, 0.25f, 0.35f, 0.06f, 6f);
            if (e.Distort)
            {
                vc.OverrideVoiceDistortion(0.25f);
                vc.OverrideVolumeStutter(0.25f);
            }
            ApplyLiveWorldMixer(vc, e.Distort, e.Pitch, e.Range);
        }

        for (int i = _lightFlickers.Count - 1; i >= 0; i--)
        {
            var e = _lightFlickers[i];
            if (e.Light == null || e.Light.turnedOff || now >= e.ExpiresAt)
            {
                // A light that was turned off is left alone rather than set back to its original
                // intensity.
                if (e.Light != null && !e.Light.turnedOff)
                    e.Light.SetIntensity(e.OriginalIntensity);
                _lightFlickers.RemoveAt(i);
                continue;
            }
            if (now >= e.NextStepAt)
            {
                // Example: with OriginalIntensity 2, a 45% roll dims the light to between 0.04 and
                // 0.44; otherwise it lands between 1.3 and 2.3. The next step comes 0.05 to 0.14 s
                // later.
                e.NextStepAt = now + Random.Range(0.05f, 0.14f);
                float flickerFactor = Random.value < 0.45f
                    ? Random.Range(0.02f, 0.22f)
                    : Random.Range(0.65f, 1.15f);
                e.Light.SetIntensity(e.OriginalIntensity * flickerFactor);
            }
        }

        for (int i = _flashlightPulses.Count - 1; i >= 0; i--)
        {
            var p = _flashlightPulses[i];
            if (p.Avatar == null || now >= p.ExpiresAt)
            {
                _flashlightPulses.RemoveAt(i);
                continue;
            }
            if (now >= p.NextPulseAt)
            {
                // Pulses repeat every 0.48 s until the entry expires or the avatar is destroyed.
                p.NextPulseAt = now + 0.48f;
                p.Avatar.FlashlightFlicker(1.4f);
            }
        }
    }

    /// <summary>
    /// Other opcodes are ignored, and senderActor is not used.
    /// </summary>
    private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
    {
        switch (opCode)
        {
            case PoltergeistOpCode.VoiceHijackSync:
                HandleVoiceHijackSync(args);
                break;
            case PoltergeistOpCode.LightFlickerBroadcast:
                HandleLightFlicker(args);
                break;
            case PoltergeistOpCode.DecoyAudioBroadcast:
                HandleDecoyAudio(args);
                break;
        }
    }

    private void HandleVoiceHijackSync(object[] args)
    {
        var cfg = Plugin.ConfigSettings;
        if (!cfg.EnableVoiceHooks.Value || !cfg.MonsterVoiceHijackEnabled.Value)
            return;

        // Payload is [voice actor number (int), enemy PhotonView id (int), duration (float)];
        // anything shorter or mistyped is dropped.
        if (args.Length < 3 || !(args[0] is int) || !(args[1] is int) || !(args[2] is float))
            return;

        int voiceActorNr = (int)args[0];
        int enemyViewId = (int)args[1];
        float duration = (float)args[2];

        var vc = FindVoiceChatByActor(voiceActorNr);
        var enemyView = PhotonView.Find(enemyViewId);
        // The Enemy may sit on the view's object, on a child or a parent, or be reached through an
        // EnemyRigidbody or EnemyParent on it; the first non-null match wins.
        Enemy enemy = enemyView != null
            ? enemyView.GetComponent<Enemy>()
              ?? enemyView.GetComponentInChildren<Enemy>()
              ?? enemyView.GetComponentInParent<Enemy>()
              ?? enemyView.GetComponent<EnemyRigidbody>()?.enemy
              ?? enemyView.GetComponent<EnemyParent>()?.Enemy
            : null;
        if (vc == null || enemy == null)
            return;

        RemoveExistingVoiceOverride(vc);
        // Example: config pitch 0.2 becomes 0.35 and config range 10 becomes 18. A requested
        // duration of 12 s is cut to 8 s, while 0.2 s would be raised to 0.5 s.
        _voiceOverrides.Add(new VoiceOverrideEntry
        {
            VoiceChat = vc,
            TargetEnemy = enemy,
            Distort = cfg.MonsterVoiceHijackDistort.Value,
            Pitch = Mathf.Clamp(cfg.MonsterVoiceHijackPitch.Value, 0.35f, 1f),
            Range = cfg.MonsterVoiceHijackRange.Value + 8f,
            ExpiresAt = Time.time + Mathf.Clamp(duration, 0.5f, 8f)
        });
    }

    private void HandleLightFlicker(object[] args)
    {
        if (args.Length < 5)
            return;
        // Payload is [x, y, z (floats), player view id (int), duration (float)]; a view id of 0 or
        // below skips the flashlight part.
        if (!(args[0] is float) || !(args[1] is float) || !(args[2] is float) || !(args[3] is int) || !(args[4] is float))
            return;

        Vector3 center = new Vector3((float)args[0], (float)args[1], (float)args[2]);
        int viewId = (int)args[3];
        float duration = (float)args[4];
        float now = Time.time;

        if (viewId > 0)
        {
            var pv = PhotonView.Find(viewId);
            var avatar = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
            if (avatar != null)
            {
                avatar.FlashlightFlicker(1.5f);
                // One flicker fires immediately, and the entry keeps pulsing until now + duration.
                _flashlightPulses.Add(new FlashlightPulseEntry
                {
                    Avatar = avatar,
                    ExpiresAt = now + duration,
                    NextPulseAt = now + 0.45f
                });
            }
        }

        var lm = LightManager.instance;
        if (lm == null)
            return;

        // Distances are compared squared against the configured radius, so no square root is
        // needed.
        float r = Plugin.ConfigSettings.RoomLightFlickerRadius.Value;
        float r2 = r * r;

        if (lm.flickeringLights != null)
        {
            for (int i = 0; i < lm.flickeringLights.Count; i++)
            {
                var flicker = lm.flickeringLights[i];
                if (flicker == null)
                    continue;
                if ((flicker.transform.position - center).sqrMagnitude > r2)
                    continue;
                // Lights in LightManager.flickeringLights get their own burst for the duration and
                // are not tracked in _lightFlickers.
                flicker.BurstStart(duration, 0);
            }
        }

        if (lm.propLights != null)
        {
            int added = 0;
            // At most six prop lights per message join the flicker list. Lights that are off,
            // disabled, outside the radius or already flickering are skipped and do not count
            // toward the six.
            for (int i = 0; i < lm.propLights.Count && added < 6; i++)
            {
                var pl = lm.propLights[i];
                if (pl == null || pl.turnedOff || pl.lightComponent == null || !pl.lightComponent.enabled)
                    continue;
                if ((pl.transform.position - center).sqrMagnitude > r2)
                    continue;
                if (IsLightAlreadyFlickering(pl))
                    continue;

                _lightFlickers.Add(new LightFlickerEntry
                {
                    Light = pl,
                    OriginalIntensity = pl.originalIntensity > 0f ? pl.originalIntensity : pl.lightComponent.intensity,
                    ExpiresAt = now + duration,
                    NextStepAt = now
                });
                added++;
            }
        }

        // The lamp flicker sound plays once at the centre, and only if the sound has clips.
        if (lm.lampFlickerSound != null && lm.lampFlickerSound.Sounds != null && lm.lampFlickerSound.Sounds.Length > 0)
            lm.lampFlickerSound.Play(center, 0.55f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Payload is [x, y, z (floats), audio type (byte)]. Type 1 plays the first hinge open sound
    /// that has clips at pos and returns. Any other type, or no usable hinge, falls back to the
    /// local avatar's land sound.
    /// </summary>
    private static void HandleDecoyAudio(object[] args)
    {
        if (args.Length < 4)
            return;
        if (!(args[0] is float) || !(args[1] is float) || !(args[2] is float) || !(args[3] is byte))
            return;

        Vector3 pos = new Vector3((float)args[0], (float)args[1], (float)args[2]);
        byte audioType = (byte)args[3];

        if (audioType == 1)
        {
            foreach (var hinge in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                var ha = hinge?.hingeAudio;
                if (ha != null && ha.Open != null && ha.Open.Sounds != null && ha.Open.Sounds.Length > 0)
                {
                    ha.Open.Play(pos, 0.7f, 1f, 1f, 1f);
                    return;
                }
            }
        }

        if (PlayerAvatar.instance?.landSound != null && PlayerAvatar.instance.landSound.Sounds != null
            && PlayerAvatar.instance.landSound.Sounds.Length > 0)
            PlayerAvatar.instance.landSound.Play(pos, 0.65f, 1f, 1f, 1f);
    }

    private bool IsLightAlreadyFlickering(PropLight pl)
    {
        for (int i = 0; i < _lightFlickers.Count; i++)
        {
            if (_lightFlickers[i].Light == pl)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Called just before a replacement entry for the same chat is added.
    /// </summary>
    private void RemoveExistingVoiceOverride(PlayerVoiceChat vc)
    {
        for (int i = _voiceOverrides.Count - 1; i >= 0; i--)
        {
            if (_voiceOverrides[i].VoiceChat == vc)
                _voiceOverrides.RemoveAt(i);
        }
    }

    /// <summary>
    /// Routes the microphone to the distorted mixer when distortion is on and that mixer exists,
    /// else to the plain microphone mixer, and makes both sources fully 3D (spatialBlend 1).
    /// Microphone max distance is at least 8, so the stored range (config + 8) normally sets it.
    /// The TTS source takes the clamped pitch.
    /// </summary>
    private static void ApplyLiveWorldMixer(PlayerVoiceChat vc, bool distort, float pitch, float range)
    {
        if (vc == null)
            return;

        if (vc.audioSource != null)
        {
            var mixer = distort && vc.mixerMicrophoneSoundDistorted != null
                ? vc.mixerMicrophoneSoundDistorted
                : vc.mixerMicrophoneSound;
            if (mixer != null)
                vc.audioSource.outputAudioMixerGroup = mixer;
            vc.audioSource.spatialBlend = 1f;
            vc.audioSource.maxDistance = Mathf.Max(8f, range);
        }

        if (vc.ttsAudioSource != null)
        {
            if (vc.mixerTTSSound != null)
                vc.ttsAudioSource.outputAudioMixerGroup = vc.mixerTTSSound;
            vc.ttsAudioSource.spatialBlend = 1f;
            vc.ttsAudioSource.pitch = pitch;
        }
    }

    /// <summary>
    /// Cancels the pitch override and resets TTS pitch to 1; the mixer groups are switched to the
    /// spectate mixers only when the owning avatar is dead.
    /// </summary>
    private static void RestoreVoiceChat(PlayerVoiceChat vc)
    {
        if (vc == null)
            return;

        vc.OverridePitchCancel();

        if (vc.ttsAudioSource != null)
        {
            vc.ttsAudioSource.pitch = 1f;
            if (vc.playerAvatar != null && vc.playerAvatar.deadSet && vc.mixerTTSSpectate != null)
                vc.ttsAudioSource.outputAudioMixerGroup = vc.mixerTTSSpectate;
        }

        if (vc.playerAvatar != null && vc.playerAvatar.deadSet && vc.audioSource != null
            && vc.mixerMicrophoneSpectate != null)
            vc.audioSource.outputAudioMixerGroup = vc.mixerMicrophoneSpectate;
    }

    /// <summary>
    /// Outside multiplayer, actorNr is ignored and the local voice chat is returned. Otherwise a
    /// player matches when either their view owner or their voiceChatOwnerActorNumber equals
    /// actorNr; with no match, the local PlayerVoiceChat.instance is returned.
    /// </summary>
    private static PlayerVoiceChat FindVoiceChatByActor(int actorNr)
    {
        if (!SemiFunc.IsMultiplayer())
            return PlayerVoiceChat.instance ?? PlayerAvatar.instance?.voiceChat;

        var director = GameDirector.instance;
        if (director != null && director.PlayerList != null)
        {
            for (int i = 0; i < director.PlayerList.Count; i++)
            {
                var avatar = director.PlayerList[i];
                if (avatar == null)
                    continue;
                int owner = avatar.photonView != null ? avatar.photonView.OwnerActorNr : avatar.voiceChatOwnerActorNumber;
                if (owner != actorNr && avatar.voiceChatOwnerActorNumber != actorNr)
                    continue;
                if (avatar.voiceChat != null)
                    return avatar.voiceChat;
            }
        }

        return PlayerVoiceChat.instance;
    }
}
