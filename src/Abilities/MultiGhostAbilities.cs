/*
 * Runs damage betting and séance notices among dead players. TryPlaceBet checks config and a local
 * cooldown, finds a living teammate by partial name, and sends the bet to the master. The master
 * keeps one bet per bettor actor. When OnLivingPlayerDamaged reports a hit on a betted target, it
 * broadcasts the winners and clears every bet. Each client then clears its HUD label and, if dead
 * and listed, refills ectoplasm. Handlers must be registered on the bus, and Reset clears bets,
 * damage dedupe and the cooldown.
 */
using System;
using System.Collections.Generic;
using PoltergeistProtocol.Config;
using PoltergeistProtocol.Core;
using PoltergeistProtocol.Networking;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PoltergeistProtocol.Abilities
{
    public sealed class MultiGhostAbilities
    {
        private readonly PoltergeistNetworkBus _net;
        private readonly EctoplasmManager _ectoplasm;
        private readonly GhostStateController _state;

        /// <summary>
        /// Unscaled-time stamp checked only on this client before sending a bet.
        /// </summary>
        private float _localBetCooldownReadyAt;

        // Master-side active bets keyed by bettor actor nr
        private sealed class ActiveBet
        {
            public int BettorActorNr;
            public string BettorName;
            public int TargetPlayerViewId;
            public string TargetPlayerName;
        }
        /// <summary>
        /// Keyed by actor number, so a new bet from the same bettor replaces that bettor's previous
        /// one.
        /// </summary>
        private readonly Dictionary<int, ActiveBet> _activeBets = new Dictionary<int, ActiveBet>();

        // Dedupe: last damage time per player (master)
        private readonly Dictionary<int, float> _recentDamageTimes = new Dictionary<int, float>();

        // Exposed for HUD
        public string LocalActiveBetLabel { get; private set; } = string.Empty;

        public MultiGhostAbilities(PoltergeistNetworkBus net, EctoplasmManager ectoplasm, GhostStateController state)
        {
            _net = net;
            _ectoplasm = ectoplasm;
            _state = state;
        }

        public void Reset()
        {
            _activeBets.Clear();
            _recentDamageTimes.Clear();
            _localBetCooldownReadyAt = 0f;
            LocalActiveBetLabel = string.Empty;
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
        /// Needs both the betting and TTS-hook settings. Example with a 30 second cooldown: a
        /// second attempt 17.7 seconds later toasts "Bet cooldown: 12.3s" and returns false.
        /// </summary>
        public bool TryPlaceBet(string targetQuery)
        {
            PoltergeistConfig cfg = Plugin.ConfigSettings;
            if (!cfg.BettingEnabled.Value || !cfg.EnableTtsHooks.Value)
            {
                return false;
            }

            float now = Time.unscaledTime;
            if (now < _localBetCooldownReadyAt)
            {
                _state.ShowToast($"Bet cooldown: {(_localBetCooldownReadyAt - now):0.0}s", 1.8f);
                return false;
            }

            PlayerAvatar target = FindLivingTargetByQuery(targetQuery);
            if (target == null || target.photonView == null)
            {
                _state.ShowToast("No living teammate matching '" + targetQuery + "'", 2.2f);
                return false;
            }

            // Single player yields actor 0, which the master accepts because the sender check
            // applies only in multiplayer.
            int bettorActor = GetLocalActorNumber();
            string bettorName = PlayerAvatar.instance != null ? SemiFunc.PlayerGetName(PlayerAvatar.instance) : "Ghost";
            if (string.IsNullOrEmpty(bettorName))
            {
                bettorName = "Ghost";
            }
            string targetName = SemiFunc.PlayerGetName(target);
            if (string.IsNullOrEmpty(targetName))
            {
                targetName = "Teammate";
            }

            // The cooldown and HUD label are set before the send, so they apply even if the master
            // later discards the bet. The label is cleared when any resolution broadcast arrives.
            _localBetCooldownReadyAt = now + cfg.BetCooldownSeconds.Value;
            LocalActiveBetLabel = "Bet: " + targetName;

            _net.SendToMaster(
                PoltergeistOpCode.BetPlacedSync,
                bettorActor,
                bettorName,
                target.photonView.ViewID,
                targetName);

            _state.ShowToast("Placed bet on " + targetName + " taking damage next!", 2.5f);
            _state.PlaySubtleCue(true);
            return true;
        }

        /// <summary>
        /// Resolves bets only on the master or in single player, and only while at least one bet is
        /// stored.
        /// </summary>
        public void OnLivingPlayerDamaged(PlayerAvatar victim)
        {
            PoltergeistConfig cfg = Plugin.ConfigSettings;
            if (!cfg.BettingEnabled.Value || victim == null || victim.photonView == null || victim.deadSet)
            {
                return;
            }
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                // Resolution is authoritative on the master.
                return;
            }
            if (_activeBets.Count == 0)
            {
                return;
            }

            int victimView = victim.photonView.ViewID;
            float t = Time.unscaledTime;
            // Hits on one victim within 0.35 s count once. The stamp updates only when a hit is
            // accepted, so hits at 5.00, 5.20 and 5.40 count at 5.00 and 5.40.
            if (_recentDamageTimes.TryGetValue(victimView, out float last) && (t - last) < 0.35f)
            {
                return;
            }
            _recentDamageTimes[victimView] = t;

            // Find betters who targeted this victim
            List<int> winners = new List<int>();
            List<string> winnerNames = new List<string>();
            foreach (KeyValuePair<int, ActiveBet> entry in _activeBets)
            {
                if (entry.Value.TargetPlayerViewId == victimView)
                {
                    winners.Add(entry.Value.BettorActorNr);
                    winnerNames.Add(entry.Value.BettorName);
                }
            }
            string victimName = SemiFunc.PlayerGetName(victim);
            if (string.IsNullOrEmpty(victimName))
            {
                victimName = "Teammate";
            }

            if (winners.Count > 0)
            {
                // Winners travel as comma-joined actor numbers, for example "2,5", alongside their
                // display names.
                string winnersJoined = string.Join(",", winners);
                string namesJoined = string.Join(", ", winnerNames);
                // A winning hit clears every bet, including those on other players. A hit on a
                // player nobody bet on leaves all bets in place.
                _activeBets.Clear();
                _net.SendToAll(PoltergeistOpCode.BetResolvedBroadcast, true, winnersJoined, namesJoined, victimName);
            }
        }

        private void HandleNetworkMessage(PoltergeistOpCode opCode, object[] args, int senderActor)
        {
            // Séance and resolution messages are handled on every client; placements are handled
            // only where bets are resolved.
            switch (opCode)
            {
                case PoltergeistOpCode.SeanceNotifyBroadcast:
                    HandleSeanceNotify(args);
                    break;

                case PoltergeistOpCode.BetPlacedSync:
                    if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                    {
                        HandleBetPlacedOnMaster(args, senderActor);
                    }
                    break;

                case PoltergeistOpCode.BetResolvedBroadcast:
                    HandleBetResolved(args);
                    break;
            }
        }

        private void HandleSeanceNotify(object[] args)
        {
            if (!_state.IsLocalPlayerDead)
            {
                return;
            }
            if (args.Length < 3)
            {
                return;
            }
            // args[0] is not read. args[1] and args[2] are the actor numbers of the two ghosts,
            // and only those two, while dead, see the toast.
            if (!(args[1] is int ghostA) || !(args[2] is int ghostB))
            {
                return;
            }
            int local = GetLocalActorNumber();
            if (local != ghostA && local != ghostB)
            {
                return;
            }
            _state.ShowToast($"SEANCE COMBO! x{Plugin.ConfigSettings.SeanceForceMultiplier.Value:0.0} Force", 2.2f);
            _state.PlaySubtleCue(true);
        }

        private void HandleBetPlacedOnMaster(object[] args, int senderActor)
        {
            if (args.Length < 4)
            {
                return;
            }
            if (!(args[0] is int bettorActor) || !(args[1] is string bettorName) || !(args[2] is int targetView))
            {
                return;
            }
            // In multiplayer the bet is dropped when the claimed bettor differs from the Photon
            // sender.
            if (SemiFunc.IsMultiplayer() && bettorActor != senderActor)
            {
                return;
            }
            string targetName = args[3] as string;
            if (targetName == null)
            {
                return;
            }

            // Overwrites any earlier bet by the same actor.
            _activeBets[bettorActor] = new ActiveBet
            {
                BettorActorNr = bettorActor,
                BettorName = bettorName,
                TargetPlayerViewId = targetView,
                TargetPlayerName = targetName
            };
        }

        private void HandleBetResolved(object[] args)
        {
            if (args.Length < 3)
            {
                return;
            }
            string winnersJoined = args[0] as string;
            string winnerNamesJoined = args[1] as string;
            string victimName = args[2] as string;
            if (winnersJoined == null || winnerNamesJoined == null || victimName == null)
            {
                return;
            }

            // Clear local betting pool display
            LocalActiveBetLabel = string.Empty;

            if (!_state.IsLocalPlayerDead)
            {
                return;
            }
            int local = GetLocalActorNumber();
            bool localWins = false;
            // Example: "2,5" with local actor 5 sets localWins. Empty pieces are skipped and
            // unparsable ones never match.
            string[] parts = winnersJoined.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (int.TryParse(part, out int actor) && actor == local)
                {
                    localWins = true;
                    break;
                }
            }

            if (localWins)
            {
                // The refill amount is the configured BetWinRefillPercent passed to
                // RefillFraction.
                _ectoplasm.RefillFraction(Plugin.ConfigSettings.BetWinRefillPercent.Value);
                _state.ShowToast("BET WON! " + victimName + " took a hit — Ectoplasm REFILLED!", 3.2f);
                _state.PlaySubtleCue(true);
            }
            else
            {
                _state.ShowToast("BETTING POOL: " + winnerNamesJoined + " called " + victimName + " taking damage!", 2.8f);
            }
        }

        /// <summary>
        /// Returns the first living, enabled player in PlayerList order whose name contains the
        /// trimmed query, ignoring case; "al" would match "Sal" if Sal is listed before Alice.
        /// Returns null for a blank query or a missing director.
        /// </summary>
        private static PlayerAvatar FindLivingTargetByQuery(string query)
        {
            GameDirector director = GameDirector.instance;
            if (director == null || director.PlayerList == null || string.IsNullOrWhiteSpace(query))
            {
                return null;
            }
            string needle = query.Trim();
            for (int i = 0; i < director.PlayerList.Count; i++)
            {
                PlayerAvatar candidate = director.PlayerList[i];
                if (candidate == null || candidate.deadSet || candidate.isDisabled)
                {
                    continue;
                }
                string name = SemiFunc.PlayerGetName(candidate);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                if (name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 in single player or when Photon has no local player.
        /// </summary>
        private static int GetLocalActorNumber()
        {
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.LocalPlayer == null)
            {
                return 0;
            }
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }
    }
}
