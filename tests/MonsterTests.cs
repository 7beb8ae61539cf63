/*
 * Checks the monster-affecting abilities: the decoy's radius and pathing, the boop's shove, chase
 * break and per-target immunity, the tripwire's one-time trip for light monsters only, and the
 * cold spot's slowing of monsters and, when set, the living player. Tests move monsters with walk,
 * chase and toss commands, then read their state objects, navigation speed and rigidbody velocity.
 * Monster looks up the Enemy component by name on each call.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>Acoustic decoy, spectral boop, tiny tripwire and cold spot, cast from the ghost.</summary>
    public sealed class MonsterTests : SessionTest
    {
        private static Enemy Monster(string name) => UnityLoop.Find(name).GetComponent<Enemy>();

        [Fact]
        public void AcousticDecoyDrawsOnlyTheMonstersWithinItsRadius()
        {
            Start();
            Aim("Door", "Acoustic Decoy");
            Run("tap Mouse0");
            Assert.Contains("Acoustic Decoy Pinged!", Run("hud"));
            // Gnome and Brute are inside the decoy radius and start investigating; Hunter is
            // outside and does not.
            Assert.True(Monster("Gnome").StateInvestigate.active);
            Assert.True(Monster("Brute").StateInvestigate.active);
            Assert.False(Monster("Hunter").StateInvestigate.active);
            Vector3 knock = Monster("Gnome").StateInvestigate.onInvestigateTriggeredPosition;
            Run("wait 4");
            // The gnome walks to the knock point, compared on the ground plane with y set to 0.
            Assert.True((Monster("Gnome").transform.position - new Vector3(knock.x, 0f, knock.z)).magnitude < 0.1f);
        }

        [Fact]
        public void SpectralBoopShovesBreaksTheChaseAndTheTargetIsThenImmune()
        {
            Start();
            var gnome = Monster("Gnome");
            Aim("Gnome", "Spectral Boop");
            Run("chase Gnome Bob", "tap Mouse0");
            Assert.Contains("Spectral Boop!", Run("hud"));
            // The boop clears the chase target and pushes the gnome at 2.2 to 2.3 units/s.
            Assert.Null(gnome.chaseTarget);
            Assert.InRange(gnome.Rigidbody.rb.linearVelocity.magnitude, 2.2f, 2.3f);

            // The boop sent the gnome to investigate the ghost's spot: the ghost backs off to aim again.
            Run("wait 10.1", "toss Gnome 0 0 0", "hold S", "wait 0.5", "release S", "face Gnome", "chase Gnome Bob", "tap Mouse0");
            Assert.Contains("Spectral Boop!", Run("hud"));
            // The second boop lands but keeps the chase and adds no velocity, because the gnome is
            // still immune.
            Assert.NotNull(gnome.chaseTarget);
            Assert.Equal(0f, gnome.Rigidbody.rb.linearVelocity.magnitude);

            // The brute is a new target, so it is not immune.
            Run("wait 10.1", "approach Brute", "tap Mouse0");
            // Heavy: 4.5 × 0.45 over mass 30.
            Assert.InRange(Monster("Brute").Rigidbody.rb.linearVelocity.magnitude, 0.06f, 0.07f);
        }

        [Fact]
        public void TinyTripwireTripsALightMonsterOnceAndAHeavyOneWalksThrough()
        {
            Start();
            var gnome = Monster("Gnome");
            var brute = Monster("Brute");
            // Both monsters start north at z 6 and the wire is placed before they walk south to z
            // 2 across it.
            Run("walk Gnome -2 6", "walk Brute -1 6", "wait 3");
            Aim("Vase", "Tiny Tripwire");
            Run("tap Mouse0", "walk Gnome -2 2", "walk Brute -1 2");
            Assert.Contains("Tiny Tripwire Set!", Run("hud"));
            // Polls in 0.02 s steps, up to 1 s, for the stun to start, since the exact moment the
            // gnome crosses the wire varies.
            for (int i = 0; i < 50 && gnome.StateStunned.stunTimer <= 0f; i++) Run("wait 0.02");
            Assert.True(gnome.StateStunned.stunTimer > 0f);
            // The trip stuns the gnome and also launches it upward at more than 1 unit/s.
            Assert.True(gnome.Rigidbody.rb.linearVelocity.y > 1f);

            Run("wait 1.2", "walk Gnome -2 6", "wait 0.7");
            // Walking back north across the same wire, the gnome passes with no new stun, so the
            // wire trips once.
            Assert.True(gnome.transform.position.z > 4.7f, "the gnome did not cross back while the wire was up: " + gnome.transform.position);
            Assert.True(gnome.StateStunned.stunTimer <= 0f);
            // The heavy brute reached z below 3 without ever being stunned.
            Assert.True(brute.transform.position.z < 3f, "the brute did not walk through the wire");
            Assert.True(brute.StateStunned.stunTimer <= 0f);
        }

        [Fact]
        public void ColdSpotSlowsMonstersInsideItUntilTheyLeaveOrItEnds()
        {
            Start();
            var gnome = Monster("Gnome");
            Aim("Gnome", "Cold Spot Slow");
            Run("tap Mouse0", "wait 0.2");
            Assert.Contains("Cold Spot Chilled!", Run("hud"));
            // The gnome is slowed to 3 × 0.82 = 2.46; the brute, outside the spot, stays at 3.
            Assert.Equal(3f * 0.82f, gnome.NavMeshAgent.Speed, 3);
            Assert.Equal(3f, Monster("Brute").NavMeshAgent.Speed);
            Run("walk Gnome 6 20", "wait 2.5");
            // Once the gnome has left the spot, its speed returns to 3.
            Assert.Equal(3f, gnome.NavMeshAgent.Speed);
        }

        [Fact]
        public void ColdSpotSlowsTheLivingLocalPlayerOnlyWhenSetTo()
        {
            Start();
            // A cold spot request from actor 2 at the origin leaves the living local player at
            // normal speed under default config.
            Run("net 2 ColdSpotRequest 0.0 0.0 0.0", "wait 0.2");
            Assert.Equal(1f, PlayerController.instance.speedMultiplier);
            // Disposing the session first lets the second Start run under a different config.
            Session.Dispose();

            Start("08. Monster Shenanigans/ColdSpotAffectLivingPlayers = true");
            Run("net 2 ColdSpotRequest 0.0 0.0 0.0", "wait 0.2");
            // With the option on, the living player is slowed to 0.82 and is back at 1 after 3.5 s
            // more.
            Assert.Equal(0.82f, PlayerController.instance.speedMultiplier, 3);
            Run("wait 3.5");
            Assert.Equal(1f, PlayerController.instance.speedMultiplier);
        }
    }
}
