/*
 * Picks the point a ghost is tethered to and moves the ghost toward a desired position with
 * optional wall sliding and a hard radius around that point. ActiveMode selects head or spectated
 * teammate, and PendingSnapToAnchor marks an anchor change until the caller consumes it with
 * ClearSnapFlag. MoveAndClamp first sweeps a sphere through geometry and slides once along the
 * first wall, then pulls the result back within TetherRadius. Every cast reuses one 16-slot hit
 * buffer, so hits beyond that count are dropped.
 */
using PoltergeistProtocol.Config;
using UnityEngine;

namespace PoltergeistProtocol.Core;

public sealed class TetherAnchorManager
{
    public GhostAnchorMode ActiveMode { get; private set; }
    public bool PendingSnapToAnchor { get; private set; }

    private readonly RaycastHit[] _sphereHits = new RaycastHit[16];

    public TetherAnchorManager()
    {
        ActiveMode = Plugin.ConfigSettings.DefaultAnchorMode.Value;
    }

    public void Reset()
    {
        ActiveMode = Plugin.ConfigSettings.DefaultAnchorMode.Value;
        PendingSnapToAnchor = false;
    }

    public GhostAnchorMode ToggleAnchor()
    {
        ActiveMode = ActiveMode == GhostAnchorMode.SeveredHead
            ? GhostAnchorMode.SpectatedTeammate
            : GhostAnchorMode.SeveredHead;
        PendingSnapToAnchor = true;
        return ActiveMode;
    }

    public void OnSpectateTargetSwitched(PlayerAvatar? newTarget)
    {
        // In head mode the anchor does not follow the spectate target, so a switch requests no
        // snap.
        if (ActiveMode == GhostAnchorMode.SpectatedTeammate)
        {
            PendingSnapToAnchor = true;
        }
    }

    public void ClearSnapFlag()
    {
        PendingSnapToAnchor = false;
    }

    public bool TryGetAnchor(out Vector3 anchorPos, out string anchorLabel)
    {
        var local = PlayerAvatar.instance;
        var spec = SpectateCamera.instance;

        // SpectatedTeammate uses the player body, not playerDeathHead, so prefer it first.
        if (ActiveMode == GhostAnchorMode.SpectatedTeammate &&
            spec != null && spec.player != null && !spec.player.deadSet)
        {
            // The anchor sits 1.15 above the body origin, while the head anchor sits only 0.35
            // above the head.
            anchorPos = spec.player.transform.position + Vector3.up * 1.15f;
            string name = SemiFunc.PlayerGetName(spec.player);
            anchorLabel = string.IsNullOrEmpty(name) ? "Teammate" : name;
            return true;
        }

        // Fallback order: living spectated teammate, then the local death head, then any spectated
        // player even if dead.
        if (local != null && local.playerDeathHead != null)
        {
            anchorPos = local.playerDeathHead.transform.position + Vector3.up * 0.35f;
            anchorLabel = ActiveMode == GhostAnchorMode.SpectatedTeammate
                ? "Severed Head (Fallback)"
                : "Severed Head";
            return true;
        }

        // Reached in head mode with no head, or in teammate mode with no head and a dead spectated
        // player.
        if (spec != null && spec.player != null)
        {
            anchorPos = spec.player.transform.position + Vector3.up * 1.15f;
            string name = SemiFunc.PlayerGetName(spec.player);
            anchorLabel = string.IsNullOrEmpty(name) ? "Spectate Target" : name;
            return true;
        }

        anchorPos = Vector3.zero;
        anchorLabel = "None";
        return false;
    }

    public Vector3 MoveAndClamp(Vector3 currentPos, Vector3 desiredPos, Vector3 anchorPos, out float distToAnchor, out bool wasClamped)
    {
        var cfg = Plugin.ConfigSettings;
        Vector3 movedPos = currentPos;
        Vector3 delta = desiredPos - currentPos;

        // Collide the requested full frame move, then slide once against the first hit.
        // Feeding only "leftover" distance into a second cast misses walls (zero-length sweeps).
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

        // Clamped after collision: with radius 8, a position 10 m out along x lands at 8 m on the
        // same line, and the reported distance is exactly the radius.
        float radius = cfg.TetherRadius.Value;
        Vector3 fromAnchor = movedPos - anchorPos;
        float distSq = fromAnchor.sqrMagnitude;
        if (distSq > radius * radius)
        {
            movedPos = anchorPos + fromAnchor.normalized * radius;
            distToAnchor = radius;
            wasClamped = true;
        }
        else
        {
            distToAnchor = Mathf.Sqrt(distSq);
            wasClamped = false;
        }

        return movedPos;
    }

    private Vector3 SlideMove(Vector3 origin, Vector3 delta)
    {
        float stepLength = delta.magnitude;
        // Near-zero steps return early so the direction below is never divided by almost nothing.
        if (stepLength < 0.0001f)
        {
            return origin;
        }

        Vector3 dir = delta / stepLength;
        const float probeRadius = 0.24f;

        // The probe reaches 0.05 past the step and stops 0.05 short of the hit, leaving a small
        // gap to the wall.
        if (TryFindBlockingHit(origin, dir, stepLength + 0.05f, probeRadius, out RaycastHit hit))
        {
            float travel = Mathf.Max(0f, hit.distance - 0.05f);
            Vector3 after = origin + dir * travel;
            Vector3 leftover = delta - dir * travel;
            // Only the wall-parallel part of the remaining move survives: a move hitting a wall
            // after 0.4 of 1 m keeps the tangential share of the last 0.6.
            Vector3 slide = Vector3.ProjectOnPlane(leftover, hit.normal);
            float slideLen = slide.magnitude;
            if (slideLen > 0.0001f)
            {
                Vector3 slideDir = slide / slideLen;
                // Short secondary sweep only (not the full original delta).
                const float secondaryProbeRadius = probeRadius; // same thickness as first sweep
                if (TryFindBlockingHit(after, slideDir, slideLen + 0.04f, secondaryProbeRadius, out RaycastHit slideHit))
                {
                    float slideTravel = Mathf.Max(0f, slideHit.distance - 0.04f);
                    return after + slideDir * slideTravel;
                }

                // No second wall in the way, so the full slide is applied.
                return after + slide;
            }

            return after;
        }

        return origin + delta;
    }

    private bool TryFindBlockingHit(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit closestHit)
    {
        // Casts against every layer; what may block is filtered per hit below.
        const int mask = ~0;
        int count = Physics.SphereCastNonAlloc(
            origin,
            radius,
            dir,
            _sphereHits,
            maxDistance,
            mask,
            QueryTriggerInteraction.Ignore);

        closestHit = default;
        float best = float.MaxValue;
        bool found = false;

        for (int i = 0; i < count; i++)
        {
            var raw = _sphereHits[i];
            // Zero-distance hits come from colliders already overlapping the start, and skipping
            // them lets a ghost inside one move out.
            if (raw.collider == null || raw.distance <= 0.0001f)
            {
                continue;
            }

            // Dynamic objects, players and enemies do not block ghost movement.
            if (raw.collider.GetComponentInParent<PhysGrabObject>() != null ||
                raw.collider.GetComponentInParent<PlayerAvatar>() != null ||
                raw.collider.GetComponentInParent<EnemyRigidbody>() != null)
            {
                continue;
            }

            // Non-alloc cast results are not sorted, so the nearest remaining hit is picked by
            // hand.
            if (raw.distance < best)
            {
                best = raw.distance;
                closestHit = raw;
                found = true;
            }
        }

        return found;
    }
}
