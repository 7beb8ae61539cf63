/*
 * Runs a free-floating ghost camera for the local player after death. Tick decides each frame
 * whether the player counts as dead from the spectate camera state, advances the ectoplasm pool,
 * and handles the float, anchor and spectate-switch keys. LateUpdateCamera applies mouse look and
 * movement while floating, keeps the ghost within the tether radius via TetherAnchorManager, and
 * overwrites the spectate camera pose. Toast text with a countdown is exposed for display, and
 * sound and eye-light cues come from the local player's death head. The constructor subscribes to
 * the pool's full event, so the pool must be built first.
 */
using PoltergeistProtocol.Config;
using UnityEngine;

namespace PoltergeistProtocol.Core;

public sealed class GhostStateController
{
    private readonly EctoplasmManager _ectoplasm;
    private readonly TetherAnchorManager _tether;

    /// <summary>
    /// Yaw and pitch are kept in degrees apart from GhostRotation so look input accumulates yaw
    /// freely while pitch stays clamped to ±85.
    /// </summary>
    private float _yaw;
    private float _pitch;

    public bool IsLocalPlayerDead { get; private set; }
    public bool IsFreeFloating { get; private set; }
    public Vector3 GhostPosition { get; private set; }
    public Quaternion GhostRotation { get; private set; }
    public string CurrentAnchorLabel { get; private set; } = "None";
    public float LastAnchorDistance { get; private set; }
    public bool IsAtTetherLimit { get; private set; }
    public string LastStatusToast { get; private set; } = string.Empty;
    public float ToastTimer { get; private set; }

    public GhostStateController(EctoplasmManager ectoplasm, TetherAnchorManager tether)
    {
        _ectoplasm = ectoplasm;
        _tether = tether;
        // Subscribes for the controller's lifetime; a full pool plays a positive cue only while
        // the player is dead.
        _ectoplasm.OnReachedFull += HandleEctoplasmFull;
    }

    public void Reset()
    {
        if (IsFreeFloating)
        {
            ExitFreeFloat(silent: true);
        }

        IsLocalPlayerDead = false;
        LastAnchorDistance = 0f;
        CurrentAnchorLabel = "None";
        IsAtTetherLimit = false;
        LastStatusToast = string.Empty;
        ToastTimer = 0f;
    }

    public void Tick(float deltaTime)
    {
        if (ToastTimer > 0f)
        {
            ToastTimer = Mathf.Max(0f, ToastTimer - deltaTime);
        }

        var director = GameDirector.instance;
        var cam = SpectateCamera.instance;
        // Gate on spectate camera state, not PlayerAvatar death flags. A death head can exist
        // early in a round (grab/despawn) while the player is still alive and in "roam" mode.
        bool dead = director != null &&
                    director.currentState == GameDirector.gameState.Main &&
                    SemiFunc.IsSpectating() &&
                    cam != null &&
                    cam.currentState != SpectateCamera.State.Spectate;

        // Leaving the dead state drops free-float quietly and resets the pool, so the next death
        // starts from a full base pool.
        if (IsLocalPlayerDead && !dead)
        {
            ExitFreeFloat(silent: true);
            _ectoplasm.Reset();
        }

        IsLocalPlayerDead = dead;
        // The pool ticks every frame, alive or dead, so its limits stay current and Current is
        // clamped even while alive.
        _ectoplasm.Tick(deltaTime, IsLocalPlayerDead);

        if (!IsLocalPlayerDead)
        {
            return;
        }

        var cfg = Plugin.ConfigSettings;
        // Turning free-float off in config while floating forces the float off silently and skips
        // all key handling.
        if (!cfg.FreeFloatEnabled.Value)
        {
            if (IsFreeFloating)
            {
                ExitFreeFloat(silent: true);
            }

            return;
        }

        if (GhostInput.WasPressedThisFrame(cfg.ToggleGhostFloatKey.Value))
        {
            if (IsFreeFloating)
            {
                ExitFreeFloat(silent: false);
            }
            else
            {
                EnterFreeFloat();
            }
        }

        if (IsFreeFloating && GhostInput.WasPressedThisFrame(cfg.ToggleAnchorKey.Value))
        {
            var next = _tether.ToggleAnchor();
            ShowToast(next == GhostAnchorMode.SeveredHead ? "Anchor -> Severed Head" : "Anchor -> Spectated Teammate");
            PlaySubtleCue(positive: true);
        }

        // While floating, this key requests a spectate player switch; the anchor label is
        // refreshed on the next LateUpdateCamera.
        if (IsFreeFloating && GhostInput.WasPressedThisFrame("Mouse1"))
        {
            SpectateCamera.instance?.PlayerSwitch(true);
            ShowToast("Switched spectate anchor");
        }
    }

