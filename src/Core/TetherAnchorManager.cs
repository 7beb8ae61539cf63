/*
 * Keeps track of which anchor the ghost is tied to: the local player's death head or one living
 * teammate. It also works out where that anchor is and moves the ghost toward a wanted position
 * while keeping it inside the tether sphere. The anchor state is a head flag and a teammate
 * reference, and the head flag takes priority whenever the head exists. Reset and
 * SyncInitialAnchor choose the starting anchor. CycleNextAnchor and OnSpectateTargetSwitched
 * change the anchor and raise PendingSnapToAnchor, which stays set until ClearSnapFlag is called.
 * TryGetAnchor provides the anchor position that MoveAndClamp needs, and it rewrites the state to
 * whichever fallback it lands on.
 */
using PoltergeistProtocol.Config;
using System.Collections.Generic;
using UnityEngine;

namespace PoltergeistProtocol.Core
{
    public sealed class TetherAnchorManager
    {
        private bool _anchoredToHead;
        private PlayerAvatar _activeTeammate;
        /// <summary>
        /// One buffer is reused by every sphere cast, so results beyond 16 hits in a single cast
        /// are dropped.
        /// </summary>
        private readonly RaycastHit[] _sphereHits = new RaycastHit[16];

        /// <summary>
        /// Raised whenever the anchor changes through cycling or a spectate switch, and never
        /// cleared by this class on its own.
        /// </summary>
        public bool PendingSnapToAnchor { get; private set; }

        public void Reset()
        {
            // Reads only the config and does not check that a head exists; TryGetAnchor falls back
            // later if the head is missing.
            _anchoredToHead = Plugin.ConfigSettings.DefaultAnchorMode.Value == GhostAnchorMode.SeveredHead;
            _activeTeammate = null;
            PendingSnapToAnchor = false;
        }

        public void SyncInitialAnchor()
        {
            SpectateCamera spectate = SpectateCamera.instance;
            PlayerAvatar local = PlayerAvatar.instance;

            // A head preference is honoured only when the death head exists; otherwise the choice
            // falls through to the spectated teammate.
            if (Plugin.ConfigSettings.DefaultAnchorMode.Value == GhostAnchorMode.SeveredHead)
            {
                if (local?.playerDeathHead != null)
                {
                    _anchoredToHead = true;
                    _activeTeammate = null;
                    return;
                }
            }

            if (spectate != null && spectate.player != null && !spectate.player.deadSet
                && !spectate.player.isDisabled)
            {
                _anchoredToHead = false;
                _activeTeammate = spectate.player;
                return;
            }

            // As a last resort it takes the first candidate, which is the lowest-indexed living
            // player, or the head when nobody is alive; with no candidates the state is left
            // unchanged.
            List<AnchorCandidate> candidates = BuildCandidates();
            if (candidates.Count > 0)
            {
                _anchoredToHead = candidates[0].IsHead;
                _activeTeammate = candidates[0].Teammate;
            }
        }

        /// <summary>
        /// Rebuilds the candidate list on every call, so teammates who died or were disabled since
        /// the last cycle drop out and the wrap count follows the live list.
        /// </summary>
        public string CycleNextAnchor(out int index, out int total)
        {
            List<AnchorCandidate> candidates = BuildCandidates();
            total = candidates.Count;
            if (total == 0)
            {
                index = 0;
                return string.Empty;
            }

            // Stays at -1 when the current anchor is no longer a candidate, so the next pick
            // becomes index 0.
            int currentIndex = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (_anchoredToHead && candidates[i].IsHead)
                {
                    currentIndex = i;
                    break;
                }

                if (!_anchoredToHead && _activeTeammate != null && candidates[i].Teammate == _activeTeammate)
                {
                    currentIndex = i;
                    break;
                }
            }

            // Wraps around the list: with 3 candidates and the current anchor at 2, (2+1)%3 gives
            // 0; with the current anchor missing, (-1+1)%3 gives 0.
            index = (currentIndex + 1) % total;
            AnchorCandidate next = candidates[index];
            _anchoredToHead = next.IsHead;
            _activeTeammate = next.Teammate;
            PendingSnapToAnchor = true;

            // Moves the spectate camera to the chosen teammate so the view matches the anchor;
            // choosing the head leaves the camera where it is.
            if (!next.IsHead && next.Teammate != null && SpectateCamera.instance != null)
            {
                SpectateCamera.instance.player = next.Teammate;
                if (next.PlayerListIndex >= 0)
                {
                    SpectateCamera.instance.currentPlayerListIndex = next.PlayerListIndex;
                }
            }

