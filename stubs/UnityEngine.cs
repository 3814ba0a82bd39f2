// Stand-in for the Unity engine, a whole engine that is not rebuilt here: only the members that
// src/ calls, with Unity's names and shapes. The log is standard error; GUI calls are recorded
// and printed by the player (stubs/Player.cs) as the screen, and clicks come from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor }

    public static class Application
    {
        static volatile bool quitting;

        public static int targetFrameRate = -1;

        // Linux stands in for macOS: chmod is real and osascript comes from stubs/.
        public static RuntimePlatform platform
        {
            get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.OSXPlayer; }
        }

        public static bool isBatchMode
        {
            get { return Environment.GetCommandLineArgs().Contains("-batchmode"); }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static string temporaryCachePath
        {
            get { return Path.Combine(Path.GetTempPath(), "Patcher"); }
        }

        /// <summary>
        /// Ends the player at the end of the current frame, with exit code 0.
        /// </summary>
        public static void Quit()
        {
            quitting = true;
        }

        internal static bool TakeQuit()
        {
            var q = quitting;
            quitting = false;
            return q;
        }

        // There is no browser: the URL goes to the log.
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }
    }

    public class Object
    {
    }

    public class MonoBehaviour : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextArea : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogError(object message, Object context)
        {
            Console.Error.WriteLine("Error: " + message + " (" + context.GetType().Name + ")");
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("Exception: " + exception);
        }
    }

    public static class JsonUtility
    {
        // Unity's rule: the public fields of a [Serializable] class.
        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:0.##}, {y:0.##}, {width:0.##}, {height:0.##})");
        }
    }

    /// <summary>
    /// The 2D part of Unity's matrix that GUI rotation uses: x' = m00 x + m01 y + m03,
    /// y' = m10 x + m11 y + m13.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m03, m10, m11, m13;
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyle
    {
        public float fixedWidth;
        public float fixedHeight;

        // There is no font: a character is 7 by 16 units.
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(7 * content.text.Length, 16);
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;
        public static float dpi { get { return 96; } }
        public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080 }; } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum EventType { MouseDown, MouseUp, Repaint, Layout }

    public class Event
    {
        public EventType type;

        public static Event current { get; } = new Event { type = EventType.Repaint };
    }

    public static class GUI
    {
        static readonly Matrix4x4 identity = new Matrix4x4 { m00 = 1, m11 = 1 };

        public static Matrix4x4 matrix = identity;

        // What the current frame draws, and the click it is given, if any.
        internal static readonly List<string> drawn = new List<string>();
        internal static Vector2? click;

        internal static void BeginFrame(Vector2? frameClick)
        {
            drawn.Clear();
            click = frameClick;
            matrix = identity;
        }

        static void Record(string kind, string text, Rect position)
        {
            drawn.Add($"{kind} \"{text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")}\" {position}");
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Box", content.text, position);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", text, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        // True in the frame of a click inside the rect, edges included.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", content.text, position);
            var p = click.GetValueOrDefault();
            return click != null && p.x >= position.xMin && p.x <= position.xMax && p.y >= position.yMin && p.y <= position.yMax;
        }

        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode)
        {
            Record("DrawTexture", $"{image.width}x{image.height}", position);
        }
    }

    public static class GUIUtility
    {
        // GUI.matrix = T(pivot) * R(angle) * T(-pivot) * GUI.matrix
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var rad = angle * Math.PI / 180;
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            var m = GUI.matrix;
            var tx = pivotPoint.x - c * pivotPoint.x + s * pivotPoint.y;
            var ty = pivotPoint.y - s * pivotPoint.x - c * pivotPoint.y;
            GUI.matrix = new Matrix4x4
            {
                m00 = c * m.m00 - s * m.m10, m01 = c * m.m01 - s * m.m11, m03 = c * m.m03 - s * m.m13 + tx,
                m10 = s * m.m00 + c * m.m10, m11 = s * m.m01 + c * m.m11, m13 = s * m.m03 + c * m.m13 + ty
            };
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        // The scenes' content is not part of the project: the load goes to the log.
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            Debug.Log($"LoadScene: {sceneBuildIndex} ({mode})");
        }
    }
}
