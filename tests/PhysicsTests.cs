/*
 * Checks the physics abilities: flick force and mass caps, safe-loot break protection and
 * per-target cooldown, door slam and hold, cart tap and brake, rattle timing and head wiggle from
 * its hotkey and the ability wheel. Each test aims at a named object, casts with Mouse0 and reads
 * the object's rigidbody, hinge or cart state, or the sound log. Waits of 2.1 s or more between
 * casts let the shared cooldown pass, so later casts are not refused for that reason.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>Flick, door, cart, rattle, head wiggle and safe-loot protection, cast from the ghost.</summary>
    public sealed class PhysicsTests : SessionTest
    {
        [Fact]
        public void FlickPushesWithinTheForceAndMassCapsAndProtects()
        {
            Start();
            Aim("Chair", "Poltergeist Flick");
            Run("tap Mouse0");
            var chair = Get<Rigidbody>("Chair");
            // min(MaxFlickForce 6.5, 4.5 * sqrt(2)) over mass 2, in a direction lifted by 0.15.
            Assert.InRange(chair.linearVelocity.magnitude, 3.0f, 3.2f);
            // The flick also sets a break-protection timer on the chair.
            Assert.True(Get<PhysGrabObject>("Chair").indestructibleTimer > 0f);

            Run("wait 2.1", "face Statue", "tap Mouse0");
            // Mass 12 is over the 8 cap: the push is scaled down to 0.35.
            Assert.InRange(Get<Rigidbody>("Statue").linearVelocity.magnitude, 0.15f, 0.2f);
        }

        [Fact]
        public void SafeLootSkipsAnUnforcedBreakAndTargetCooldownRefusesASecondHit()
        {
            Start();
            Aim("Vase", "Poltergeist Flick");
            Run("tap Mouse0");
            // The flicked vase is protected, while the untouched chair breaks normally.
            Assert.Equal("Vase did not break", Run("break Vase"));
            Assert.Equal("Chair broke", Run("break Chair"));

            // After the shared 2 s cooldown, the vase's own 3 s target cooldown still refuses a
            // flick at 2.1 s, and by 4.2 s it allows one.
            Run("wait 2.1", "face Vase", "tap Mouse0", "wait 0.02");
            Assert.True(Get<Rigidbody>("Vase").linearVelocity.magnitude < 0.01f, "the vase's 3 s target cooldown let a second flick through");
            Run("wait 2.1", "face Vase", "tap Mouse0", "wait 0.02");
            Assert.True(Get<Rigidbody>("Vase").linearVelocity.magnitude > 1f);

            Run("wait 2.5");
            Assert.Equal("Vase did not break", Run("break Vase"));
            // Protection lasts a little while after the last flick: not yet broken after 2.5 s,
            // broken after 1 s more.
            Assert.Equal("Vase broke", Run("wait 1", "break Vase"));
        }

        [Fact]
        public void DoorSlamTogglesHoldKeepsItAndABrokenDoorIsRefused()
        {
            Start();
            var hinge = Get<PhysGrabHinge>("Door");
            Aim("Door", "Door Slam / Hold");
            // The first cast swings the door open; a second cast after 5 s closes it with a slam.
            Run("tap Mouse0", "wait 0.5");
            Assert.False(hinge.closed);
            Run("wait 5", "tap Mouse0", "wait 0.1");
            Assert.True(hinge.closed);
            Assert.Contains("Door Slam!", Run("hud"));

            // Shift turns the cast into a hold: a spin of 3 on the hinge leaves it near closed,
            // between -1 and 3 degrees.
            Run("wait 5", "hold LeftShift", "tap Mouse0", "release LeftShift");
            Assert.Contains("Ghost Hold!", Run("hud"));
            Get<Rigidbody>("Door").angularVelocity = Vector3.up * 3f;
            Run("wait 0.5");
            Assert.InRange(hinge.OpenAngle, -1f, 3f);
            Run("wait 2");
            Get<Rigidbody>("Door").angularVelocity = Vector3.up * 3f;
            Run("wait 0.5");
            // About 2.5 s later the same spin opens the door past 20 degrees, so the hold has
            // ended.
            Assert.True(hinge.OpenAngle > 20f, "the hold did not end");

            // A broken door is no longer a valid target.
            Run("break Door", "wait 3", "tap Mouse0");
            Assert.Contains("No valid target for Door Slam / Hold", Run("hud"));
        }

        [Fact]
        public void CartTapMovesAStillCartBrakeStopsARollingOneAndAHeldCartIsRefused()
        {
            Start();
            var cart = Get<Rigidbody>("Cart");
            Aim("Cart", "Cart Tap / Brake");
            Run("tap Mouse0");
            Assert.Contains("Cart Tap!", Run("hud"));
            Assert.True(cart.linearVelocity.magnitude > 0.5f);

            // After 4 s, the cart is tossed forward at 3 so it is rolling; casting then brakes
            // instead of tapping.
            Run("wait 4", "toss Cart 0 0 3");
            Run("tap Mouse0", "wait 0.1");
            Assert.Contains("C.A.R.T. Emergency Brake!", Run("hud"));
            Assert.Equal(PhysGrabCart.State.Locked, Get<PhysGrabCart>("Cart").currentState);
            Assert.True(cart.linearVelocity.magnitude < 0.01f);
            // The brake locks the cart, stops it and sets linear damping to 25; the medkit is also
            // protected.
            Assert.Equal(25f, cart.linearDamping);
            Assert.True(Get<PhysGrabObject>("Medkit").indestructibleTimer > 0f);

            Run("wait 4", "grab Alice Cart", "tap Mouse0");
            Assert.Contains("No valid target for Cart Tap / Brake", Run("hud"));
            // A cart held by a teammate is refused, and the aim hint says why.
            Assert.Contains("C.A.R.T. (Held by teammate)", Run("hud"));
        }

        [Fact]
        public void RattleShakesInPlaceOverItsDurationAndProtects()
        {
            Start();
            Aim("Vase", "Cursed Rattle");
            SoundLog.Played.Clear();
            Run("tap Mouse0", "wait 1");
            var vase = Get<Rigidbody>("Vase");
            Assert.True(vase.angularVelocity.magnitude > 0.01f);
            // The vase shakes in place, within 0.2 of its starting spot.
            Assert.True((vase.position - new Vector3(-2f, 0.25f, 4f)).magnitude < 0.2f);
            Assert.True(Get<PhysGrabObject>("Vase").indestructibleTimer > 0f);
            Assert.Equal(4, SoundLog.Played.FindAll(s => s.Contains("impact light")).Count);
            Run("wait 0.6");
            int rattles = SoundLog.Played.FindAll(s => s.Contains("impact light")).Count;
            Run("wait 1");
            // Four rattle sounds in the first second, 5 to 6 by 1.6 s, and none after that, so the
            // rattle has stopped.
            Assert.InRange(rattles, 5, 6);
            Assert.Equal(rattles, SoundLog.Played.FindAll(s => s.Contains("impact light")).Count);
        }

        [Fact]
        public void HeadWiggleHopsTheHeadFromItsHotkeyAndFromTheAbility()
        {
            Start();
            Run("die", "wait 0.1");
            var head = UnityLoop.Find("YouHead").transform;
            Run("tap H", "wait 0.1");
            // H works right after dying, without entering free-float, and lifts the head above
            // 0.4.
            Assert.True(head.position.y > 0.4f);
            Assert.Contains("Head Wiggle & Honk!", Run("hud"));
            // Tapping H 0.1 s later reports 3.4 s left, a 3.5 s cooldown; the 3.5 s wait below
            // clears it.
            Assert.Contains("Head Wiggle CD: 3.4s", Run("tap H", "hud"));

            Aim(null, "Head Wiggle & Honk");
            // Aiming with no target object selects the local player's own head.
            Assert.Contains("Target: Your Severed Head", Run("hud"));
            Run("wait 3.5", "tap Mouse0", "wait 0.1");
            Assert.True(head.position.y > 0.4f);
        }

        [Fact]
        public void HeadWiggleNeedsEnoughEctoplasm()
        {
            Start("06. Physics & Slapstick/HeadWiggleHonkCost = 100");
            Aim("Vase", "Poltergeist Flick");
            // The flick leaves 85, under the configured cost of 100, so H is refused.
            Run("tap Mouse0", "tap H");
            Assert.Contains("Need 100 Ectoplasm", Run("hud"));
            // The head stays at its resting height of about 0.2.
            Assert.InRange(UnityLoop.Find("YouHead").transform.position.y, 0.19f, 0.21f);
        }
    }
}
