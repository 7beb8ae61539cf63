/*
 * Checks the haunting abilities cast from the ghost: light flicker on lamps and a teammate's
 * flashlight, a false-alarm sound, cursed grip on held items, speech from the severed head, the
 * distorted walkie, speech from a monster, and the config switch that turns the voice abilities
 * off. Each test starts a session, aims or taps to cast, and then reads component fields, the
 * sound log or the voice chat's audio source. Voice reaches the shared PlayerVoiceChat, whose
 * position and mixer group show where the voice plays and how it is filtered.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>Light flicker, false alarm, cursed grip, ventriloquism, walkie, voice hijack and the voice hooks.</summary>
    public sealed class HauntTests : SessionTest
    {
        private static PlayerVoiceChat Voice => PlayerVoiceChat.instance;

        [Fact]
        public void RoomLightFlickerStuttersNearbyLampsAndTheAimedTeammatesFlashlight()
        {
            Start();
            Aim("Alice", "Room Light Flicker");
            Run("tap Mouse0", "wait 0.3");
            // Lamp1 and FlickerLamp are near the aim point and are disturbed; Lamp2 stays at its
            // normal 1.2, so the flicker has a limited radius.
            Assert.NotEqual(1.2f, Get<Light>("Lamp1").intensity);
            Assert.True(Get<FlickeringLight>("FlickerLamp").burstTimer > 0f);
            Assert.Equal(1.2f, Get<Light>("Lamp2").intensity);
            Assert.True(Get<PlayerAvatar>("Alice").flashlightFlickers >= 1);
            // After 1.6 s more, Lamp1 is back at 1.2 while Alice's flashlight has flickered at
            // least three times.
            Run("wait 1.6");
            Assert.Equal(1.2f, Get<Light>("Lamp1").intensity);
            Assert.True(Get<PlayerAvatar>("Alice").flashlightFlickers >= 3);
        }

        [Fact]
        public void PhantomFalseAlarmPlaysOneOfItsSoundsAtTheAimPoint()
        {
            Start();
            Aim("Door", "Phantom False Alarm");
            SoundLog.Played.Clear();
            Run("tap Mouse0", "wait 1");
            // The sound log must hold one of the three possible sounds, and the HUD names the
            // matching variant.
            Assert.Contains(SoundLog.Played, s => s.Contains("player land") || s.Contains("door open") || s.Contains("ambience sting"));
            Assert.Matches("Phantom (Footsteps|Door Creak|Spook)!", Run("hud"));
        }

        [Fact]
        public void CursedGripJerksAHeldItemAndClicksItsToggleButRefusesAnUnheldOne()
        {
            Start();
            Aim("Tool", "Cursed Grip");
            // Before anyone holds the tool, the aim hint already explains why the cast will fail,
            // and tapping confirms the refusal.
            Assert.Contains("Item is not currently held", Run("hud"));
            Run("tap Mouse0");
            Assert.Contains("No valid target for Cursed Grip", Run("hud"));

            // Approaching after Alice grabs the tool puts it back under the aim so the cast
            // reaches it.
            Run("grab Alice Tool", "approach Tool", "tap Mouse0", "wait 0.5");
            Assert.Contains("Cursed Grip!", Run("hud"));
            // A successful grip flips the toggle on, spins the item and protects it from breaking.
            Assert.True(Get<ItemToggle>("Tool").toggleState);
            Assert.True(Get<Rigidbody>("Tool").angularVelocity.magnitude > 0.01f);
            Assert.True(Get<PhysGrabObject>("Tool").indestructibleTimer > 0f);
        }

        [Fact]
        public void HeadVentriloquismSpeaksALineWhenCastAndWhenTheHeadIsHandled()
        {
            Start();
            // Takes the line list from the written config file: Substring(21) drops the
            // 21-character "VentriloquismLines = " prefix, and '|' separates the lines.
            var lines = File.ReadAllLines(ConfigFile).Single(l => l.StartsWith("VentriloquismLines = ")).Substring(21).Split('|');
            Aim(null, "Head Ventriloquism");
            Run("tap Mouse0");
            Assert.Contains("Head Spoke!", Run("hud"));
            Assert.Contains(Voice.ttsVoice.lastSpoken, lines);
            // The voice source is moved onto the head, so the spoken line comes from there.
            Assert.Equal(UnityLoop.Find("YouHead").transform.position, Voice.transform.position);

            SoundLog.Played.Clear();
            Run("grab Alice YouHead", "drop Alice YouHead", "hit YouHead");
            // Grabbing, dropping and hitting the head within a short span produces only one TTS
            // line.
            Assert.Single(SoundLog.Played, s => s.Contains("TTS"));
            Run("wait 8", "hit YouHead");
            // After 8 s a new hit speaks again, for two lines in total.
            Assert.Equal(2, SoundLog.Played.Count(s => s.Contains("TTS")));
        }

        [Fact]
        public void HauntedWalkieDistortsTheVoiceForItsDurationAndTheMixerToggleKeepsIt()
        {
            Start();
            Run("die", "tap F", "tap V", "wait 0.1");
            Assert.Contains("Haunted Walkie LIVE (2.5s)!", Run("hud"));
            // V casts the walkie without aiming; for its 2.5 s the voice uses the distorted mixer
            // group and plays from the ghost camera.
            Assert.Equal("Microphone Distorted", Voice.audioSource.outputAudioMixerGroup.name);
            Assert.Equal(SpectateCamera.instance.MainCamera.transform.position, Voice.transform.position);
            Run("mixer");
            // The mixer command must not overwrite the distortion while the walkie is live.
            Assert.Equal("Microphone Distorted", Voice.audioSource.outputAudioMixerGroup.name);
            Run("wait 2.5");
            // When the 2.5 s ends, the normal spectate mixer group returns.
            Assert.Equal("Microphone Spectate", Voice.audioSource.outputAudioMixerGroup.name);

            Aim(null, "Haunted Walkie");
            // The 10 s wait lets the walkie's cooldown pass before it is cast from the ability
            // wheel.
            Run("wait 10", "tap Mouse0", "wait 0.1");
            Assert.Equal("Microphone Distorted", Voice.audioSource.outputAudioMixerGroup.name);
        }

        [Fact]
        public void MonsterVoiceHijackSpeaksFromTheAimedMonsterThenRestores()
        {
            Start();
            Aim("Gnome", "Monster Voice Hijack");
            Run("face Lamp2", "tap Mouse0");
            // Aiming at a lamp instead of a monster is refused with a message.
            Assert.Contains("No monster targeted", Run("hud"));

            Run("face Gnome", "tap Mouse0", "wait 0.1");
            Assert.Contains("Voice Hijacked (3.0s)!", Run("hud"));
            Assert.Equal(Get<Enemy>("Gnome").CenterTransform.position, Voice.transform.position);
            Run("walk Gnome 6 4", "wait 0.5");
            // The voice follows the monster as it moves, within 0.1.
            Assert.True((Get<Enemy>("Gnome").CenterTransform.position - Voice.transform.position).magnitude < 0.1f, "the voice did not follow the monster");
            Run("wait 2.8");
            Assert.NotEqual(Get<Enemy>("Gnome").CenterTransform.position, Voice.transform.position);
            // After the 3 s hijack the voice leaves the monster and gets its normal mixer group
            // back.
            Assert.Equal("Microphone Spectate", Voice.audioSource.outputAudioMixerGroup.name);
        }

        [Fact]
        public void VoiceAbilitiesAreNotOfferedWithVoiceHooksOff()
        {
            Start("11. Compatibility/EnableVoiceHooks = false");
            Run("die", "tap F");
            // Twenty E taps with their HUD text cover the whole ability list several times, so a
            // missing entry means it was never offered.
            var offered = Enumerable.Range(0, 20).Select(_ => Run("tap E", "hud")).ToList();
            Assert.DoesNotContain(offered, h => h.Contains("Haunted Walkie") || h.Contains("Monster Voice Hijack"));
            Assert.Contains(offered, h => h.Contains("Head Ventriloquism"));
            Run("tap V", "wait 0.1");
            // V does nothing either, since the mixer group is still the normal spectate one.
            Assert.Equal("Microphone Spectate", Voice.audioSource.outputAudioMixerGroup.name);
        }
    }
}
