using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PoltergeistProtocol.Core;

public static class GhostInput
{
    /// <summary>
    /// Lookups ignore case. Unresolvable names are cached as Key.None, so they are parsed once and
    /// then always read as not pressed.
    /// </summary>
    private static readonly Dictionary<string, Key> KeyCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every reader returns a neutral value while a text field is active, so typing never moves or
    /// steers the ghost.
    /// </summary>
    public static bool CanReadInput()
    {
        return SemiFunc.NoTextInputsActive();
    }

    public static bool WasPressedThisFrame(string binding)
    {
        if (string.IsNullOrWhiteSpace(binding) || !CanReadInput())
        {
            return false;
        }

        string normalized = binding.Trim();
        // Mouse aliases are checked before key names, so a binding matching one is always read
        // from the mouse while a mouse exists.
        if (TryGetMouseButton(normalized, out ButtonControl? mouseControl))
        {
            return mouseControl != null && mouseControl.wasPressedThisFrame;
        }

        if (TryResolveKey(normalized, out Key key) && Keyboard.current != null)
        {
            KeyControl control = Keyboard.current[key];
            return control != null && control.wasPressedThisFrame;
        }

        return false;
    }

    public static bool IsPressed(string binding)
    {
        if (string.IsNullOrWhiteSpace(binding) || !CanReadInput())
        {
            return false;
        }

        string normalized = binding.Trim();
        if (TryGetMouseButton(normalized, out ButtonControl? mouseControl))
        {
            return mouseControl != null && mouseControl.isPressed;
        }

        if (TryResolveKey(normalized, out Key key) && Keyboard.current != null)
        {
            KeyControl control = Keyboard.current[key];
            return control != null && control.isPressed;
        }

        return false;
    }

    public static Vector2 GetMoveAxes()
    {
        if (!CanReadInput() || Keyboard.current == null)
        {
            return Vector2.zero;
        }

        Keyboard keyboard = Keyboard.current;
        float localX = 0f;
        float localY = 0f;
        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) localX += 1f;
        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) localX -= 1f;
        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) localY += 1f;
        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) localY -= 1f;

        Vector2 axes = new Vector2(localX, localY);
        // Only diagonals are normalized. W+D gives (1,1), length about 1.414, scaled to about
        // (0.707, 0.707). Opposite keys cancel to zero.
        if (axes.sqrMagnitude > 1f)
        {
            axes.Normalize();
        }

        return axes;
    }

    public static float GetVerticalAxis()
    {
        if (!CanReadInput() || Keyboard.current == null)
        {
            return 0f;
        }

        Keyboard keyboard = Keyboard.current;
        float value = 0f;
        if (keyboard.spaceKey.isPressed) value += 1f;
        // Holding Space together with Ctrl or C cancels to 0.
        if (keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed) value -= 1f;
        return value;
    }

    public static bool IsSprintHeld()
    {
        if (!CanReadInput() || Keyboard.current == null)
        {
            return false;
        }

        return Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed;
    }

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

    private static bool TryGetMouseButton(string binding, out ButtonControl? control)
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

    private static bool TryResolveKey(string binding, out Key key)
    {
        if (KeyCache.TryGetValue(binding, out key))
        {
            return key != Key.None;
        }

        string normalized = binding;
        // Short modifier aliases are rewritten to Key enum names before the case-insensitive
        // parse.
        if (binding.Equals("LShift", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.LeftShift);
        else if (binding.Equals("RShift", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.RightShift);
        else if (binding.Equals("LCtrl", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.LeftCtrl);
        else if (binding.Equals("RCtrl", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.RightCtrl);
        else if (binding.Equals("LAlt", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.LeftAlt);
        else if (binding.Equals("RAlt", StringComparison.OrdinalIgnoreCase)) normalized = nameof(Key.RightAlt);

        if (!Enum.TryParse(normalized, true, out key))
        {
            key = Key.None;
        }

        // The cache key is the trimmed binding as given, not the rewritten alias.
        KeyCache[binding] = key;
        return key != Key.None;
    }
}