            return next.Label;
        }

        public void OnSpectateTargetSwitched(PlayerAvatar newTarget)
        {
            // A dead or disabled target keeps the old anchor but still requests a snap.
            if (newTarget != null && !newTarget.deadSet && !newTarget.isDisabled)
            {
                _anchoredToHead = false;
                _activeTeammate = newTarget;
            }

            PendingSnapToAnchor = true;
        }

        public void ClearSnapFlag() => PendingSnapToAnchor = false;

        /// <summary>
        /// Checks in order: the head if the head flag is set, the stored teammate if still alive,
        /// the spectated player, and then the head again regardless of the flag. It returns false
        /// with a zero position only when none of these apply.
        /// </summary>
        public bool TryGetAnchor(out Vector3 anchorPos, out string anchorLabel)
        {
            PlayerAvatar local = PlayerAvatar.instance;
            SpectateCamera spectate = SpectateCamera.instance;

            if (_anchoredToHead && local != null && local.playerDeathHead != null)
            {
                // The anchor point sits 0.35 above the head but 1.15 above a teammate's transform.
                anchorPos = local.playerDeathHead.transform.position + Vector3.up * 0.35f;
                anchorLabel = "Severed Head";
                return true;
            }

            if (_activeTeammate != null && !_activeTeammate.deadSet && !_activeTeammate.isDisabled)
            {
                anchorPos = _activeTeammate.transform.position + Vector3.up * 1.15f;
                string teammateName = SemiFunc.PlayerGetName(_activeTeammate);
                anchorLabel = string.IsNullOrEmpty(teammateName) ? "Teammate" : teammateName;
                return true;
            }

            if (spectate != null && spectate.player != null && !spectate.player.deadSet
                && !spectate.player.isDisabled)
            {
                // Adopting the spectated player here means later calls take the stored-teammate
                // branch directly.
                _activeTeammate = spectate.player;
                _anchoredToHead = false;
                anchorPos = spectate.player.transform.position + Vector3.up * 1.15f;
                string spectateName = SemiFunc.PlayerGetName(spectate.player);
                anchorLabel = string.IsNullOrEmpty(spectateName) ? "Teammate" : spectateName;
                return true;
            }

            if (local != null && local.playerDeathHead != null)
            {
                _anchoredToHead = true;
                _activeTeammate = null;
                anchorPos = local.playerDeathHead.transform.position + Vector3.up * 0.35f;
                anchorLabel = "Severed Head";
                return true;
            }

            anchorPos = Vector3.zero;
            anchorLabel = "None";
            return false;
        }

        /// <summary>
        /// Lists living players in PlayerList order and appends the head last, so the head is
        /// always the final candidate when present. An unnamed player gets a one-based label, for
        /// example "Teammate 3" at list index 2.
        /// </summary>
        private static List<AnchorCandidate> BuildCandidates()
        {
            var candidates = new List<AnchorCandidate>();
            GameDirector gameDirector = GameDirector.instance;

            if (gameDirector != null && gameDirector.PlayerList != null)
            {
                for (int i = 0; i < gameDirector.PlayerList.Count; i++)
                {
                    PlayerAvatar player = gameDirector.PlayerList[i];
                    if (player == null || player.deadSet || player.isDisabled)
                    {
                        continue;
                    }

                    string playerName = SemiFunc.PlayerGetName(player);
                    candidates.Add(new AnchorCandidate(
                        isHead: false,
                        teammate: player,
                        playerListIndex: i,
                        label: string.IsNullOrEmpty(playerName) ? $"Teammate {i + 1}" : playerName));
                }
            }

            if (PlayerAvatar.instance?.playerDeathHead != null)
            {
                candidates.Add(new AnchorCandidate(
                    isHead: true,
                    teammate: null,
                    playerListIndex: -1,
                    label: "Severed Head"));
            }

            return candidates;
        }

