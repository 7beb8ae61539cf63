/*
 * Drives a scripted game session through key taps, waits and HUD reads to check the ghost's life
 * cycle: entering and leaving free-float, movement under the tether, anchor switching, round
 * reset, ectoplasm refill and max, ability cycling, casting refusals and HUD visibility. Each test
 * calls Start first, optionally with one config entry written as section/key = value, then feeds
 * commands to Run, whose return value is what the assertions read. Camera and Anchor sample live
 * positions, so every comparison uses tolerances rather than exact equality.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>Ghost state, tether and anchors, round reset, ectoplasm, ability selection and the HUD.</summary>
    public sealed class GhostTests : SessionTest
    {
        /// <summary>
        /// Re-read on each access, so a value captured into a local is a snapshot to compare
        /// against later.
        /// </summary>
        private static Vector3 Camera => SpectateCamera.instance.MainCamera.transform.position;

        /// <summary>
        /// The tether is measured from a point 1.15 units above the player's feet, so distances
        /// checked against the HUD's tether readout use this point rather than the player's origin.
        /// </summary>
        private static Vector3 Anchor(string player) => UnityLoop.Find(player).transform.position + Vector3.up * 1.15f;

        [Fact]
        public void FloatKeyEntersFreeFloatAtTheCameraAndLeavesIt()
        {
            Start();
            // While the local player is alive there is no HUD at all, even after pressing F.
            Assert.Equal("(no HUD)", Run("tap F", "hud"));
            Run("die");
            Vector3 before = Camera;
            // Dying alone shows the POLTERGEIST line at full 100/100; the GHOST line only appears
            // once F starts free-float.
            Assert.Contains("POLTERGEIST  |  Ectoplasm: 100/100", Run("hud"));
            Assert.Contains("GHOST  |  Anchor: Alice (3.1m/14m)", Run("tap F", "hud"));
            // Entering free-float must start exactly where the spectate camera already was, within
            // 0.01.
            Assert.True((Camera - before).magnitude < 0.01f);

            Run("view head", "wait 0.1");
            // While floating, the game's own head-view state must not move the camera; after F it
            // takes the camera again and moves it more than 1 unit.
            Assert.True((Camera - before).magnitude < 0.01f, "the game's head state moved the floating camera");
            Assert.Contains("Vanilla Spectate Restored", Run("tap F", "hud"));
            Assert.True((Camera - before).magnitude > 1f, "the game's head state did not take the camera back");
        }

        [Fact]
        public void StoppingSpectateEndsFreeFloat()
        {
            Start();
            Run("die", "tap F", "stopspectate");
            Assert.Equal("(no HUD)", Run("hud"));
            Assert.Null(SpectateCamera.instance);
        }

        [Fact]
        public void MovementSprintsAndStaysInsideTheTether()
        {
            Start();
            // Facing Bob fixes the heading, so W moves along one line and the distances below add
            // up.
            Run("die", "tap F", "face Bob");
            Vector3 start = Camera;
            Run("hold W", "wait 0.2");
            float walked = (Camera - start).magnitude;
            Run("hold LeftShift", "wait 0.2", "release LeftShift", "release W");
            float sprinted = (Camera - start).magnitude - walked;
            // 1.4 to 1.6 units in 0.2 s is about 7.5 units/s walking; 2.15 to 2.35 in the next 0.2
            // s is about 11.25 units/s, roughly 1.5 times faster while sprinting.
            Assert.InRange(walked, 1.4f, 1.6f);
            Assert.InRange(sprinted, 2.15f, 2.35f);

            // Four seconds backward would carry the ghost far past 14 m, so the HUD pinned at
            // 14.0m/14m and the measured 13.9 to 14.01 show movement is clamped at the tether
            // edge.
            Run("hold S", "wait 4", "release S");
            Assert.Contains("Anchor: Alice (14.0m/14m) (MAX TETHER)", Run("hud"));
            Assert.InRange((Camera - Anchor("Alice")).magnitude, 13.9f, 14.01f);
        }

        [Fact]
        public void AnchorKeyToggleAndSpectateSwitchMoveTheAnchorAndSnapTheGhost()
        {
            Start();
            // Backing away for 3 s before G lets the test see the distance reading change to the
            // head's 3.5m.
            Run("die", "tap F", "hold S", "wait 3", "release S", "tap G", "wait 0.1");
            Assert.Contains("Anchor: Severed Head (3.5m/14m)", Run("hud"));
            Assert.Contains("Anchor -> Severed Head", Run("hud"));

            // The second G toggles the anchor away from the head, and Mouse1 switches the
            // spectated player, which moves the anchor to Bob and pulls the ghost within 6.31 of
            // Bob's anchor point.
            Run("tap G", "tap Mouse1", "wait 0.1");
            Assert.Contains("Anchor: Bob (", Run("hud"));
            Assert.Contains("Switched spectate anchor", Run("hud"));
            Assert.True((Camera - Anchor("Bob")).magnitude <= 6.31f);
        }

        [Fact]
        public void LeavingTheOutroResetsTheRound()
        {
            Start();
            Aim("Vase", "Poltergeist Flick");
            Run("tap Mouse0");
            // The flick costs 15, leaving 85 of 100.
            Assert.Contains("Ectoplasm: 85 / 100", Run("hud"));
            Run("game outro", "wait 0.1");
            // The outro state removes the HUD; going back to main and waiting 2 s must restore
            // full ectoplasm.
            Assert.Equal("(no HUD)", Run("hud"));
            Run("game main", "wait 2");
            Assert.Contains("POLTERGEIST  |  Ectoplasm: 100/100", Run("hud"));

            // The vase's own 3 s cooldown was cleared with the round, so a second flick moves it.
            var vase = UnityLoop.Find("Vase").GetComponent<Rigidbody>();
            // The vase is still at rest before the second flick, so the velocity check after it
            // measures only the new push.
            Assert.True(vase.linearVelocity.magnitude < 0.01f);
            Run("tap F", "approach Vase", "tap Mouse0");
            Assert.True(vase.linearVelocity.magnitude > 1f);
        }

        [Fact]
        public void EctoplasmRefillsWhileDeadGrowsWithTheDeadAndCuesWhenFull()
        {
            Start();
            Aim("Vase", "Poltergeist Flick");
            Run("tap Mouse0");
            // 85 after the 15-cost flick, refilling at 7.5/s with one dead player.
            Assert.Contains("Ectoplasm: 85 / 100  (+7.5/s, 1 dead)", Run("hud"));
            Run("wait 1");
            // 85 + 7.5 × 1 = 92.5, which the HUD shows as 93.
            Assert.Contains("Ectoplasm: 93 / 100", Run("hud"));
            SoundLog.Played.Clear();
            Run("wait 1.1");
            // Another 1.1 s would reach about 100.75, so the value is capped at 100, and reaching
            // the cap plays the positive eye-flash sound.
            Assert.Contains("Ectoplasm: 100 / 100", Run("hud"));
            Assert.Contains(SoundLog.Played, s => s.Contains("head eye flash positive"));

            Run("die Bob", "wait 0.1");
            // A second death raises the max from 100 to 115 and the rate from 7.5/s to 10.0/s.
            Assert.Contains("/ 115  (+10.0/s, 2 dead)", Run("hud"));
        }

        [Fact]
        public void CycleKeysAndScrollWrapAroundOnlyTheEnabledAbilities()
        {
            // Door Slam / Hold is switched off, so it must be skipped when cycling.
            Start("06. Physics & Slapstick/DoorSlamHoldEnabled = false");
            Run("die", "tap F");
            // Q steps back and E steps forward; scroll -1 lands on Cart Tap / Brake and scroll 1
            // returns to Flick, so both directions step through the same list.
            Assert.Contains("[Support] Goosebump Boost (35)", Run("tap Q", "hud"));
            Assert.Contains("[Physics] Poltergeist Flick (15)", Run("tap E", "hud"));
            Assert.Contains("[Physics] Cart Tap / Brake (25)", Run("scroll -1", "hud"));
            Assert.Contains("[Physics] Poltergeist Flick (15)", Run("scroll 1", "hud"));
        }

        [Fact]
        public void CooldownAndCostRefuseACastAndTheHintFollowsTheAim()
        {
            Start();
            Aim("Door", "Poltergeist Flick");
            Assert.Contains("Door [Closed] (Shift=Hold)", Run("hud"));
            Run("face Vase", "tap Mouse0", "tap Mouse0");
            // Two quick casts at the vase: the second is refused, and both the ability tag and the
            // status show a cooldown between 1.0 and 2.9 s.
            Assert.Matches(@"\[CD [12]\.\ds\][\s\S]*Cooldown: [12]\.\ds", Run("hud"));
            Assert.Contains("Target: Valuable (Safe-Loot ON)", Run("hud"));

            Run("face Cart");
            Assert.Contains("C.A.R.T. (Shift=Brake)", Run("hud"));
            // Taps E at most 25 times until Static Jump-Start is selected, so the test does not
            // depend on where it sits in the list.
            for (int i = 0; i < 25 && !Run("hud").Contains("Static Jump-Start"); i++) Run("tap E");
            Run("face Tool");
            Assert.Contains("[LOW ECTO]", Run("hud"));
            // The tool's battery is at 10%, and the hint predicts the +10% the cast would add.
            Assert.Contains("Depleted Battery (10%) -> +10%", Run("hud"));
            Assert.Contains("Need 100 Ectoplasm", Run("tap Mouse0", "hud"));
            // The refused cast must leave the battery untouched at 10.
            Assert.Equal(10f, UnityLoop.Find("Tool").GetComponent<ItemBattery>().batteryLife);
        }

        [Fact]
        public void HudIsHiddenWhenSwitchedOff()
        {
            Start("01. General/ShowMinimalHud = false");
            Assert.Equal("(no HUD)", Run("die", "tap F", "hud"));
        }
    }
}
