/*
 * Reads keyboard and mouse state from the Input System for the ghost camera, and returns neutral
 * values (false or zero) when a device is missing or SemiFunc.NoTextInputsActive returns false.
 * Configurable bindings arrive as strings. Each one is trimmed and tried first as a mouse button
 * name, then rewritten through a short alias table and parsed as a Key case-insensitively, with
 * the parse result cached. Movement, vertical, sprint, look and scroll reads use fixed keys and
 * need no binding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PoltergeistProtocol.Core
{
    public static class GhostInput
    {
        /// <summary>
        /// Keyed by the trimmed binding text and compared case-insensitively, so "lshift" and
        /// "LShift" share one entry. A failed parse is stored as Key.None, so an unknown binding is
        /// parsed once and afterwards rejected straight from the cache.
        /// </summary>
        private static readonly Dictionary<string, Key> KeyCache = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every read below goes through this gate, so while it returns false all input reads as
        /// released or zero.
        /// </summary>
        public static bool CanReadInput()
        {
            return SemiFunc.NoTextInputsActive();
        }

        /// <summary>
        /// True only on the frame the bound button goes down. Mouse names are checked before
        /// keyboard names, and an empty string or a name that is neither returns false instead of
        /// throwing.
        /// </summary>
        public static bool WasPressedThisFrame(string binding)
        {
            if (string.IsNullOrWhiteSpace(binding) || !CanReadInput())
            {
                return false;
            }

            var normalized = binding.Trim();
            if (TryGetMouseButton(normalized, out var mouseControl))
            {
                return mouseControl != null && mouseControl.wasPressedThisFrame;
            }

            if (TryResolveKey(normalized, out var key) && Keyboard.current != null)
            {
                var control = Keyboard.current[key];
                return control != null && control.wasPressedThisFrame;
            }

            return false;
        }

        /// <summary>
        /// Resolves the binding the same way as WasPressedThisFrame but reports held state, so it
        /// stays true on every frame the button is down.
        /// </summary>
        public static bool IsPressed(string binding)
        {
            if (string.IsNullOrWhiteSpace(binding) || !CanReadInput())
            {
                return false;
            }

            var normalized = binding.Trim();
            if (TryGetMouseButton(normalized, out var mouseControl))
            {
                return mouseControl != null && mouseControl.isPressed;
            }

            if (TryResolveKey(normalized, out var key) && Keyboard.current != null)
            {
                var control = Keyboard.current[key];
                return control != null && control.isPressed;
            }

            return false;
        }

        /// <summary>
        /// Builds a WASD/arrow axis where opposite keys cancel out. Only diagonals exceed length 1:
        /// D+W gives (1,1), whose sqrMagnitude is 2, and normalizing it gives about (0.707, 0.707),
        /// so diagonal movement is no faster than straight movement.
        /// </summary>
        public static Vector2 GetMoveAxes()
        {
            if (!CanReadInput() || Keyboard.current == null)
            {
                return Vector2.zero;
            }

            var keyboard = Keyboard.current;
            var horizontal = 0f;
            var vertical = 0f;

            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
            {
                horizontal += 1f;
            }

            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
            {
                horizontal -= 1f;
            }

            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
            {
                vertical += 1f;
            }

            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
            {
                vertical -= 1f;
            }

            var value = new Vector2(horizontal, vertical);
            if (value.sqrMagnitude > 1f)
            {
                value.Normalize();
            }

            return value;
        }

        /// <summary>
        /// Space adds +1 and left Ctrl or C adds −1, so holding both gives 0. The result already
        /// stays within [−1, 1], so unlike GetMoveAxes it needs no normalizing.
        /// </summary>
        public static float GetVerticalAxis()
        {
            if (!CanReadInput() || Keyboard.current == null)
            {
                return 0f;
            }

            var keyboard = Keyboard.current;
            var axis = 0f;
            if (keyboard.spaceKey.isPressed)
            {
                axis += 1f;
            }

            if (keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed)
            {
                axis -= 1f;
            }

            return axis;
        }

        public static bool IsSprintHeld()
        {
            if (!CanReadInput() || Keyboard.current == null)
            {
                return false;
            }

            return Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed;
        }

        /// <summary>
        /// Returns the mouse's delta control value without scaling, and the caller applies its own
        /// sensitivity.
        /// </summary>
        public static Vector2 GetLookDelta()
        {
            if (!CanReadInput() || Mouse.current == null)
            {
                return Vector2.zero;
            }

            return Mouse.current.delta.ReadValue();
        }

        public static float GetScrollY()
        {
            if (!CanReadInput() || Mouse.current == null)
            {
                return 0f;
            }

            return Mouse.current.scroll.ReadValue().y;
        }

        /// <summary>
        /// Accepts three spellings per button, compared case-insensitively. With no mouse attached
        /// every name misses here, and the caller then falls through to the keyboard parse.
        /// </summary>
        private static bool TryGetMouseButton(string binding, out ButtonControl control)
        {
            control = null;
            if (Mouse.current == null)
            {
                return false;
            }

            if (binding.Equals("Mouse0", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("LeftClick", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("LMB", StringComparison.OrdinalIgnoreCase))
            {
                control = Mouse.current.leftButton;
                return true;
            }

            if (binding.Equals("Mouse1", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("RightClick", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("RMB", StringComparison.OrdinalIgnoreCase))
            {
                control = Mouse.current.rightButton;
                return true;
            }

            if (binding.Equals("Mouse2", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("MiddleClick", StringComparison.OrdinalIgnoreCase) ||
                binding.Equals("MMB", StringComparison.OrdinalIgnoreCase))
            {
                control = Mouse.current.middleButton;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Short aliases such as LShift are rewritten to the Key enum's full names before parsing,
        /// and any other text is parsed as given while ignoring case, so "space" resolves to
        /// Key.Space. The cache entry is stored under the original binding, not the rewritten
        /// token.
        /// </summary>
        private static bool TryResolveKey(string binding, out Key key)
        {
            if (KeyCache.TryGetValue(binding, out key))
            {
                return key != Key.None;
            }

            var parseToken = binding;
            if (binding.Equals("LShift", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "LeftShift";
            }
            else if (binding.Equals("RShift", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "RightShift";
            }
            else if (binding.Equals("LCtrl", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "LeftCtrl";
            }
            else if (binding.Equals("RCtrl", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "RightCtrl";
            }
            else if (binding.Equals("LAlt", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "LeftAlt";
            }
            else if (binding.Equals("RAlt", StringComparison.OrdinalIgnoreCase))
            {
                parseToken = "RightAlt";
            }

            if (!Enum.TryParse(parseToken, true, out key))
            {
                key = Key.None;
            }

            KeyCache[binding] = key;
            return key != Key.None;
        }
    }
}
