/*
 * Runs the dead player's free-floating ghost camera. Tick runs each frame: it detects spectating,
 * handles the toggle and anchor-cycle keys, and counts down status toasts. LateUpdateCamera turns
 * mouse and key input into a yaw/pitch pose and a tether-checked position, then writes that pose
 * onto the spectate camera's root transform. Anchors come from the shared TetherAnchorManager.
 * PauseForDeathHead saves the pose for ResumeAfterDeathHead to restore, and any exit or manual
 * toggle discards that saved pose.
 */
using UnityEngine;
using PoltergeistProtocol.Core;

namespace PoltergeistProtocol.Core
{
    public sealed class GhostStateController
    {
        private readonly TetherAnchorManager _tether;
        /// <summary>
        /// Euler angles in degrees. Yaw is never wrapped while floating and can grow past 360,
        /// while pitch is kept within ±85.
        /// </summary>
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Pose captured by PauseForDeathHead and consumed once by ResumeAfterDeathHead; the flag
        /// says whether the three saved fields hold a real pose.
        /// </summary>
        private bool _hasSavedFreeFloatPose;
        private Vector3 _savedGhostPos;
        private float _savedYaw;
        private float _savedPitch;

        public bool IsLocalPlayerDead { get; private set; }
        public bool IsFreeFloating { get; private set; }
        public Vector3 GhostPosition { get; private set; }
        public Quaternion GhostRotation { get; private set; }
        public float LastAnchorDistance { get; private set; }
        public string CurrentAnchorLabel { get; private set; }
        public bool IsAtTetherLimit { get; private set; }
        public float ToastTimer { get; private set; }
        public string LastStatusToast { get; private set; }
        /// <summary>
        /// Set from outside this class. While it is true, mouse look and anchor cycling are
        /// ignored, but WASD and vertical movement still work.
        /// </summary>
        public bool SuppressCameraLook { get; set; }
        public bool PendingResumeAfterDeathHead { get; private set; }

        public GhostStateController(TetherAnchorManager tether)
        {
            _tether = tether;
            CurrentAnchorLabel = "None";
            LastStatusToast = string.Empty;
        }

        /// <summary>
        /// Leaves free-float without touching the camera, then clears the death, pause and tether
        /// readouts so the controller starts over as if the player were alive.
        /// </summary>
        public void Reset()
        {
            if (IsFreeFloating)
            {
                ExitFreeFloat(silent: true, restoreSpectateCamera: false);
            }

            IsLocalPlayerDead = false;
            PendingResumeAfterDeathHead = false;
            _hasSavedFreeFloatPose = false;
            LastAnchorDistance = 0f;
            CurrentAnchorLabel = "None";
            IsAtTetherLimit = false;
            LastStatusToast = string.Empty;
            ToastTimer = 0f;
        }