    public void EnterFreeFloat()
    {
        var cam = SpectateCamera.instance;
        if (cam == null || !IsLocalPlayerDead)
        {
            return;
        }

        // Starts from the main camera's pose when there is one, else the rig's own transform, so
        // entering float keeps the current view.
        Transform camTransform = cam.MainCamera != null ? cam.MainCamera.transform : cam.transform;
        GhostPosition = camTransform.position;
        Vector3 euler = camTransform.rotation.eulerAngles;
        _yaw = euler.y;
        // eulerAngles gives x in 0 to 360; normalizing maps, for example, 350 to -10 before
        // clamping.
        _pitch = NormalizePitch(euler.x);
        GhostRotation = Quaternion.Euler(_pitch, _yaw, 0f);

        if (_tether.TryGetAnchor(out Vector3 anchorPos, out string anchorLabel))
        {
            CurrentAnchorLabel = anchorLabel;
            // Passing the same position as current and desired skips the movement sweep and
            // applies only the radius clamp: entering 12 m from an anchor with radius 8 pulls the
            // ghost to 8 m along the same line.
            GhostPosition = _tether.MoveAndClamp(
                GhostPosition,
                GhostPosition,
                anchorPos,
                out float distance,
                out bool clamped);
            LastAnchorDistance = distance;
            IsAtTetherLimit = clamped;
        }

        IsFreeFloating = true;
        ShowToast("Ghost Free-Float ON");
        PlaySubtleCue(positive: true);
    }

    public void ExitFreeFloat(bool silent)
    {
        if (!IsFreeFloating)
        {
            return;
        }

        IsFreeFloating = false;
        if (!silent)
        {
            ShowToast("Vanilla Spectate Restored");
            PlaySubtleCue(positive: false);
        }
    }

