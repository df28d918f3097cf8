/*
 * Stand-in for the game that hosts the mods. Its game folder (the first argument, else the folder
 * of this program) holds Mods/ and UserData/. It loads the mods through the stand-in loader, loads
 * the park and then reads a player's actions as commands, one a line, from standard input, to the
 * end of input. A frame is 1/30 s: input, every mod's OnUpdate, then OnLateUpdate, particles, then
 * OnGUI, on a 1920x1080 screen.
 */
using System.Globalization;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Game;

/// <summary>
/// Main loads the mods and then the park, and hands each input line to Run. Commands that pass time
/// do so through Frame, which steps time by a fixed 1/30 s, unlike Unity, where the delta follows
/// real time.
/// </summary>
internal static class Program
{
    private const float FrameSeconds = 1f / 30f;
    private static int s_sceneIndex;
    private static float s_breakdanceSpeed, s_breakdanceAngle, s_flipperSpeed, s_flipperAngle, s_flipperTilt;
    private static Vector2 s_pointer;

    private static void Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Environment.CurrentDirectory = folder;
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        MelonHost.LoadMods(Path.Combine(folder, "Mods"));
        LoadScene(Park.SceneName);
        string line;
        while ((line = Console.ReadLine()) != null && Run(line.Trim())) { }
        MelonHost.Quit();
    }

    /// <summary>Runs one command; false ends the game.</summary>
    private static bool Run(string command)
    {
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "quit": return false;
            case "scene": LoadScene(command.Substring(6).Trim()); break;
            // A wait of 1.5 seconds runs 45 frames.
            case "wait": for (int i = 0, n = (int)MathF.Round(F(1) * 30f); i < n; i++) Frame(); break;
            case "keys": Frame(words[1].Split('+')); Frame(); break;
            case "click":
                s_pointer = new Vector2(F(1), F(2));
                Frame(pressed: true);
                // A click is one frame with the button held, then one frame with it released that
                // passes the click to GUI.
                Frame(click: s_pointer);
                break;
            case "drag":
                float from = F(1), to = F(3);
                s_pointer = new Vector2(from, F(2));
                Frame(pressed: true);
                // Dragging from x 100 to 600 gives 200, 300, 400, 500 and 600 over five held
                // frames, then a release frame.
                for (int i = 1; i <= 5; i++) { s_pointer.x = from + (to - from) * i / 5f; Frame(pressed: true); }
                Frame();
                break;
            case "spin" when words[1] == "breakdance": s_breakdanceSpeed = F(2); break;
            case "spin" when words[1] == "flipper": s_flipperSpeed = F(2); break;
            case "tilt": s_flipperTilt = F(2); break;
            case "camera":
                var camera = Camera.main.transform;
                camera.position = new Vector3(F(1), F(2), F(3));
                if (words.Length > 5) camera.rotation = Quaternion.Euler(F(5), F(4), 0f);
                break;
            case "weather": Park.Weather.WeatherButtons[int.Parse(words[1]) - 1].onClick.Invoke(); break;
            case "screen":
                foreach (var d in GUI.LastFrame)
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1}, {2}, {3}, {4}) {5}", d.Kind, d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, d.Text));
                break;
            case "objects": PrintObjects(words.Length > 1 ? command.Substring(8) : ""); break;
            default: Console.WriteLine("Unbekannter Befehl: " + command); break;
        }
        return true;
    }

    private static void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        if (name == Park.SceneName) Park.Build(); else Park.AddCamera();
        MelonHost.SceneWasLoaded(s_sceneIndex++, name);
    }

    private static void Frame(string[] keys = null, bool pressed = false, Vector2? click = null)
    {
        Time.unscaledDeltaTime = FrameSeconds;
        Time.unscaledTime += FrameSeconds;
        keys ??= Array.Empty<string>();
        var keyboard = Keyboard.current;
        keyboard.leftCtrlKey.SetState(keys.Contains("ctrl"));
        keyboard.leftAltKey.SetState(keys.Contains("alt"));
        var fKeys = new[] { keyboard.f4Key, keyboard.f5Key, keyboard.f6Key, keyboard.f7Key, keyboard.f8Key, keyboard.f9Key, keyboard.f10Key, keyboard.f11Key, keyboard.f12Key };
        for (int i = 0; i < fKeys.Length; i++) fKeys[i].SetState(keys.Contains("F" + (i + 4)));
        // Commands use a top-left origin, and the Input System's mouse uses a bottom-left one, so
        // on the 1080-high screen a y of 100 becomes 980.
        Mouse.current.position.SetState(new Vector2(s_pointer.x, Screen.height - s_pointer.y));
        Mouse.current.leftButton.SetState(pressed);
        TurnRides();
        MelonHost.Update();
        MelonHost.LateUpdate();
        ParticleSystem.StepAll(FrameSeconds);
        GUI.BeginFrame(click);
        MelonHost.GUI();
        GUI.EndFrame();
    }

    /// <summary>Turns the ride plates; the Breakdance crosses also turn about their own axes.</summary>
    private static void TurnRides()
    {
        s_breakdanceAngle += s_breakdanceSpeed * FrameSeconds;
        s_flipperAngle += s_flipperSpeed * FrameSeconds;
        if (Park.BreakdancePlate != null)
        {
            Park.BreakdancePlate.localRotation = Quaternion.AngleAxis(s_breakdanceAngle, Vector3.up);
            for (int i = 0; i < Park.BreakdanceCrosses.Count; i++)
                Park.BreakdanceCrosses[i].localRotation = Quaternion.AngleAxis(60f * i + 2f * s_breakdanceAngle, Vector3.up);
        }
        if (Park.FlipperPlate != null)
            Park.FlipperPlate.localRotation = Quaternion.AngleAxis(s_flipperTilt, Vector3.right) * Quaternion.AngleAxis(s_flipperAngle, Vector3.up);
    }

    /// <summary>Every live object whose name starts with prefix, with what a player could see of it.</summary>
    private static void PrintObjects(string prefix)
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (!go.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var path = go.name;
            for (var t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            var line = path + " | active=" + go.activeInHierarchy;
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                var material = renderer.sharedMaterial;
                line += " | renderer=" + (renderer.enabled ? "on" : "off") + " | material=" + (material == null ? "-" : material.name + " _SnowCoverage=" + material.GetFloat("_SnowCoverage").ToString("F3", CultureInfo.InvariantCulture));
            }
            var particles = go.GetComponent<ParticleSystem>();
            if (particles != null) line += " | particles=" + particles.particleCount;
            Console.WriteLine(line);
        }
    }
}
