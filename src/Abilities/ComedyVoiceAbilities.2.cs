/*
 * Runs timed ghost-prank effects for networked players: it moves a player's voice onto a monster
 * or a fixed point, flickers room lights, pulses flashlights, stages phantom sounds, jitters held
 * objects and speaks text lines from dead heads. HandleNetworkMessage parses each message's
 * argument array and adds entries to per-effect lists. UpdateTick and FixedUpdateTick then drive
 * and expire those entries each frame, putting mixer groups and light intensities back as entries
 * end. Reset undoes lingering voice and light changes and empties every list. Incoming effects
 * only work after RegisterNetworkHandlers; outgoing ventriloquism lines go through the bus given
 * to the constructor.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;

namespace PoltergeistProtocol.Abilities
{
    public sealed class ComedyVoiceAbilities
    {
        private readonly GuardrailRegistry _guardrails;
        private readonly PoltergeistNetworkBus _net;
        /// <summary>
        /// Each list holds live effect entries. The tick methods walk the lists backwards, so
        /// calling RemoveAt during the walk never skips an entry.
        /// </summary>
        private readonly List<VoiceOverrideEntry> _voiceOverrides = new List<VoiceOverrideEntry>();
        private readonly List<LightFlickerEntry> _lightFlickers = new List<LightFlickerEntry>();
        private readonly List<FlashlightPulseEntry> _flashlightPulses = new List<FlashlightPulseEntry>();
        private readonly List<DelayedSoundEntry> _delayedSounds = new List<DelayedSoundEntry>();
        private readonly List<CursedGripEntry> _cursedGrips = new List<CursedGripEntry>();
        private readonly List<TtsRestoreEntry> _ttsRestores = new List<TtsRestoreEntry>();

        // Ventriloquism Cooldown Tracking (HeadViewID -> Cooldown End Time)
        private readonly Dictionary<int, float> _headVentriloquismCooldowns = new Dictionary<int, float>();

        public ComedyVoiceAbilities(GuardrailRegistry guardrails, PoltergeistNetworkBus net)
        {
            _guardrails = guardrails;
            _net = net;
        }

        /// <summary>
        /// Voice chats are restored without the mute cut-off, and lights get their stored intensity
        /// back only if they still exist and are not turned off. Pulses, pending sounds, grips and
        /// TTS restores are simply dropped, not undone. Clearing the cooldowns lets every head
        /// speak again at once.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < _voiceOverrides.Count; i++)
            {
                RestoreVoiceChat(_voiceOverrides[i].VoiceChat, false);
            }
            _voiceOverrides.Clear();

            for (int i = 0; i < _lightFlickers.Count; i++)
            {
                var entry = _lightFlickers[i];
                if (entry.Light != null && !entry.Light.turnedOff)
                {
                    entry.Light.SetIntensity(entry.OriginalIntensity);
                }
            }
            _lightFlickers.Clear();

            _flashlightPulses.Clear();
            _delayedSounds.Clear();
            _cursedGrips.Clear();
            _ttsRestores.Clear();
            _headVentriloquismCooldowns.Clear();
        }

        /// <summary>
        /// Standard event semantics apply: registering twice subscribes twice, so each message
        /// would be handled twice until it is unregistered the same number of times.
        /// </summary>
        public void RegisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            bus.OnMessageReceived += HandleNetworkMessage;
        }

        public void UnregisterNetworkHandlers(PoltergeistNetworkBus bus)
        {
            bus.OnMessageReceived -= HandleNetworkMessage;
        }

        /// <summary>
        /// Returns the first entry for vc that has not expired. An entry that has expired but is
        /// still in the list until the next UpdateTick does not count. If nothing matches,
        /// distorted stays false.
        /// </summary>
        public bool HasActiveVoiceOverride(PlayerVoiceChat vc, out bool distorted)
        {
            distorted = false;
            if (vc == null) return false;

            float now = Time.time;
            for (int i = 0; i < _voiceOverrides.Count; i++)
            {
                var entry = _voiceOverrides[i];
                if (entry.VoiceChat == vc && now < entry.ExpiresAt)
                {
                    distorted = entry.Distort;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Automatic, host-driven ventriloquism with a cooldown per head. In a multiplayer game
        /// only the master client goes on; in single player the call always goes on. The cooldown
        /// uses unscaled time, unlike the Time.time clocks used elsewhere.
        /// </summary>
        public void OnHeadHandled(PlayerDeathHead head)
        {
            var cfg = Plugin.ConfigSettings;
            if (!cfg.EnableTtsHooks.Value || !cfg.DeadHeadVentriloquismEnabled.Value || head == null || head.photonView == null)
            {
                return;
            }

            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            int headViewID = head.photonView.ViewID;
            float now = Time.unscaledTime;
            if (_headVentriloquismCooldowns.TryGetValue(headViewID, out float readyAt) && now < readyAt)
            {
                return;
            }

            // The cooldown is stored before a line is picked, so an empty line list still uses up
            // the cooldown. For example, with a cooldown of 20 at time 100, the head is ready
            // again at 120, and a call at 110 returns early.
            _headVentriloquismCooldowns[headViewID] = now + cfg.DeadHeadVentriloquismCooldown.Value;

            string line = PickRandomVentriloquismLine(cfg.VentriloquismLines.Value);
            if (string.IsNullOrEmpty(line)) return;

            // Prefers the owner of the head's avatar and falls back to the owner of the head's own
            // view.
            int playerActor = (head.playerAvatar != null && head.playerAvatar.photonView != null) ? head.playerAvatar.photonView.OwnerActorNr : head.photonView.OwnerActorNr;
            // The three trailing values match the layout HandleVentriloquism reads: actor int,
            // head view ID int, text string.
            _net.SendToAll(PoltergeistOpCode.VentriloquismBroadcast, true, playerActor, headViewID, line);
        }

        /// <summary>
        /// Manual variant of OnHeadHandled. It does not check for the master client, does not read
        /// the cooldown map and does not write to it.
        /// </summary>
        public void TriggerManualVentriloquism(PlayerDeathHead head)
        {
            var cfg = Plugin.ConfigSettings;
            if (!cfg.EnableTtsHooks.Value || !cfg.DeadHeadVentriloquismEnabled.Value || head == null || head.photonView == null)
            {
                return;
            }

            string line = PickRandomVentriloquismLine(cfg.VentriloquismLines.Value);
            if (string.IsNullOrEmpty(line)) return;

            int playerActor = (head.playerAvatar != null && head.playerAvatar.photonView != null) ? head.playerAvatar.photonView.OwnerActorNr : head.photonView.OwnerActorNr;
            _net.SendToAll(PoltergeistOpCode.VentriloquismBroadcast, true, playerActor, head.photonView.ViewID, line);
        }

        public void UpdateTick(float deltaTime)
        {
            float now = Time.time;

            // Update Voice Overrides
            for (int i = _voiceOverrides.Count - 1; i >= 0; i--)
            {
                var entry = _voiceOverrides[i];
                // An override ends when its voice chat is destroyed, its time runs out, or its
                // hijacked enemy no longer exists.
                if (entry.VoiceChat == null || now >= entry.ExpiresAt || (entry.IsMonsterHijack && entry.TargetEnemy == null))
                {
                    // Only haunted-walkie entries whose voice chat is still alive get the mute
                    // cut-off and the click cue. Monster hijacks end silently.
                    bool playClick = entry.VoiceChat != null && !entry.IsMonsterHijack;
                    RestoreVoiceChat(entry.VoiceChat, playClick);
                    if (playClick && entry.VoiceChat != null)
                    {
                        PlayClickCue(entry.StaticPosition);
                    }
                    _voiceOverrides.RemoveAt(i);
                    continue;
                }

                // A walkie uses its fixed position. A hijack follows the enemy's center transform
                // every frame, falling back to the enemy's root transform.
                Vector3 pos = entry.StaticPosition;
                if (entry.IsMonsterHijack && entry.TargetEnemy != null)
                {
                    pos = entry.TargetEnemy.CenterTransform != null ? entry.TargetEnemy.CenterTransform.position : entry.TargetEnemy.transform.position;
                }

                var vc = entry.VoiceChat;
                // These overrides are issued again every frame with a 0.25 s duration, instead of
                // once for the whole entry.
                vc.OverridePositionActivate(pos, 0.25f);
                vc.VoiceTargetsAll(0.25f);
                vc.OverrideDisableEnemyInvestigate(0.25f);

                if (entry.Distort)
                {
                    vc.OverrideVoiceDistortion(0.25f);
                    vc.OverrideVolumeStutter(0.25f); // Add crackling stutter when transmission is distorted
                }

                // The mixer and distance settings are also applied again every frame while the
                // entry lives.
                ApplyLiveWorldMixer(vc, entry.Distort, entry.Range);
            }

            // Update Light Flickers
            for (int i = _lightFlickers.Count - 1; i >= 0; i--)
            {
                var entry = _lightFlickers[i];
                // When a flicker ends, the intensity goes back only if the light is still present
                // and on. A light that was turned off keeps whatever the game set.
                if (entry.Light == null || entry.Light.turnedOff || now >= entry.ExpiresAt)
                {
                    if (entry.Light != null && !entry.Light.turnedOff)
                    {
                        entry.Light.SetIntensity(entry.OriginalIntensity);
                    }
                    _lightFlickers.RemoveAt(i);
                    continue;
                }

                // Steps come every 0.05 to 0.14 s. There is a 45% chance of dimming to 2% to 22%
                // of the original intensity, otherwise it goes to 65% to 115%. For an original of
                // 2.0, a dim step lands between 0.04 and 0.44 and a bright step between 1.3 and
                // 2.3.
                if (now >= entry.NextStepAt)
                {
                    entry.NextStepAt = now + Random.Range(0.05f, 0.14f);
                    float multiplier = Random.value < 0.45f ? Random.Range(0.02f, 0.22f) : Random.Range(0.65f, 1.15f);
                    entry.Light.SetIntensity(entry.OriginalIntensity * multiplier);
                }
            }

            // Update Flashlight Pulses
            for (int i = _flashlightPulses.Count - 1; i >= 0; i--)
            {
                var entry = _flashlightPulses[i];
                if (entry.Avatar == null || now >= entry.ExpiresAt)
                {
                    _flashlightPulses.RemoveAt(i);
                    continue;
                }

                if (now >= entry.NextPulseAt)
                {
                    // After the first pulse, which HandleLightFlicker schedules at 0.45 s, pulses
                    // repeat every 0.48 s until ExpiresAt.
                    entry.NextPulseAt = now + 0.48f;
                    entry.Avatar.FlashlightFlicker(1.4f);
                }
            }

            // Update Delayed Sounds
            for (int i = _delayedSounds.Count - 1; i >= 0; i--)
            {
                var entry = _delayedSounds[i];
                // A due sound plays once. If it has no clips it is skipped silently, and the entry
                // is removed either way.
                if (now >= entry.PlayAt)
                {
                    if (entry.SourceSound != null && entry.SourceSound.Sounds != null && entry.SourceSound.Sounds.Length > 0)
                    {
                        entry.SourceSound.Play(entry.Position, entry.Volume, 1f, 1f, 1f);
                    }
                    _delayedSounds.RemoveAt(i);
                }
            }

            // Update TTS Restorations
            for (int i = _ttsRestores.Count - 1; i >= 0; i--)
            {
                var entry = _ttsRestores[i];
                if (entry.VoiceChat == null || now >= entry.RestoreAt)
                {
                    // The restore is skipped while a voice override is active again: that override
                    // keeps putting the TTS source on the world mixer each frame, and
                    // RestoreVoiceChat handles it when the override ends.
                    if (entry.VoiceChat != null && !HasActiveVoiceOverride(entry.VoiceChat, out _))
                    {
                        RestoreTtsMixerIfDead(entry.VoiceChat);
                    }
                    _ttsRestores.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs in the physics step because it applies torque to rigidbodies.
        /// </summary>
        public void FixedUpdateTick(float fixedDeltaTime)
        {
            float now = Time.time;
            for (int i = _cursedGrips.Count - 1; i >= 0; i--)
            {
                var entry = _cursedGrips[i];
                // A grip ends when the object or its body is gone, the object is dead, time runs
                // out, or no player is holding it any more.
                if (entry.Pgo == null || entry.Rb == null || entry.Pgo.dead || now >= entry.ExpiresAt || entry.Pgo.playerGrabbing == null || entry.Pgo.playerGrabbing.Count == 0)
                {
                    _cursedGrips.RemoveAt(i);
                    continue;
                }

                // WakeUp keeps a sleeping body responding to the torque.
                entry.Rb.WakeUp();
                // Three sine and cosine terms at different frequencies make an irregular angular
                // acceleration, with each component between -2.4 and 2.4. At now = 0 the vector is
                // (0, 2.4, 0).
                Vector3 jitter = new Vector3(Mathf.Sin(now * 41f), Mathf.Cos(now * 37f), Mathf.Sin(now * 29f)) * 2.4f;
                entry.Rb.AddTorque(jitter, ForceMode.Acceleration);
            }
        }

        private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
        {
            // Opcodes not listed here are ignored.
            switch (opCode)
            {
                case PoltergeistOpCode.VoiceHijackSync:
                    HandleVoiceHijackSync(args);
                    break;
                case PoltergeistOpCode.HauntedWalkieSync:
                    HandleHauntedWalkieSync(args);
                    break;
                case PoltergeistOpCode.PhantomFalseAlarmBroadcast:
                    HandlePhantomFalseAlarm(args);
                    break;
                case PoltergeistOpCode.LightFlickerBroadcast:
                    HandleLightFlicker(args);
                    break;
                case PoltergeistOpCode.CursedGripRequest:
                    // Only the master client, or a single-player game, carries out the grip; other
                    // clients drop the request.
                    if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                    {
                        ExecuteCursedGrip(args);
                    }
                    break;
                case PoltergeistOpCode.VentriloquismBroadcast:
                    HandleVentriloquism(args);
                    break;
            }
        }

        /// <summary>
        /// Expects actor int, enemy view ID int and duration float. A short array or a wrong type
        /// makes the message be ignored silently.
        /// </summary>
        private void HandleVoiceHijackSync(object[] args)
        {
            var cfg = Plugin.ConfigSettings;
            if (!cfg.EnableVoiceHooks.Value || !cfg.MonsterVoiceHijackEnabled.Value)
            {
                return;
            }

            if (args.Length < 3 || !(args[0] is int actor) || !(args[1] is int viewID) || !(args[2] is float duration)) return;

            var voiceChat = FindVoiceChatByActor(actor);
            var pv = PhotonView.Find(viewID);
            Enemy target = null;
            if (pv != null)
            {
                // The Enemy component may sit on the view's object or on one of its children.
                target = pv.GetComponent<Enemy>() ?? pv.GetComponentInChildren<Enemy>();
            }

            if (voiceChat == null || target == null)
            {
                return;
            }

            // Only one override exists per voice chat. The old entry is dropped without restoring
            // its mixer, and the new entry applies its own settings on the next tick.
            RemoveExistingVoiceOverride(voiceChat);

            // The hijack range is the configured range plus 8. The duration is clamped to 0.5 to 8
            // s, so a requested 12 becomes 8.
            _voiceOverrides.Add(new VoiceOverrideEntry
            {
                VoiceChat = voiceChat,
                GhostActorNr = actor,
                IsMonsterHijack = true,
                TargetEnemy = target,
                StaticPosition = target.transform.position,
                Distort = false,
                Range = cfg.MonsterVoiceHijackRange.Value + 8f,
                ExpiresAt = Time.time + Mathf.Clamp(duration, 0.5f, 8f)
            });
        }

        /// <summary>
        /// Expects actor int, x, y, z floats and duration float, the fixed point the voice will
        /// come from.
        /// </summary>
        private void HandleHauntedWalkieSync(object[] args)
        {
            var cfg = Plugin.ConfigSettings;
            if (!cfg.EnableVoiceHooks.Value || !cfg.HauntedWalkieEnabled.Value)
            {
                return;
            }

            if (args.Length < 5 ||
                !(args[0] is int actor) || !(args[1] is float x) || !(args[2] is float y) ||
                !(args[3] is float z) || !(args[4] is float duration))
            {
                return;
            }

            var voiceChat = FindVoiceChatByActor(actor);
            if (voiceChat == null) return;

            var staticPos = new Vector3(x, y, z);
            // The click cue plays at the walkie point before the override starts; the same cue
            // plays again when it ends.
            PlayClickCue(staticPos);
            RemoveExistingVoiceOverride(voiceChat);

            _voiceOverrides.Add(new VoiceOverrideEntry
            {
                VoiceChat = voiceChat,
                GhostActorNr = actor,
                IsMonsterHijack = false,
                TargetEnemy = null,
                StaticPosition = staticPos,
                Distort = cfg.HauntedWalkieDistortAudio.Value,
                Range = cfg.HauntedWalkieRange.Value,
                ExpiresAt = Time.time + Mathf.Clamp(duration, 0.5f, 6f)
            });
        }

        /// <summary>
        /// Expects x, y, z floats and a source-mode byte. Mode 0 stages footsteps, mode 1 plays a
        /// door sound, and any other value plays an ambience breaker clip.
        /// </summary>
        private void HandlePhantomFalseAlarm(object[] args)
        {
            if (args.Length < 4 ||
                !(args[0] is float x) || !(args[1] is float y) || !(args[2] is float z) ||
                !(args[3] is byte sourceMode))
            {
                return;
            }

            var pos = new Vector3(x, y, z);
            float now = Time.time;

            // Three footsteps are queued at 0, 0.34 and 0.68 s with volumes 0.55, 0.45 and 0.35,
            // each moved up to 0.25 m from the point. If the local player has no land sound, the
            // entries are still queued and then dropped at play time.
            if (sourceMode == 0)
            {
                Sound stepSound = PlayerAvatar.instance?.landSound;
                for (int i = 0; i < 3; i++)
                {
                    _delayedSounds.Add(new DelayedSoundEntry
                    {
                        Position = pos + Random.insideUnitSphere * 0.25f,
                        PlayAt = now + i * 0.34f,
                        SourceSound = stepSound,
                        Volume = 0.55f - i * 0.1f
                    });
                }
                return;
            }

            else if (sourceMode == 1)
            {
                // Searches the whole scene on every call and uses the first hinge whose open sound
                // has clips; otherwise it falls back to the land sound.
                var hinges = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
                Sound openSound = null;
                for (int i = 0; i < (hinges != null ? hinges.Length : 0); i++)
                {
                    var hingeAudio = hinges[i]?.hingeAudio;
                    if (hingeAudio != null && hingeAudio.Open != null && hingeAudio.Open.Sounds != null && hingeAudio.Open.Sounds.Length > 0)
                    {
                        openSound = hingeAudio.Open;
                        break;
                    }
                }

                Sound source = openSound ?? PlayerAvatar.instance?.landSound;
                if (source != null && source.Sounds != null && source.Sounds.Length > 0)
                {
                    source.Play(pos, 0.7f, 1f, 1f, 1f);
                }
            }
            else
            {
                var manager = AudioManager.instance;
                var breakerList = new List<LevelAmbienceBreaker>();

                // Collects every breaker with a clip across all level ambiences, then picks one at
                // random.
                if (manager != null && manager.levelAmbiences != null && manager.levelAmbiences.Count > 0)
                {
                    for (int i = 0; i < manager.levelAmbiences.Count; i++)
                    {
                        var ambience = manager.levelAmbiences[i];
                        if (ambience != null && ambience.breakers != null)
                        {
                            for (int b = 0; b < ambience.breakers.Count; b++)
                            {
                                if (ambience.breakers[b]?.sound != null)
                                {
                                    breakerList.Add(ambience.breakers[b]);
                                }
                            }
                        }
                    }
                }

                if (breakerList.Count > 0)
                {
                    var selected = breakerList[Random.Range(0, breakerList.Count)];
                    // The breaker's own volume is clamped to 0.35 to 0.9 and heard out to 24 m
                    // through a temporary source.
                    PlayDetachedClip3D(selected.sound, pos, Mathf.Clamp(selected.volume, 0.35f, 0.9f), 24f);
                }
                else
                {
                    Sound source = PlayerAvatar.instance?.landSound;
                    if (source != null && source.Sounds != null && source.Sounds.Length > 0)
                    {
                        source.Play(pos, 0.6f, 1f, 1f, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// Expects x, y, z floats, the avatar view ID int and duration float. An avatar ID of 0 or
        /// less skips the flashlight part.
        /// </summary>
        private void HandleLightFlicker(object[] args)
        {
            if (args.Length < 5 ||
                !(args[0] is float x) || !(args[1] is float y) || !(args[2] is float z) ||
                !(args[3] is int avatarViewID) || !(args[4] is float duration))
            {
                return;
            }

            Vector3 origin = new Vector3(x, y, z);
            float now = Time.time;

            if (avatarViewID > 0)
            {
                var pv = PhotonView.Find(avatarViewID);
                var avatar = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
                if (avatar != null)
                {
                    // One flicker happens at once, and UpdateTick continues pulsing from 0.45 s
                    // on.
                    avatar.FlashlightFlicker(1.5f);
                    _flashlightPulses.Add(new FlashlightPulseEntry
                    {
                        Avatar = avatar,
                        ExpiresAt = now + duration,
                        NextPulseAt = now + 0.45f
                    });
                }
            }

            var lm = LightManager.instance;
            if (lm == null) return;

            // The radius comes from each receiving client's own config and is compared squared; a
            // radius of 5 means a squared distance of 25 or less.
            float radius = Plugin.ConfigSettings.RoomLightFlickerRadius.Value;
            float radiusSq = radius * radius;

            if (lm.flickeringLights != null)
            {
                for (int i = 0; i < lm.flickeringLights.Count; i++)
                {
                    var pf = lm.flickeringLights[i];
                    if (pf != null && (pf.transform.position - origin).sqrMagnitude <= radiusSq)
                    {
                        // The game's own flickering lights burst for the full duration; these are
                        // not tracked here.
                        pf.BurstStart(duration, 0);
                    }
                }
            }

            if (lm.propLights != null)
            {
                int enrolled = 0;
                // At most six new prop lights join per message. Lights that are off, disabled, out
                // of range or already flickering do not count toward the six.
                for (int i = 0; i < lm.propLights.Count && enrolled < 6; i++)
                {
                    var pl = lm.propLights[i];
                    if (pl == null || pl.turnedOff || pl.lightComponent == null || !pl.lightComponent.enabled) continue;
                    if ((pl.transform.position - origin).sqrMagnitude > radiusSq) continue;
                    if (IsLightAlreadyFlickering(pl)) continue;

                    _lightFlickers.Add(new LightFlickerEntry
                    {
                        Light = pl,
                        OriginalIntensity = pl.originalIntensity > 0f ? pl.originalIntensity : pl.lightComponent.intensity,
                        ExpiresAt = now + duration,
                        NextStepAt = now
                    });
                    enrolled++;
                }
            }

            if (lm.lampFlickerSound != null && lm.lampFlickerSound.Sounds != null && lm.lampFlickerSound.Sounds.Length > 0)
            {
                lm.lampFlickerSound.Play(origin, 0.55f, 1f, 1f, 1f);
            }
        }

        /// <summary>
        /// Expects one int view ID. The object must be held by at least one player and be neither a
        /// player nor an enemy.
        /// </summary>
        private void ExecuteCursedGrip(object[] args)
        {
            if (args.Length < 1 || !(args[0] is int viewID)) return;

            var pv = PhotonView.Find(viewID);
            if (pv == null) return;

            var pgo = pv.GetComponent<PhysGrabObject>();
            if (pgo == null || pgo.rb == null || pgo.isPlayer || pgo.isEnemy || pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0) return;

            // The guardrail cooldown for the valuable is used up here. While the cooldown runs,
            // the request does nothing.
            if (!_guardrails.TryConsumeTargetCooldown(TargetCategory.Valuable, viewID, out _)) return;

            var cfg = Plugin.ConfigSettings;
            float duration = cfg.CursedGripDuration.Value;

            // Loot protection is applied for the same duration as the jitter.
            _guardrails.ApplySafeLootProtection(pgo, duration, true);

            _cursedGrips.Add(new CursedGripEntry
            {
                Pgo = pgo,
                Rb = pgo.rb,
                ExpiresAt = Time.time + duration
            });

            if (cfg.CursedGripAllowItemToggleClick.Value)
            {
                // Either component may be on the object or on a child. A missing ItemAttributes
                // still allows the toggle, because IsSafeToToggle accepts null.
                var toggle = pgo.GetComponent<ItemToggle>() ?? pgo.GetComponentInChildren<ItemToggle>();
                var attrs = pgo.GetComponent<ItemAttributes>() ?? pgo.GetComponentInChildren<ItemAttributes>();
                if (toggle != null && !toggle.disabled && IsSafeToToggle(attrs))
                {
                    // Flips the current toggle state.
                    toggle.ToggleItem(!toggle.toggleState, -1);
                }
            }
        }

        /// <summary>
        /// Plays a line through the actor's TTS voice at the dead head's position, falling back to
        /// the voice chat's own position when the head is not found.
        /// </summary>
        private void HandleVentriloquism(object[] args)
        {
            var cfg = Plugin.ConfigSettings;
            if (!cfg.EnableTtsHooks.Value || !cfg.DeadHeadVentriloquismEnabled.Value)
            {
                return;
            }

            if (args.Length < 3 || !(args[0] is int actor) || !(args[1] is int headViewID) || !(args[2] is string text)) return;

            var pv = PhotonView.Find(headViewID);
            var dHead = pv != null ? pv.GetComponent<PlayerDeathHead>() : null;

            // Looks the actor up first and falls back to the voice chat of the avatar linked to
            // the head.
            var vc = FindVoiceChatByActor(actor) ?? (dHead != null ? dHead.playerAvatar?.voiceChat : null);
            if (vc == null || vc.ttsVoice == null) return;

            Vector3 pos = dHead != null ? dHead.transform.position : vc.transform.position;
            // Both overrides last 3.5 s, and the restore is queued 0.1 s after they run out.
            vc.OverridePositionActivate(pos, 3.5f);
            vc.OverrideDisableEnemyInvestigate(3.5f);

            if (vc.ttsAudioSource != null && vc.mixerTTSSound != null)
            {
                vc.ttsAudioSource.outputAudioMixerGroup = vc.mixerTTSSound;
                vc.ttsAudioSource.spatialBlend = 1.0f;
            }

            // The line is spoken with the "en" language code.
            vc.ttsVoice.TTSSpeakNow(text, false, "en");
            _ttsRestores.Add(new TtsRestoreEntry { VoiceChat = vc, RestoreAt = Time.time + 3.6f });
        }

        /// <summary>
        /// Compares by reference, so each PropLight is enrolled at most once at a time.
        /// </summary>
        private bool IsLightAlreadyFlickering(PropLight pl)
        {
            for (int i = 0; i < _lightFlickers.Count; i++)
            {
                if (_lightFlickers[i].Light == pl) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every entry for vc without restoring mixers; the caller adds the replacement
        /// entry right after.
        /// </summary>
        private void RemoveExistingVoiceOverride(PlayerVoiceChat vc)
        {
            for (int i = _voiceOverrides.Count - 1; i >= 0; i--)
            {
                if (_voiceOverrides[i].VoiceChat == vc)
                {
                    _voiceOverrides.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Sends the live voice through the world microphone mixer, the distorted one when it is
        /// requested and exists. The maximum distance is at least 8, so a range of 5 becomes 8.
        /// </summary>
        private static void ApplyLiveWorldMixer(PlayerVoiceChat vc, bool distort, float range)
        {
            if (vc == null) return;

            if (vc.audioSource != null)
            {
                var mixer = distort && vc.mixerMicrophoneSoundDistorted != null ? vc.mixerMicrophoneSoundDistorted : vc.mixerMicrophoneSound;
                if (mixer != null)
                {
                    vc.audioSource.outputAudioMixerGroup = mixer;
                }
                vc.audioSource.spatialBlend = 1.0f;
                vc.audioSource.maxDistance = Mathf.Max(8f, range);
            }

            // TTS output also goes to the world TTS mixer with full 3D blending.
            if (vc.ttsAudioSource != null && vc.mixerTTSSound != null)
            {
                vc.ttsAudioSource.outputAudioMixerGroup = vc.mixerTTSSound;
                vc.ttsAudioSource.spatialBlend = 1.0f;
            }
        }

        /// <summary>
        /// cutOffMute adds a 0.45 s mute. The spectate mixers are put back only when the avatar is
        /// marked dead.
        /// </summary>
        private static void RestoreVoiceChat(PlayerVoiceChat vc, bool cutOffMute)
        {
            if (vc == null) return;
            if (cutOffMute)
            {
                vc.OverrideVolumeMute(0.45f);
            }

            RestoreTtsMixerIfDead(vc);
            if (vc.playerAvatar != null && vc.playerAvatar.deadSet && vc.audioSource != null && vc.mixerMicrophoneSpectate != null)
            {
                vc.audioSource.outputAudioMixerGroup = vc.mixerMicrophoneSpectate;
            }
        }

        private static void RestoreTtsMixerIfDead(PlayerVoiceChat vc)
        {
            if (vc != null && vc.playerAvatar != null && vc.playerAvatar.deadSet && vc.ttsAudioSource != null && vc.mixerTTSSpectate != null)
            {
                vc.ttsAudioSource.outputAudioMixerGroup = vc.mixerTTSSpectate;
            }
        }

        /// <summary>
        /// In single player it returns the local voice chat. In multiplayer it matches the actor
        /// against the view owner or the stored voice owner number, skips avatars without a voice
        /// chat, and returns null when nothing matches.
        /// </summary>
        private static PlayerVoiceChat FindVoiceChatByActor(int actorNr)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                return PlayerVoiceChat.instance ?? PlayerAvatar.instance?.voiceChat;
            }

            var gd = GameDirector.instance;
            if (gd != null && gd.PlayerList != null)
            {
                for (int i = 0; i < gd.PlayerList.Count; i++)
                {
                    var avatar = gd.PlayerList[i];
                    if (avatar == null) continue;
                    int owner = avatar.photonView != null ? avatar.photonView.OwnerActorNr : avatar.voiceChatOwnerActorNumber;
                    if (owner == actorNr || avatar.voiceChatOwnerActorNumber == actorNr)
                    {
                        if (avatar.voiceChat != null) return avatar.voiceChat;
                    }
                }
            }

            return null;
        }

        private static bool IsSafeToToggle(ItemAttributes attrs)
        {
            // Missing attributes allow the toggle; otherwise only tools, guns, drones, orbs and
            // carts may be toggled.
            if (attrs == null) return true;
            return attrs.itemType == SemiFunc.itemType.tool ||
                   attrs.itemType == SemiFunc.itemType.gun ||
                   attrs.itemType == SemiFunc.itemType.drone ||
                   attrs.itemType == SemiFunc.itemType.orb ||
                   attrs.itemType == SemiFunc.itemType.cart;
        }

        /// <summary>
        /// Uses the local player's death-head eye-flash sound as the click. It is silent if that
        /// sound is missing or has no clips.
        /// </summary>
        private static void PlayClickCue(Vector3 pos)
        {
            var dh = PlayerAvatar.instance?.playerDeathHead;
            var cue = dh?.eyeFlashPositiveSound;
            if (cue != null && cue.Sounds != null && cue.Sounds.Length > 0)
            {
                cue.Play(pos, 0.55f, 1f, 1f, 1f);
            }
        }

        /// <summary>
        /// Plays a clip from a throwaway object that is destroyed 0.15 s after the clip's length,
        /// with linear rolloff from 2 m to maxDist.
        /// </summary>
        private static void PlayDetachedClip3D(AudioClip clip, Vector3 pos, float volume, float maxDist)
        {
            if (clip == null) return;

            GameObject go = new GameObject("Poltergeist_TempAudio");
            go.transform.position = pos;

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 1.0f;
            src.minDistance = 2.0f;
            src.maxDistance = maxDist;
            src.rolloffMode = AudioRolloffMode.Linear;

            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
            {
                src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }

            src.Play();
            Object.Destroy(go, clip.length + 0.15f);
        }

        /// <summary>
        /// Splits on '|' and drops empty pieces, then picks one at random and trims it. "Hi| Help
        /// me " gives "Hi" or "Help me". A whitespace-only piece trims to empty, which callers
        /// treat as having no line.
        /// </summary>
        private static string PickRandomVentriloquismLine(string pipeSeparated)
        {
            if (string.IsNullOrWhiteSpace(pipeSeparated)) return string.Empty;
            string[] lines = pipeSeparated.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return string.Empty;
            return lines[Random.Range(0, lines.Length)].Trim();
        }

        /// <summary>
        /// One relocated voice. StaticPosition is the walkie point, or the enemy's position when
        /// the hijack begins.
        /// </summary>
        private sealed class VoiceOverrideEntry
        {
            public PlayerVoiceChat VoiceChat;
            public int GhostActorNr;
            public bool IsMonsterHijack;
            public Enemy TargetEnemy;
            public Vector3 StaticPosition;
            public bool Distort;
            public float Range;
            public float ExpiresAt;
        }

        /// <summary>
        /// OriginalIntensity is the value restored when the flicker ends; NextStepAt is when the
        /// next random intensity step is due.
        /// </summary>
        private sealed class LightFlickerEntry
        {
            public PropLight Light;
            public float OriginalIntensity;
            public float ExpiresAt;
            public float NextStepAt;
        }

        /// <summary>
        /// NextPulseAt is when the next flashlight flicker is due.
        /// </summary>
        private sealed class FlashlightPulseEntry
        {
            public PlayerAvatar Avatar;
            public float ExpiresAt;
            public float NextPulseAt;
        }

        /// <summary>
        /// PlayAt is the Time.time at which the sound plays once.
        /// </summary>
        private sealed class DelayedSoundEntry
        {
            public Vector3 Position;
            public float PlayAt;
            public Sound SourceSound;
            public float Volume;
        }

        /// <summary>
        /// The rigidbody is stored next to its object so the physics tick can apply torque without
        /// looking it up again.
        /// </summary>
        private sealed class CursedGripEntry
        {
            public PhysGrabObject Pgo;
            public Rigidbody Rb;
            public float ExpiresAt;
        }

        /// <summary>
        /// RestoreAt is when the TTS mixer may go back to spectate, if the player is dead and no
        /// override is active.
        /// </summary>
        private sealed class TtsRestoreEntry
        {
            public PlayerVoiceChat VoiceChat;
            public float RestoreAt;
        }
    }
}