        public void Tick(float deltaTime)
        {
            // Counts down by frame time and stops at exactly 0 instead of going negative.
            if (ToastTimer > 0f)
            {
                ToastTimer = Mathf.Max(0f, ToastTimer - deltaTime);
            }

            var gd = GameDirector.instance;
            var spectateCamera = SpectateCamera.instance;
            // Dead here means spectating during the Main game state with a spectate camera that is
            // not Off. The first check also covers a missing GameDirector.
            var isSpectating = gd != null &&
                               gd.currentState == GameDirector.gameState.Main &&
                               SemiFunc.IsSpectating() &&
                               spectateCamera != null &&
                               spectateCamera.currentState != SpectateCamera.State.Off;

            // On the first frame that spectating stops, free-float is dropped silently and the
            // spectate camera is not rebuilt.
            if (IsLocalPlayerDead && !isSpectating)
            {
                ExitFreeFloat(silent: true, restoreSpectateCamera: false);
            }

            IsLocalPlayerDead = isSpectating;
            if (!IsLocalPlayerDead)
            {
                return;
            }

            var config = Plugin.ConfigSettings;

            // Turning the feature off in config while floating exits with a camera restore but no
            // toast, and it also drops any pending death-head resume.
            if (!config.FreeFloatEnabled.Value)
            {
                if (IsFreeFloating)
                {
                    ExitFreeFloat(silent: true);
                }

                PendingResumeAfterDeathHead = false;
                _hasSavedFreeFloatPose = false;
                return;
            }

            // In Head state the ghost never counts as floating. Here the toggle key switches the
            // camera back to Normal and cancels the pending resume; without a key press,
            // PendingResumeAfterDeathHead is left as it was.
            if (spectateCamera != null && spectateCamera.currentState == SpectateCamera.State.Head)
            {
                IsFreeFloating = false;
                if (GhostInput.WasPressedThisFrame(config.ToggleGhostFloatKey.Value))
                {
                    PendingResumeAfterDeathHead = false;
                    _hasSavedFreeFloatPose = false;
                    spectateCamera.UpdateState(SpectateCamera.State.Normal);
                }

                return;
            }

            // A manual toggle discards any pose saved for a death-head resume, whether it enters
            // or leaves free-float.
            if (GhostInput.WasPressedThisFrame(config.ToggleGhostFloatKey.Value))
            {
                PendingResumeAfterDeathHead = false;
                _hasSavedFreeFloatPose = false;
                if (IsFreeFloating)
                {
                    ExitFreeFloat(false);
                }
                else
                {
                    EnterFreeFloat();
                }
            }

            // Only a hint: pressing crouch while floating with too little head energy shows a
            // message and blocks nothing here.
            if (IsFreeFloating && spectateCamera != null && !spectateCamera.headEnergyEnough)
            {
                if (SemiFunc.InputDown(InputKey.Crouch))
                {
                    ShowToast("Death Head battery recharging...", 1.2f);
                }
            }

            // CycleNextAnchor reports a zero-based index, which is shown one-based, so index 0 of
            // 3 anchors reads "Anchor (1/3): ...". An empty label gets no toast and no cue.
            if (IsFreeFloating && !SuppressCameraLook && GhostInput.WasPressedThisFrame(config.CycleAnchorKey.Value))
            {
                var label = _tether.CycleNextAnchor(out var index, out var count);
                if (!string.IsNullOrEmpty(label))
                {
                    ShowToast($"Anchor ({index + 1}/{count}): {label}", 1.5f);
                    PlaySubtleCue(positive: true);
                }
            }
        }

        /// <summary>
        /// Starts floating from the pose the spectate camera currently has, so switching modes does
        /// not move the view.
        /// </summary>
        public void EnterFreeFloat()
        {
            var cam = SpectateCamera.instance;
            if (cam == null || !IsLocalPlayerDead)
            {
                return;
            }

            _tether.SyncInitialAnchor();

            var baseTransform = cam.MainCamera != null ? cam.MainCamera.transform : cam.transform;
            GhostPosition = baseTransform.position;
            var euler = baseTransform.rotation.eulerAngles;
            _yaw = euler.y;
            // Unity reports x in [0, 360). NormalizePitch turns 350 into −10 before clamping, so
            // looking slightly up is not read as 350 and clamped to 85.
            _pitch = NormalizePitch(euler.x);
            GhostRotation = Quaternion.Euler(_pitch, _yaw, 0f);

            CameraAim.Instance?.OverridePlayerAimDisable(true);

            // Child offsets are zeroed so that only the spectate camera's root transform, which
            // LateUpdateCamera sets, decides the view.
            if (cam.ParentObject != null)
            {
                cam.ParentObject.localPosition = Vector3.zero;
                cam.ParentObject.localRotation = Quaternion.identity;
            }

            if (cam.MainCamera != null)
            {
                cam.MainCamera.transform.localPosition = Vector3.zero;
                cam.MainCamera.transform.localRotation = Quaternion.identity;
            }

            if (_tether.TryGetAnchor(out var anchor, out var label))
            {
                CurrentAnchorLabel = label;
                // The current point is passed as both start and target, so no movement is applied.
                // The call only runs the starting position through the same tether step that
                // movement uses and fills in the distance and limit readouts.
                GhostPosition = _tether.MoveAndClamp(GhostPosition, GhostPosition, anchor, out var distance, out var atLimit);
                LastAnchorDistance = distance;
                IsAtTetherLimit = atLimit;
            }

            IsFreeFloating = true;
            ShowToast("Ghost Free-Float ON", 2.0f);
            PlaySubtleCue(positive: true);
        }

