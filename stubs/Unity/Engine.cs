/*
 * Stand-in for Unity's engine services: the frame loop (EngineLoop, which the start drives),
 * keyboard input, time, the screen, textures with real image decoding, and the immediate-mode GUI,
 * which here keeps the text of the last pass for the start to print.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using StbImageSharp;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    /// <summary>
    /// The start's stand-in for Unity's player loop: one call runs one frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly StringBuilder Gui = new StringBuilder();
        private static string _click;

        /// <summary>The text that the last OnGUI pass drew.</summary>
        public static string LastGui { get; private set; } = "";

        /// <summary>Holds the key down for the next frame.</summary>
        public static void Press(KeyCode key) => Input.Pending.Add(key);

        /// <summary>The GUI button with this label reports a click in the next OnGUI pass.</summary>
        public static void Click(string label) => _click = label;

        public static void Frame()
        {
            Input.Down = new HashSet<KeyCode>(Input.Pending);
            Input.Pending.Clear();
            Send("Update");
            Send("LateUpdate");
            Gui.Clear();
            Send("OnGUI");
            LastGui = Gui.ToString();
            _click = null;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b.enabled && b != null) GameObject.Message(b, message);
        }

        internal static void Draw(string text) => Gui.AppendLine(text);

        internal static bool Clicked(string label)
        {
            if (label != _click) return false;
            _click = null;
            return true;
        }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextureFormat { RGBA32, RGB24 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] Pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG data and takes its size; false for data that is no image. The pixels
        /// go to the GPU in Unity, which this stand-in has not, so none are kept.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public bool wordWrap;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
    }

    /// <summary>
    /// Draws nothing: each call adds its text to the pass, and a button reports the click that the
    /// start asked for.
    /// </summary>
    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style)
        {
            EngineLoop.Draw("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text) => EngineLoop.Draw(text);

        public static bool Button(string text)
        {
            EngineLoop.Draw("[" + text + "]");
            return EngineLoop.Clicked(text);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }
}
