using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The start: does the engine's part. Loads the "Splash" scene, reads one command a line from the
/// script file given, or from standard input, steps frames and prints the game's log. The options
/// --marketing and --no-editor set the main scene's marketing mode and editor switch.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Application.logMessageReceived += (condition, stackTrace, type) =>
            Console.WriteLine(type == LogType.Log ? condition : "[" + type + "] " + condition + (type == LogType.Exception ? "\n" + stackTrace : ""));

        Scenes.EnableMarketingMode = args.Contains("--marketing");
        Scenes.EnableEditor = !args.Contains("--no-editor");
        string script = args.FirstOrDefault(arg => !arg.StartsWith("--"));

        // The scene is built at the first frame, so that what the script plugs in before is there.
        Scenes.RegisterAll();
        SceneManager.LoadScene(Scenes.Splash);

        TextReader input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            if (words[0] == "quit")
                break;
            try
            {
                Run(words);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                Console.WriteLine("? " + line + ": " + e.Message);
            }
        }
        return 0;
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "frames":
                StepFrames(int.Parse(words[1]));
                break;
            case "press":
            case "release":
                SetAction(ActionId(words[1]), words[0] == "press" ? 1.0f : 0.0f, words.Length > 2 ? words[2] : null);
                break;
            case "axis":
                SetAction(ActionId(words[1]), float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture), words.Length > 3 ? words[3] : null);
                break;
            case "key":
                EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                break;
            case "mouse":
                EngineHost.SetMousePosition(new Vector3(float.Parse(words[1]), float.Parse(words[2]), 0.0f));
                InputHost.MouseMoved();
                break;
            case "click":
                PointerHost.Click(Find(words[1]));
                break;
            case "select":
                EventSystem.current.SetSelectedGameObject(Find(words[1]));
                break;
            case "plug":
                Console.WriteLine("joystick " + InputHost.PlugJoystick().id + " plugged");
                break;
            case "unplug":
                InputHost.UnplugJoystick(int.Parse(words[1]));
                break;
            case "dump":
                Console.Write(Dump());
                break;
            default:
                throw new ArgumentException("unknown command");
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    // Frames run at the engine's pace, 60 a second, so that the game's worker threads (the track's
    // heightmap, the terrain) have the time they have in the engine.
    private static void StepFrames(int count)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 1; frame <= count; ++frame)
        {
            EngineHost.Step();
            TimeSpan wait = TimeSpan.FromSeconds(frame * EngineHost.FrameDeltaTime) - clock.Elapsed;
            if (wait > TimeSpan.Zero)
                System.Threading.Thread.Sleep(wait);
        }
    }

    // An action by id or by its RewiredActions name.
    private static int ActionId(string word)
    {
        int id;
        if (int.TryParse(word, out id))
            return id;
        FieldInfo field = typeof(RewiredActions).GetField(word);
        if (field == null)
            throw new ArgumentException("no action " + word);
        return (int)field.GetValue(null);
    }

    // Without a player, the value comes from the first joystick, else the keyboard, and reaches every
    // player that holds that controller, as a real press does. A player's press right after a mouse
    // move is the mouse's.
    private static void SetAction(int actionId, float value, string playerWord)
    {
        if (playerWord != null)
        {
            Player player = playerWord == "system" ? ReInput.players.GetSystemPlayer() : ReInput.players.GetPlayer(int.Parse(playerWord));
            Controller last = ReInput.controllers.GetLastActiveController();
            InputHost.SetAxis(player.id, actionId, value, last != null && last.type == ControllerType.Mouse ? last : null);
            return;
        }
        Controller source = ReInput.controllers.Joysticks.Count > 0 ? (Controller)ReInput.controllers.Joysticks[0] : ReInput.players.GetPlayer(0).controllers.Keyboard;
        foreach (Player player in ReInput.players.GetPlayers(true))
        {
            if (player.controllers.ContainsController(source.type, source.id))
                InputHost.SetAxis(player.id, actionId, value, source);
        }
    }

    // A path of object names from a root, e.g. "Canvas/Menu/Play"; NAME#N is the N-th (from 1) of the
    // siblings of that name, e.g. "List/Item(Clone)#3".
    private static GameObject Find(string path)
    {
        IEnumerable<Transform> found = null;
        foreach (string part in path.Split('/'))
        {
            string[] nameAndIndex = part.Split('#');
            int skip = nameAndIndex.Length > 1 ? int.Parse(nameAndIndex[1]) - 1 : 0;
            int take = nameAndIndex.Length > 1 ? 1 : int.MaxValue;
            Func<IEnumerable<Transform>, IEnumerable<Transform>> named = siblings => siblings.Where(t => t.name == nameAndIndex[0]).Skip(skip).Take(take);
            found = found == null ? named(Roots()) : found.SelectMany(parent => named(parent.Cast<Transform>()));
        }
        Transform first = found.FirstOrDefault();
        if (first == null)
            throw new ArgumentException("no object " + path);
        return first.gameObject;
    }

    private static IEnumerable<Transform> Roots()
    {
        return UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null);
    }

    //------------------------------------------------------------------------------------------------------------------
    // What the screen shows: the active objects, their texts and images, and the selection.
    private static string Dump()
    {
        StringBuilder text = new StringBuilder();
        foreach (Transform root in Roots())
            Dump(root, 0, text);
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        text.AppendLine("selected: " + (selected != null ? NameOf(selected.transform) : "none"));
        return text.ToString();
    }

    // NAME#N when siblings share the name, as click and select take it.
    private static string NameOf(Transform transform)
    {
        if (transform.parent == null)
            return transform.name;
        Transform[] named = transform.parent.Cast<Transform>().Where(t => t.name == transform.name).ToArray();
        return named.Length > 1 ? transform.name + "#" + (Array.IndexOf(named, transform) + 1) : transform.name;
    }

    private static void Dump(Transform transform, int depth, StringBuilder text)
    {
        if (!transform.gameObject.activeInHierarchy)
            return;
        StringBuilder line = new StringBuilder(new string(' ', depth * 2) + transform.name);
        Text label = transform.GetComponent<Text>();
        if (label != null && label.enabled)
            line.Append(" \"" + label.text + "\"");
        Graphic graphic = transform.GetComponent<Graphic>();
        if (graphic != null && graphic.enabled)
            line.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, " alpha={0:0.##}", graphic.canvasRenderer.GetAlpha() * graphic.color.a));
        Selectable selectable = transform.GetComponent<Selectable>();
        if (selectable != null && !selectable.interactable)
            line.Append(" (disabled)");
        Toggle toggle = transform.GetComponent<Toggle>();
        if (toggle != null)
            line.Append(toggle.isOn ? " [x]" : " [ ]");
        text.AppendLine(line.ToString());
        foreach (Transform child in transform)
            Dump(child, depth + 1, text);
    }
}