        /// <summary>
        /// Always clears the pending resume and the saved pose, even when not floating, so any exit
        /// call cancels a paused session. Passing restoreSpectateCamera as false skips the camera
        /// rebuild, as Tick and Reset do.
        /// </summary>
        public void ExitFreeFloat(bool silent, bool restoreSpectateCamera = true)
        {
            PendingResumeAfterDeathHead = false;
            _hasSavedFreeFloatPose = false;

            if (!IsFreeFloating)
            {
                return;
            }

            IsFreeFloating = false;

            if (restoreSpectateCamera)
            {
                var cam = SpectateCamera.instance;
                if (cam != null)
                {
                    RestoreVanillaSpectateCamera(cam);
                }
            }

            if (!silent)
            {
                ShowToast("Vanilla Spectate Restored", 2.0f);
                PlaySubtleCue(positive: false);
            }
        }

        /// <summary>
        /// Saves the pose and stops LateUpdateCamera from driving the camera by clearing
        /// IsFreeFloating directly. It does not call ExitFreeFloat, because that would wipe the
        /// pose just saved.
        /// </summary>
        public void PauseForDeathHead()
        {
            _savedGhostPos = GhostPosition;
            _savedYaw = _yaw;
            _savedPitch = _pitch;
            _hasSavedFreeFloatPose = true;

            IsFreeFloating = false;
            PendingResumeAfterDeathHead = true;

            CameraAim.Instance?.OverridePlayerAimDisable(true);

            var cam = SpectateCamera.instance;
            if (cam != null)
            {
                if (cam.ParentObject != null)
                {
                    cam.ParentObject.localPosition = Vector3.zero;
                    cam.ParentObject.localRotation = Quaternion.identity;
                }

                if (cam.MainCamera != null)
                {
                    cam.MainCamera.transform.localPosition = Vector3.zero;
                    cam.MainCamera.transform.localRotation = Quaternion.identity;
                }

                if (cam.normalTransformDistance != null)
                {
                    cam.normalTransformDistance.localRotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// If the player is no longer dead or the feature is off, the saved pose is dropped.
        /// Otherwise the saved pose is restored if there is one, or else the last GhostPosition,
        /// yaw and pitch are kept, and the result goes through the tether step again.
        /// </summary>
        public void ResumeAfterDeathHead()
        {
            PendingResumeAfterDeathHead = false;

            if (!IsLocalPlayerDead || !Plugin.ConfigSettings.FreeFloatEnabled.Value)
            {
                _hasSavedFreeFloatPose = false;
                return;
            }

            if (_hasSavedFreeFloatPose)
            {
                GhostPosition = _savedGhostPos;
                _yaw = _savedYaw;
                _pitch = _savedPitch;
                GhostRotation = Quaternion.Euler(_pitch, _yaw, 0f);
                _hasSavedFreeFloatPose = false;
            }

            if (_tether.TryGetAnchor(out var anchor, out var label))
            {
                CurrentAnchorLabel = label;
                GhostPosition = _tether.MoveAndClamp(GhostPosition, GhostPosition, anchor, out var distance, out var atLimit);
                LastAnchorDistance = distance;
                IsAtTetherLimit = atLimit;
            }

            IsFreeFloating = true;
            ShowToast("Returned to Ghost Free-Float", 1.4f);
            PlaySubtleCue(positive: true);
        }

        /// <summary>
        /// Without an anchor the ghost cannot move at all, though it can still look around, and the
        /// readouts show "Unanchored".
        /// </summary>
        public void LateUpdateCamera(SpectateCamera cam)
        {
            if (!IsFreeFloating || cam == null)
            {
                return;
            }

            var config = Plugin.ConfigSettings;
            var deltaTime = Time.deltaTime;

            // Mouse look applies only while the cursor is hidden, so the view does not turn while
            // the cursor is shown. Each delta unit turns the view 0.14°, so a horizontal delta of
            // 10 adds 1.4° of yaw. A positive y delta lowers pitch, which in Unity tilts the view
            // upward.
            if (!Cursor.visible && !SuppressCameraLook && GhostInput.CanReadInput())
            {
                var lookDelta = GhostInput.GetLookDelta();
                _yaw += lookDelta.x * 0.14f;
                _pitch = Mathf.Clamp(_pitch - (lookDelta.y * 0.14f), -85f, 85f);
            }

            GhostRotation = Quaternion.Euler(_pitch, _yaw, 0f);

            if (_tether.TryGetAnchor(out var anchor, out var anchorLabel))
            {
                CurrentAnchorLabel = anchorLabel;

                // A pending snap pulls a far-away ghost in toward the anchor, and the flag is
                // cleared whether or not the ghost moved. With TetherRadius 10 the trigger
                // distance is max(2, 4.5) = 4.5 and the ghost lands min(3.5, 4.5) = 3.5 units out
                // along its current direction. With TetherRadius 4 both values are 2.
                if (_tether.PendingSnapToAnchor)
                {
                    var offset = GhostPosition - anchor;
                    var safeRadius = Mathf.Max(2f, config.TetherRadius.Value * 0.45f);
                    if (offset.magnitude > safeRadius)
                    {
                        GhostPosition = anchor + (offset.sqrMagnitude > 0.001f ? offset.normalized : -Vector3.forward) * Mathf.Min(3.5f, safeRadius);
                    }

                    _tether.ClearSnapFlag();
                }

                var move = GhostInput.GetMoveAxes();
                var vertical = GhostInput.GetVerticalAxis();
                var sprint = GhostInput.IsSprintHeld() ? config.GhostSprintMultiplier.Value : 1f;

                // Forward includes pitch, so holding W while looking down also descends, while
                // vertical input always moves along world up. For example, speed 5, sprint 2, W
                // held and deltaTime 0.016 give 10 units/s, a 0.16-unit step before the tether
                // step.
                var forward = GhostRotation * Vector3.forward;
                var right = GhostRotation * Vector3.right;
                var horizontalVelocity = (forward * move.y + right * move.x) * (config.GhostMoveSpeed.Value * sprint);
                var verticalVelocity = Vector3.up * (vertical * config.GhostVerticalSpeed.Value * sprint);
                var candidate = GhostPosition + (horizontalVelocity + verticalVelocity) * deltaTime;

                GhostPosition = _tether.MoveAndClamp(GhostPosition, candidate, anchor, out var distance, out var atLimit);
                LastAnchorDistance = distance;
                IsAtTetherLimit = atLimit;
            }
            else
            {
                CurrentAnchorLabel = "Unanchored";
                LastAnchorDistance = 0f;
                IsAtTetherLimit = false;
            }

            CameraAim.Instance?.OverridePlayerAimDisable(true);

            if (cam.ParentObject != null)
            {
                cam.ParentObject.localPosition = Vector3.zero;
                cam.ParentObject.localRotation = Quaternion.identity;
            }

            if (cam.MainCamera != null)
            {
                cam.MainCamera.transform.localPosition = Vector3.zero;
                cam.MainCamera.transform.localRotation = Quaternion.identity;
                // Set to 0.01 so that geometry very close to the floating camera is still drawn.
                cam.MainCamera.nearClipPlane = 0.01f;
            }

            // Set last, after the children are zeroed, so the root transform alone carries the
            // ghost pose.
            cam.transform.SetPositionAndRotation(GhostPosition, GhostRotation);
        }

        /// <summary>
        /// Child offsets are always reset, but the orbit around the watched player is rebuilt only
        /// when the camera is in Normal state.
        /// </summary>
        private void RestoreVanillaSpectateCamera(SpectateCamera cam)
        {
            CameraAim.Instance?.OverridePlayerAimDisable(true);

            if (cam.ParentObject != null)
            {
                cam.ParentObject.localPosition = Vector3.zero;
                cam.ParentObject.localRotation = Quaternion.identity;
            }

            if (cam.MainCamera != null)
            {
                cam.MainCamera.transform.localPosition = Vector3.zero;
                cam.MainCamera.transform.localRotation = Quaternion.identity;
                cam.MainCamera.nearClipPlane = 0.01f;
            }

            if (cam.currentState != SpectateCamera.State.Normal)
            {
                return;
            }

            if (cam.normalTransformDistance != null)
            {
                cam.normalTransformDistance.localRotation = Quaternion.identity;
                // Fallbacks cover unset values. With min 0, max 0 and target 0, the min becomes
                // 0.5, the max 3 and the target 2, so the camera sits 2 units behind the pivot.
                var minDistance = cam.normalMinDistance > 0f ? cam.normalMinDistance : 0.5f;
                var maxDistance = cam.normalMaxDistance > minDistance ? cam.normalMaxDistance : 3f;
                var desiredDistance = Mathf.Clamp(cam.normalDistanceTarget > 0.1f ? cam.normalDistanceTarget : 2f, minDistance, maxDistance);
                cam.normalTransformDistance.localPosition = new Vector3(0f, 0f, -desiredDistance);
            }

            // When there is no usable watched player, the camera switches players instead of
            // building an orbit.
            if (cam.player == null || cam.player.deadSet || cam.player.isDisabled)
            {
                cam.PlayerSwitch(true);
                return;
            }

            if (cam.normalTransformPivot != null)
            {
                var playerPoint = cam.player.spectatePoint != null ? cam.player.spectatePoint.position : cam.player.transform.position;
                cam.normalPreviousPosition = playerPoint;
                cam.normalTransformPivot.position = playerPoint;
                // The orbit keeps the ghost's heading. A yaw of 400 becomes 40, a negative yaw
                // keeps its sign under %, and pitch is narrowed from the ghost's ±85 to ±70.
                cam.normalAimHorizontal = _yaw % 360f;
                cam.normalAimVertical = Mathf.Clamp(_pitch, -70f, 70f);

                var pivotRotation = Quaternion.Euler(cam.normalAimVertical, cam.normalAimHorizontal, 0f);
                cam.normalTransformPivot.rotation = pivotRotation;
                // Roll is removed in local space after the world rotation is set, so the pivot has
                // no local roll whatever its parent's rotation.
                var localRotation = cam.normalTransformPivot.localRotation.eulerAngles;
                cam.normalTransformPivot.localRotation = Quaternion.Euler(localRotation.x, localRotation.y, 0f);

                if (cam.normalTransformDistance != null)
                {
                    cam.transform.SetPositionAndRotation(cam.normalTransformDistance.position, cam.normalTransformDistance.rotation);
                }

                if (SemiFunc.IsMultiplayer() && !string.IsNullOrEmpty(cam.player.playerName))
                {
                    SemiFunc.HUDSpectateSetName(cam.player.playerName);
                }

                SemiFunc.LightManagerSetCullTargetTransform(cam.player.transform);
                cam.CameraTeleportImpulse();
                PlayerController.instance?.playerAvatarScript?.localCamera?.Teleported();
            }
        }

        /// <summary>
        /// A new toast replaces the previous one outright, and Tick counts ToastTimer down.
        /// </summary>
        public void ShowToast(string message, float duration = 2f)
        {
            LastStatusToast = message;
            ToastTimer = duration;
        }

        /// <summary>
        /// Does nothing without a local death head. The sound plays at the ghost while floating and
        /// at the head otherwise, and only if it has clips. The light intensity is raised to at
        /// least 1.5 and never lowered here.
        /// </summary>
        public void PlaySubtleCue(bool positive)
        {
            var config = Plugin.ConfigSettings;
            var head = PlayerAvatar.instance?.playerDeathHead;
            if (head == null)
            {
                return;
            }

            if (config.EnableAudioCues.Value)
            {
                var sound = positive ? head.eyeFlashPositiveSound : head.eyeFlashNegativeSound;
                if (sound != null && sound.Sounds != null && sound.Sounds.Length > 0)
                {
                    var cuePos = IsFreeFloating ? GhostPosition : head.transform.position;
                    sound.Play(cuePos, 0.35f);
                }
            }

            if (config.EnableHeadEyeLightCues.Value && head.eyeFlashLight != null)
            {
                head.eyeFlashLight.color = positive ? head.eyeFlashPositiveColor : head.eyeFlashNegativeColor;
                head.eyeFlashLight.intensity = Mathf.Max(head.eyeFlashLight.intensity, 1.5f);
            }
        }

        private static float NormalizePitch(float xAngle)
        {
            if (xAngle > 180f)
            {
                xAngle -= 360f;
            }

            return Mathf.Clamp(xAngle, -85f, 85f);
        }
    }
}
