// Stand-in for the Unity player: Main loads scene 0 (PatchClient and PatchClientGUI, with the
// values the scene would hold) and runs it as the engine does: Awake on each script, then Start,
// then frames of OnGUI (none in batch mode) at Application.targetFrameRate until Application.Quit.
// A frame's drawing is written to standard output when it differs from the frame before; each
// line "X Y" on standard input is a click at that point in the next frame.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class Player
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static readonly ConcurrentQueue<Vector2> clicks = new ConcurrentQueue<Vector2>();
    static Thread mouse;

    public static int Main()
    {
        var gui = new PatchClientGUI();
        SetSceneValues(gui);
        Run(new PatchClient(), gui);
        return 0;
    }

    // Sets what scene 0 holds for PatchClientGUI, as Unity's serializer sets private serialized
    // fields.
    static void SetSceneValues(PatchClientGUI gui)
    {
        var stylesType = typeof(PatchClientGUI).GetNestedType("ResolutionStyles", BindingFlags.NonPublic);
        var modeType = typeof(PatchClientGUI).GetNestedType("ResolutionMode", BindingFlags.NonPublic);
        var styles = Array.CreateInstance(stylesType, 2);
        for (var i = 0; i < styles.Length; i++)
        {
            float scale = i + 1;
            var s = Activator.CreateInstance(stylesType, true);
            Set(s, "resolutionMode", Enum.Parse(modeType, i == 0 ? "MODE_2K" : "MODE_4K"));
            Set(s, "scaleFac", scale);
            Set(s, "border", 2 * scale);
            Set(s, "margin", 8 * scale);
            Set(s, "smallspace", 8 * scale);
            Set(s, "largespace", 16 * scale);
            foreach (var f in stylesType.GetFields().Where(f => f.FieldType == typeof(GUIStyle)))
                f.SetValue(s, new GUIStyle());
            styles.SetValue(s, i);
        }

        Set(gui, "availableResolutionStyles", styles);
        // Blank placeholder for the spinner art.
        gui.spinnerImage = new Texture2D(32, 32);
    }

    static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, Members).SetValue(target, value);
    }

    /// <summary>
    /// Runs a scene made of these scripts until Application.Quit.
    /// </summary>
    public static void Run(params MonoBehaviour[] scene)
    {
        var window = !Application.isBatchMode;
        if (window && mouse == null)
        {
            mouse = new Thread(ReadClicks) { IsBackground = true };
            mouse.Start();
        }

        foreach (var script in scene)
            Call(script, "Awake");
        foreach (var script in scene)
            Call(script, "Start");

        var screen = new string[0];
        var frames = 0;
        var frame = Stopwatch.StartNew();
        bool quit;
        do
        {
            Time.deltaTime = (float)frame.Elapsed.TotalSeconds;
            frame.Restart();
            frames++;
            if (window)
            {
                GUI.BeginFrame(clicks.TryDequeue(out var click) ? click : (Vector2?)null);
                foreach (var script in scene)
                    Call(script, "OnGUI");
                if (!GUI.drawn.SequenceEqual(screen))
                {
                    screen = GUI.drawn.ToArray();
                    Console.WriteLine($"--- frame {frames}");
                    foreach (var line in screen)
                        Console.WriteLine(line);
                }
            }

            quit = Application.TakeQuit();
            if (!quit && Application.targetFrameRate > 0)
                Thread.Sleep(Math.Max(0, 1000 / Application.targetFrameRate - (int)frame.ElapsedMilliseconds));
        } while (!quit);
    }

    // Unity calls these methods by name, private ones too, and logs what they throw.
    static void Call(MonoBehaviour script, string method)
    {
        try
        {
            script.GetType().GetMethod(method, Members, Type.EmptyTypes)?.Invoke(script, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
    }

    static void ReadClicks()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var xy = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                clicks.Enqueue(new Vector2(x, y));
        }
    }
}
