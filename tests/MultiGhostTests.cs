/*
 * Checks the multi-ghost features over a recorded Photon network: bets placed by chat and resolved
 * when the chosen teammate loses health, the Séance combo when two ghosts flick one target within
 * a window, and the event bus's code, payload layout and sender checks. Tests inject traffic with
 * net commands or PhotonNetwork.Deliver, and read what was sent from PhotonNetwork.Outbox. Chat
 * and Statue are read fresh on each use.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using StandIn;
using UnityEngine;
using Xunit;

namespace PoltergeistProtocol.Tests
{
    /// <summary>The betting pool, the Séance combo and the network bus over Photon.</summary>
    public sealed class MultiGhostTests : SessionTest
    {
        private static ChatManager Chat => ChatManager.instance;

        private static Rigidbody Statue => UnityLoop.Find("Statue").GetComponent<Rigidbody>();

        [Fact]
        public void ABetIsWonWhenThatPlayerIsHurtAndRefillsTheWinner()
        {
            Start();
            Aim("Vase", "Poltergeist Flick");
            // "ali" is a partial name and resolves to Alice.
            Run("tap Mouse0", "chat /bet ali", "wait 0.1");
            Assert.Contains("Bet: Alice  (chat: /bet <name>)", Run("hud"));
            Assert.Contains("Placed bet on Alice taking damage next!", Run("hud"));
            // The /bet command is consumed and never reaches the chat history.
            Assert.Empty(Chat.chatHistory);

            Run("hurt Bob 10");
            Assert.Contains("Bet: Alice", Run("hud"));
            // Bob being hurt does not settle a bet on Alice, so ectoplasm stays below full.
            Assert.DoesNotContain("Ectoplasm: 100 / 100", Run("hud"));
            Run("hurt Alice 10");
            Assert.Contains("BET WON! Alice took a hit — Ectoplasm REFILLED!", Run("hud"));
            Assert.Contains("Ectoplasm: 100 / 100", Run("hud"));
            // A won bet refills ectoplasm and clears the bet line.
            Assert.DoesNotContain("Bet:", Run("hud"));

            Run("chat /bet Bob");
            // Right after a win, a new bet is refused with a cooldown between 10.0 and 19.9 s; the
            // 16 s wait clears it.
            Assert.Matches(@"Bet cooldown: 1\d\.\ds", Run("hud"));
            Run("wait 16", "chat /bet Bob", "healthrpc Bob 95");
            Assert.Contains("Bet: Bob", Run("hud"));
            // A health update to 95 leaves the bet on Bob open, while one to 80 wins it.
            Run("healthrpc Bob 80");
            Assert.Contains("BET WON! Bob took a hit", Run("hud"));
        }

        [Fact]
        public void ABetOnNobodyIsRefusedAndWithBettingOffTheLineIsChat()
        {
            Start();
            Run("chat hello");
            // A plain chat line while alive goes to history; bets while dead with an empty name,
            // an unknown name or the local player's own name are each refused.
            Run("die", "chat /bet", "wait 0.1");
            Assert.Contains("No living teammate matching ''", Run("hud"));
            Run("chat /bet Zed");
            Assert.Contains("No living teammate matching 'Zed'", Run("hud"));
            Run("chat /bet You");
            Assert.Contains("No living teammate matching 'You'", Run("hud"));
            Assert.Equal(new[] { "You: hello" }, Chat.chatHistory);
            Session.Dispose();

            Start("10. Multi-Ghost Chaos/BettingEnabled = false");
            Run("die", "chat /bet Alice");
            // With betting off, /bet is not intercepted and goes out as ordinary chat.
            Assert.Equal(new[] { "You: /bet Alice" }, Chat.chatHistory);
        }

        [Fact]
        public void TwoGhostsOnOneTargetInsideTheWindowMultiplyTheForce()
        {
            Start();
            Run("multiplayer on");
            Aim("Statue", "Poltergeist Flick");
            Run("net 2 FlickRequest view:Statue 0.0 0.0 1.0");
            // One remote flick alone moves the statue at 0.15 to 0.2, the normal capped push for
            // mass 12.
            Assert.InRange(Statue.linearVelocity.magnitude, 0.15f, 0.2f);
            // The toss stops the statue so the local flick is measured from rest.
            Run("toss Statue 0 0 0", "tap Mouse0");
            // 6.5 × 2.1 over mass 12, with no mass damping for a combo.
            Assert.InRange(Statue.linearVelocity.magnitude, 1.1f, 1.2f);
            Assert.Contains("SEANCE COMBO! x2.1 Force", Run("hud"));
            // The combo is also sent to all receivers as an event whose first element is op code
            // 28.
            Assert.Contains(PhotonNetwork.Outbox, e => e.receivers == ReceiverGroup.All && ((object[])e.data)[0] is byte op && op == 28);

            // This time the remote flick is followed by about 3.3 s of waits before the local one,
            // and the velocity shows a plain flick with no combo.
            Run("wait 3.1", "toss Statue 0 0 0", "net 2 FlickRequest view:Statue 0.0 0.0 1.0", "wait 1.3", "toss Statue 0 0 0", "wait 2", "face Statue", "tap Mouse0");
            Assert.InRange(Statue.linearVelocity.magnitude, 0.15f, 0.2f);
        }

        [Fact]
        public void TheBusSendsOneEventCodeWithTheOpCodeFirstAndIgnoresOthers()
        {
            // The event code is taken from config, here 150.
            Start("01. General/PhotonEventCode = 150");
            Run("multiplayer on");
            Aim("Medkit", "Ghostly Glint");
            Run("tap Mouse0");
            var sent = Assert.Single(PhotonNetwork.Outbox);
            Assert.Equal(150, sent.code);
            // A single event carries the op code as a byte first, then the medkit's view ID and
            // 2.5, and the glint graphic appears once locally.
            Assert.Equal(new object[] { (byte)25, UnityLoop.Find("Medkit").GetComponent<PhotonView>().ViewID, 2.5f }, (object[])sent.data);
            Assert.Single(UnityLoop.FindAll<ValuableDiscoverGraphic>());

            // A bet handed in from actor 2 counts only under its own actor number.
            Run("net 3 BetPlacedSync 2 Ghost2 view:Alice Alice", "hurt Alice 5");
            // After Alice is hurt, no event with op 30 has been sent, the op the final assertion
            // shows for a resolved bet.
            Assert.DoesNotContain(PhotonNetwork.Outbox, e => ((object[])e.data)[0] is byte op && op == 30);
            int view = UnityLoop.Find("Alice").GetComponent<PhotonView>().ViewID;
            // Each of these three is ignored: a different event code, an op code sent as an int
            // instead of a byte, and a payload that is not an object array.
            PhotonNetwork.Deliver(new EventData { Code = 173, CustomData = new object[] { (byte)29, 2, "Ghost2", view, "Alice" }, Sender = 2 });
            PhotonNetwork.Deliver(new EventData { Code = 150, CustomData = new object[] { 29, 2, "Ghost2", view, "Alice" }, Sender = 2 });
            PhotonNetwork.Deliver(new EventData { Code = 150, CustomData = "not a payload", Sender = 2 });
            Run("wait 0.5", "hurt Alice 5");
            Assert.DoesNotContain(PhotonNetwork.Outbox, e => ((object[])e.data)[0] is byte op && op == 30);
            // Sent by actor 2 itself, the bet counts, and hurting Alice sends op 30 with the actor
            // number as the string "2", the ghost name and the target.
            Run("net 2 BetPlacedSync 2 Ghost2 view:Alice Alice", "wait 0.5", "hurt Alice 5");
            var resolved = PhotonNetwork.Outbox.Last();
            Assert.Equal(new object[] { (byte)30, "2", "Ghost2", "Alice" }, (object[])resolved.data);
        }
    }
}