        /// <summary>
        /// Movement runs first and the tether clamp second, so the radius limit overrides any
        /// sliding result. Deltas with a squared length of 0.000001 or less, which is under 1 mm,
        /// skip movement but are still clamped. Example: with radius 5 and a moved point 6 units
        /// from the anchor, the point is pulled back to 5 along the same direction and distToAnchor
        /// reports 5.
        /// </summary>
        public Vector3 MoveAndClamp(
            Vector3 currentPos,
            Vector3 desiredPos,
            Vector3 anchorPos,
            out float distToAnchor,
            out bool wasClamped)
        {
            PoltergeistConfig cfg = Plugin.ConfigSettings;
            Vector3 movedPos = currentPos;
            Vector3 delta = desiredPos - currentPos;
            if (delta.sqrMagnitude > 0.000001f)
            {
                if (cfg.GhostWallCollision.Value)
                {
                    movedPos = SlideMove(currentPos, delta);
                }
                else
                {
                    movedPos = desiredPos;
                }
            }

            float radius = cfg.TetherRadius.Value;
            Vector3 fromAnchor = movedPos - anchorPos;
            float sqrDist = fromAnchor.sqrMagnitude;
            if (sqrDist > radius * radius)
            {
                movedPos = anchorPos + fromAnchor.normalized * radius;
                distToAnchor = radius;
                wasClamped = true;
            }
            else
            {
                distToAnchor = Mathf.Sqrt(sqrDist);
                wasClamped = false;
            }

            return movedPos;
        }

        /// <summary>
        /// Makes one sweep and at most one slide, with no further iterations. Example: a 1-unit
        /// move with a wall hit at 0.6 gives a travel of 0.55. The remaining 0.45 along the move
        /// direction is projected onto the wall plane, and the ghost slides along that tangent,
        /// stopping slideSkin short if a second surface blocks it.
        /// </summary>
        private Vector3 SlideMove(Vector3 origin, Vector3 delta)
        {
            const float ghostRadius = 0.24f;
            const float skin = 0.05f;
            const float slideSkin = 0.04f;

            float moveDist = delta.magnitude;
            if (moveDist < 0.0001f)
                return origin;

            Vector3 moveDir = delta / moveDist;

            // The cast reaches skin past the step, so a wall just beyond the target still stops
            // the ghost skin short of it.
            if (TryFindBlockingHit(origin, moveDir, moveDist + skin, ghostRadius, out RaycastHit hit))
            {
                // Clamped at zero so a hit closer than skin never pushes the ghost backward.
                float travel = Mathf.Max(0f, hit.distance - skin);
                Vector3 atHit = origin + moveDir * travel;

                Vector3 remainder = delta - moveDir * travel;
                Vector3 tangent = Vector3.ProjectOnPlane(remainder, hit.normal);
                float tMag = tangent.magnitude;

                if (tMag > 0.0001f)
                {
                    Vector3 tDir = tangent / tMag;
                    if (TryFindBlockingHit(atHit, tDir, tMag + slideSkin, ghostRadius, out RaycastHit slideHit))
                    {
                        float tTravel = Mathf.Max(0f, slideHit.distance - slideSkin);
                        return atHit + tDir * tTravel;
                    }

                    return atHit + tangent;
                }

                return atHit;
            }

            return origin + delta;
        }

        /// <summary>
        /// Returns the nearest hit that is not a trigger, a grabbable object, a player or an enemy
        /// rigidbody, so the ghost passes through all of those.
        /// </summary>
        private bool TryFindBlockingHit(
            Vector3 origin,
            Vector3 dir,
            float maxDistance,
            float radius,
            out RaycastHit closestHit)
        {
            int hitCount = Physics.SphereCastNonAlloc(
                origin,
                radius,
                dir,
                _sphereHits,
                maxDistance,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            closestHit = default;
            float closest = float.MaxValue;
            bool hasHit = false;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit candidate = _sphereHits[i];
                // Hits at near-zero distance, such as colliders the sphere already overlaps at its
                // start, are skipped and never block.
                if (candidate.collider == null || candidate.distance <= 0.0001f)
                    continue;

                if (candidate.collider.GetComponentInParent<PhysGrabObject>() != null)
                    continue;
                if (candidate.collider.GetComponentInParent<PlayerAvatar>() != null)
                    continue;
                if (candidate.collider.GetComponentInParent<EnemyRigidbody>() != null)
                    continue;

                if (candidate.distance < closest)
                {
                    closest = candidate.distance;
                    closestHit = candidate;
                    hasHit = true;
                }
            }

            return hasHit;
        }

        /// <summary>
        /// Describes one selectable anchor; PlayerListIndex is -1 for the head and otherwise the
        /// teammate's index in PlayerList.
        /// </summary>
        private readonly struct AnchorCandidate
        {
            public readonly bool IsHead;
            public readonly PlayerAvatar Teammate;
            public readonly int PlayerListIndex;
            public readonly string Label;

            public AnchorCandidate(bool isHead, PlayerAvatar teammate, int playerListIndex, string label)
            {
                IsHead = isHead;
                Teammate = teammate;
                PlayerListIndex = playerListIndex;
                Label = label;
            }
        }
    }
}
