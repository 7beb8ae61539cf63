// Stand-in for Unity's Input System (keyboard and mouse fed by the start program) and for the
// IMGUI calls, which record the text drawn each frame. Only what src/ and the start program use.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q,
        R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8,
        Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, Controls.KeyControl> _keys = new Dictionary<Key, Controls.KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new Controls.KeyControl();
                return control;
            }
        }

        public Controls.KeyControl aKey => this[Key.A];
        public Controls.KeyControl cKey => this[Key.C];
        public Controls.KeyControl dKey => this[Key.D];
        public Controls.KeyControl sKey => this[Key.S];
        public Controls.KeyControl wKey => this[Key.W];
        public Controls.KeyControl spaceKey => this[Key.Space];
        public Controls.KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public Controls.KeyControl leftShiftKey => this[Key.LeftShift];
        public Controls.KeyControl rightShiftKey => this[Key.RightShift];
        public Controls.KeyControl leftArrowKey => this[Key.LeftArrow];
        public Controls.KeyControl rightArrowKey => this[Key.RightArrow];
        public Controls.KeyControl upArrowKey => this[Key.UpArrow];
        public Controls.KeyControl downArrowKey => this[Key.DownArrow];

        internal IEnumerable<Controls.KeyControl> All => _keys.Values;
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl middleButton { get; } = new Controls.ButtonControl();
        public Controls.Vector2Control delta { get; } = new Controls.Vector2Control();
        public Controls.Vector2Control scroll { get; } = new Controls.Vector2Control();
    }

    /// <summary>Ends a frame: press edges and the mouse's per-frame motion are cleared.</summary>
    public static class InputSystem
    {
        public static void EndFrame()
        {
            foreach (var key in Keyboard.current.All) key.EndFrame();
            var mouse = Mouse.current;
            mouse.leftButton.EndFrame();
            mouse.rightButton.EndFrame();
            mouse.middleButton.EndFrame();
            mouse.delta.Set(Vector2.zero);
            mouse.scroll.Set(Vector2.zero);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public void Press()
        {
            if (!isPressed) wasPressedThisFrame = true;
            isPressed = true;
        }

        public void Release() => isPressed = false;

        internal void EndFrame() => wasPressedThisFrame = false;
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class Vector2Control
    {
        private Vector2 _value;

        public Vector2 ReadValue() => _value;

        public void Set(Vector2 value) => _value = value;
    }
}

namespace UnityEngine
{
    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>
        /// Does nothing in this stub, while Unity's Apply uploads the pixels set by SetPixel to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    /// <summary>Records what each OnGUI pass draws: the boxes' rectangles and the labels' text.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static List<string> Drawn { get; private set; } = new List<string>();

        private static List<string> _current = new List<string>();

        /// <summary>
        /// Records only the rectangle as text; the content and style are ignored, while Unity draws
        /// the box with them.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            _current.Add($"[box {position.x:0},{position.y:0} {position.width:0}x{position.height:0}]");

        internal static void Label(string text) => _current.Add(text);

        internal static void BeginFrame() => _current = new List<string>();

        internal static void EndFrame() => Drawn = _current;
    }

    public static class GUILayout
    {
        /// <summary>
        /// Empty here, so labels are not placed inside the area as Unity's GUILayout would place
        /// them.
        /// </summary>
        public static void BeginArea(Rect screenRect) { }

        /// <summary>
        /// The style is ignored here; only the text goes into this frame's Drawn list.
        /// </summary>
        public static void Label(string text, GUIStyle style) => GUI.Label(text);

        public static void EndArea() { }
    }
}
