/*
 * Each test drives one support ability through console commands: aim with the helper, press
 * Mouse0, then read the HUD text and the state of the affected objects. The last test instead
 * sends the boost request over the network to the living local player and checks how stamina adds
 * up.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>Emergency cushion, ghostly glint, static jump-start and goosebump boost.</summary>
    public sealed class SupportTests : SessionTest
    {
        [Fact]
        public void EmergencyCushionSlowsAFallingValuableAndItLandsUnbroken()
        {
            Start();
            var vase = Get<Rigidbody>("Vase");
            Aim("Vase", "Emergency Cushion");
            // Lifting the vase and waiting leaves it falling when the cushion fires, and facing it
            // again keeps it targeted after it has moved.
            Run("lift Vase 5", "wait 0.3", "face Vase");
            float falling = vase.linearVelocity.y;
            Run("tap Mouse0");
            Assert.Contains("Emergency Cushion!", Run("hud"));
            // Falling speed is negative, so falling*0.3 is the lower bound. At -4 the velocity
            // must end between -1.2 and -0.8, which is 20 to 30 percent of the fall speed.
            Assert.InRange(vase.linearVelocity.y, falling * 0.3f, falling * 0.2f);
            Assert.Equal(14f, vase.linearDamping);
            // The damping of 14 is gone within 1.3 s and returns to 0, and then the vase settles
            // at a height of 0.25 without being marked dead.
            Run("wait 1.3");
            Assert.Equal(0f, vase.linearDamping);
            Run("wait 2");
            Assert.Equal(0.25f, vase.position.y, 2);
            Assert.False(Get<PhysGrabObject>("Vase").dead);
        }

        [Fact]
        public void GhostlyGlintShowsTheCueAndAPulsingLightThatGoesAway()
        {
            Start();
            Aim("Medkit", "Ghostly Glint");
            Assert.Contains("Target: Valuable / Medkit (Ready to Glint)", Run("hud"));
            Run("tap Mouse0", "wait 0.1");
            Assert.Equal(Get<PhysGrabObject>("Medkit"), Assert.Single(UnityLoop.FindAll<ValuableDiscoverGraphic>()).target);
            var light = UnityLoop.Find("Medkit").transform.GetComponentInChildren<Light>();
            Assert.Equal(LightType.Point, light.type);
            Assert.True(light.intensity > 0.1f);
            Run("wait 1.5");
            // Faded to (1 - 1.6 / 2.5) of the 2.2 peak at most.
            Assert.InRange(light.intensity, 0f, 0.8f);
            Run("wait 1");
            // By 2.6 s after the tap, both the light and the discover graphic have been removed.
            Assert.Null(UnityLoop.Find("Medkit").transform.GetComponentInChildren<Light>());
            Assert.Empty(UnityLoop.FindAll<ValuableDiscoverGraphic>());
        }

        [Fact]
        public void StaticJumpStartChargesOnlyADepletedTool()
        {
            Start();
            var battery = Get<ItemBattery>("Tool");
            Aim("Tool", "Static Jump-Start");
            Run("tap Mouse0");
            Assert.Contains("Static Jump-Start!", Run("hud"));
            Assert.Equal(20f, battery.batteryLife);
            Assert.Equal(2, battery.currentBars);

            // Setting life and bars by hand makes the tool no longer depleted, so the second tap
            // finds no target and leaves the 50 untouched.
            battery.batteryLife = 50f;
            battery.currentBars = 3;
            Run("wait 30");
            Assert.Contains("Battery still has 50% (only depleted tools)", Run("hud"));
            Run("tap Mouse0");
            Assert.Contains("No valid target for Static Jump-Start", Run("hud"));
            Assert.Equal(50f, battery.batteryLife);
        }

        [Fact]
        public void GoosebumpBoostNeedsATeammateNearAndGivesStaminaOnTheirClient()
        {
            Start();
            Aim(null, "Goosebump Boost");
            Assert.Contains("Float within 1.8m of a living teammate", Run("hud"));
            Run("tap Mouse0");
            Assert.Contains("Move closer to a living teammate!", Run("hud"));
            // A boost with nobody in range costs no ectoplasm.
            Assert.Contains("Ectoplasm: 100 / 100", Run("hud"));

            Run("approach Alice", "hold W", "wait 0.2", "release W");
            Assert.Contains("Ready to boost: Alice (+18% stamina)", Run("hud"));
            // The log is cleared so that only the sound from this tap can match.
            SoundLog.Played.Clear();
            Run("tap Mouse0");
            Assert.Contains("Goosebump Boost -> Alice!", Run("hud"));
            Assert.Contains(SoundLog.Played, s => s.Contains("head eye flash positive at (4.00, 0.00, 2.00)"));
            Assert.Equal(40f, PlayerController.instance.EnergyCurrent);
        }

        [Fact]
        public void GoosebumpBoostFromAnotherGhostAddsStaminaToTheLivingLocalPlayerUpToFull()
        {
            Start();
            Run("hold LeftShift", "wait 2", "release LeftShift");
            Assert.Equal(20f, PlayerController.instance.EnergyCurrent, 1);
            Run("net 2 GoosebumpBoostRequest view:You");
            // Sprinting leaves 20. Each request adds 18 percent of the full 40, which is 7.2,
            // giving 27.2. Two more requests would reach 41.6, but the value stops at 40.
            Assert.Equal(27.2f, PlayerController.instance.EnergyCurrent, 1);
            Run("net 2 GoosebumpBoostRequest view:You", "net 2 GoosebumpBoostRequest view:You");
            Assert.Equal(40f, PlayerController.instance.EnergyCurrent);
        }
    }
}