    public void LateUpdateCamera(SpectateCamera cam)
    {
        if (!IsFreeFloating || cam == null)
        {
            return;
        }

        var cfg = Plugin.ConfigSettings;
        var dt = Time.deltaTime;

        if (!Cursor.visible && GhostInput.CanReadInput())
        {
            Vector2 look = GhostInput.GetLookDelta();
            // Each unit of look delta turns 0.14 degrees; look input is ignored while the cursor
            // is visible.
            _yaw += look.x * 0.14f;
            _pitch = Mathf.Clamp(_pitch - look.y * 0.14f, -85f, 85f);
        }

        GhostRotation = Quaternion.Euler(_pitch, _yaw, 0f);

        if (_tether.TryGetAnchor(out Vector3 anchorPos, out string anchorLabel))
        {
            CurrentAnchorLabel = anchorLabel;

            if (_tether.PendingSnapToAnchor)
            {
                Vector3 delta = GhostPosition - anchorPos;
                // After an anchor change, a ghost farther than the snap orbit jumps onto that
                // sphere direction at up to 3.5 m: radius 10 gives orbit 4.5 and a landing at 3.5
                // m; radius 3 gives orbit 2 and a landing at 2 m.
                float snapOrbit = Mathf.Max(2f, cfg.TetherRadius.Value * 0.45f);
                if (delta.magnitude > snapOrbit)
                {
                    Vector3 snapDir = delta.sqrMagnitude > 0.001f ? delta.normalized : -Vector3.forward;
                    GhostPosition = anchorPos + snapDir * Mathf.Min(3.5f, snapOrbit);
                }

                // Cleared whether or not a jump happened, so each toggle or switch causes at most
                // one snap.
                _tether.ClearSnapFlag();
            }

            Vector2 move = GhostInput.GetMoveAxes();
            float vertical = GhostInput.GetVerticalAxis();
            float speedMul = GhostInput.IsSprintHeld() ? cfg.GhostSprintMultiplier.Value : 1f;
            Vector3 forward = GhostRotation * Vector3.forward;
            Vector3 right = GhostRotation * Vector3.right;
            // Planar input follows the full look rotation including pitch, so moving forward while
            // looking down also descends; vertical input adds world-up motion, and sprint scales
            // both.
            Vector3 flatMove = (forward * move.y + right * move.x) * (cfg.GhostMoveSpeed.Value * speedMul);
            Vector3 verticalMove = Vector3.up * (vertical * cfg.GhostVerticalSpeed.Value * speedMul);
            Vector3 desiredPos = GhostPosition + (flatMove + verticalMove) * dt;

            GhostPosition = _tether.MoveAndClamp(GhostPosition, desiredPos, anchorPos, out float distance, out bool clamped);
            LastAnchorDistance = distance;
            IsAtTetherLimit = clamped;
        }
        else
        {
            CurrentAnchorLabel = "Unanchored";
            LastAnchorDistance = 0f;
            IsAtTetherLimit = false;
        }

        // Preserve the vanilla spectate rig: SpectateCamera still drives motion/clipping/lerp internals.
        // We only override the final pose after Spectate lateUpdate, which keeps death room gameplay intact.
        cam.transform.SetPositionAndRotation(GhostPosition, GhostRotation);
        // The main camera and the distance transform get the same pose, so neither keeps an offset
        // from the ghost position.
        if (cam.MainCamera != null)
        {
            cam.MainCamera.transform.SetPositionAndRotation(GhostPosition, GhostRotation);
        }
        if (cam.normalTransformDistance != null)
        {
            cam.normalTransformDistance.SetPositionAndRotation(GhostPosition, GhostRotation);
        }
    }

    /// <summary>
    /// Only stores the message and duration; Tick counts ToastTimer down to zero and leaves the
    /// text in place.
    /// </summary>
    public void ShowToast(string message, float duration = 2f)
    {
        LastStatusToast = message;
        ToastTimer = duration;
    }

    public void PlaySubtleCue(bool positive = true)
    {
        var cfg = Plugin.ConfigSettings;
        // With no death head, no cue plays at all, neither sound nor light.
        var head = PlayerAvatar.instance?.playerDeathHead;
        if (head == null)
        {
            return;
        }

        if (cfg.EnableAudioCues.Value)
        {
            var sound = positive ? head.eyeFlashPositiveSound : head.eyeFlashNegativeSound;
            if (sound != null && sound.Sounds != null && sound.Sounds.Length > 0)
            {
                // While floating, the sound plays at the ghost position, otherwise at the head.
                Vector3 cuePos = IsFreeFloating ? GhostPosition : head.transform.position;
                sound.Play(cuePos, 0.35f, 1f, 1f, 1f);
            }
        }

        if (cfg.EnableHeadEyeLightCues.Value && head.eyeFlashLight != null)
        {
            head.eyeFlashLight.color = positive ? head.eyeFlashPositiveColor : head.eyeFlashNegativeColor;
            // Raises intensity to at least 1.5 without lowering an already brighter light.
            head.eyeFlashLight.intensity = Mathf.Max(head.eyeFlashLight.intensity, 1.5f);
        }
    }

    private void HandleEctoplasmFull()
    {
        if (IsLocalPlayerDead)
        {
            PlaySubtleCue(positive: true);
        }
    }

    /// <summary>
    /// Maps a 0 to 360 pitch into -180 to 180 before applying the same ±85 limit used by mouse
    /// look.
    /// </summary>
    private static float NormalizePitch(float xAngle)
    {
        if (xAngle > 180f)
        {
            xAngle -= 360f;
        }

        return Mathf.Clamp(xAngle, -85f, 85f);
    }
}
