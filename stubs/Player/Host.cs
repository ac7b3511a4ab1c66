/*
 * Stand-in for the Unity player's run: it runs the [RuntimeInitializeOnLoadMethod] hooks in load
 * order around building the scene, then the frame loop on the main thread with its
 * SynchronizationContext. Unity's window and devices are replaced by text: each line is a command
 * (click, type, toggle, slide, key, hold, mouse, lclick, rclick, wait, show, quit) and `show`
 * prints what a player would see.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Casino.Player;

public sealed class Host
{
    const float FrameSeconds = 1f / 60;
    readonly ConcurrentQueue<string> commands = new();
    readonly List<(string Path, float Until)> held = new();
    float busyUntil;
    public TextWriter Output { get; set; } = Console.Out;

    /// <summary>The assemblies whose start-up hooks run: the engine's and the game's.</summary>
    static readonly Assembly[] GameAssemblies =
        [typeof(UnityEngine.Object).Assembly, typeof(Casino.Common.NetworkRole).Assembly, typeof(Casino.Client.ClientConfig).Assembly];

    public void Start()
    {
        SynchronizationContext.SetSynchronizationContext(PlayerLoop.Context);
        PlayerLoop.RunInitializers(GameAssemblies, RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
        Resources.Folders.Add(Path.Combine(AppContext.BaseDirectory, "Resources"));
        Scene.Build();
        PlayerLoop.RunInitializers(GameAssemblies, RuntimeInitializeLoadType.AfterSceneLoad);
    }

    /// <summary>Queues a command line; it runs at the start of a frame.</summary>
    public void Enqueue(string line) => commands.Enqueue(line);

    /// <summary>True while a wait or a hold still has time to run.</summary>
    public bool Busy => Time.unscaledTime < busyUntil;
    public bool HasWork => Busy || !commands.IsEmpty;

    /// <summary>One frame: due commands, input, then the engine's frame.</summary>
    public void Frame(float deltaTime = FrameSeconds)
    {
        foreach (var (path, _) in held.Where(h => h.Until <= Time.unscaledTime).ToList())
        {
            InputSystem.SetButton(path, false);
            held.RemoveAll(h => h.Path == path);
        }
        // One command a frame, so each one's effect is there for the next, as a player's would be.
        if (!Busy && commands.TryDequeue(out var line))
        {
            try { Run(line.Trim()); }
            catch (Exception e) { Output.WriteLine("! " + e.Message); }
        }
        InputSystem.Update();
        PlayerLoop.Frame(deltaTime);
        InputSystem.EndFrame();
        foreach (var (path, until) in held.ToList())
            if (until < 0) { InputSystem.SetButton(path, false); held.Remove((path, until)); }
    }

    /// <summary>Runs frames in real time until Application.Quit.</summary>
    public void RunLoop()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var last = clock.Elapsed.TotalSeconds;
        while (!Application.isQuitting)
        {
            var now = clock.Elapsed.TotalSeconds;
            Frame(Mathf.Clamp((float)(now - last), 0.001f, 0.1f));
            last = now;
            var spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
        PlayerLoop.Shutdown();
    }

    void Run(string line)
    {
        if (line.Length == 0 || line.StartsWith('#')) return;
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException("usage: " + parts[0] + " needs more arguments");
        float Number(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        switch (parts[0])
        {
            case "click": Click(line[6..].Trim()); break;
            case "type":
            {
                var field = Find<TextField>(Arg(1));
                field.Focus();
                field.value = parts.Length > 2 ? parts[2] : "";
                break;
            }
            case "toggle": Find<Toggle>(Arg(1)).value = Arg(2) == "on"; break;
            case "slide": Find<Slider>(Arg(1)).value = Number(2); break;
            case "key": Press(Arg(1), -1); break;
            case "hold": Press(Arg(1), Number(2)); break;
            case "mouse": InputSystem.SetPointer(new Vector2(Number(1), Number(2))); break;
            case "lclick": Press("<Mouse>/leftButton", -1); break;
            case "rclick": Press("<Mouse>/rightButton", -1); break;
            case "wait": busyUntil = Time.unscaledTime + Number(1); break;
            case "show": Output.Write(Show()); Output.Flush(); break;
            case "quit": Application.Quit(); break;
            default: throw new ArgumentException("unknown command: " + parts[0]);
        }
    }

    /// <summary>Presses a control; a negative time releases it on the next frame, a hold blocks later commands.</summary>
    void Press(string path, float seconds)
    {
        if (!InputSystem.SetButton(path, true)) throw new ArgumentException("no such control: " + path);
        held.Add((path, seconds < 0 ? -1 : Time.unscaledTime + seconds));
        if (seconds > 0) busyUntil = Time.unscaledTime + seconds;
        // A focused text field gets the key as well, as UI Toolkit would deliver it.
        if (FocusedElement() is { } focused && KeyCodeOf(path) is { } code and not KeyCode.None)
            focused.SendEvent(new KeyDownEvent { keyCode = code });
    }

    static KeyCode? KeyCodeOf(string path) => path.ToLowerInvariant() switch
    {
        "<keyboard>/enter" => KeyCode.Return,
        "<keyboard>/numpadenter" => KeyCode.KeypadEnter,
        "<keyboard>/escape" => KeyCode.Escape,
        "<keyboard>/tab" => KeyCode.Tab,
        _ => KeyCode.None,
    };

    static VisualElement? FocusedElement() =>
        UIDocument.Active.Select(d => d.rootVisualElement?.panel?.focusController?.focusedElement).OfType<VisualElement>().FirstOrDefault();

    static IEnumerable<VisualElement> Shown() =>
        UIDocument.Active.Where(d => d.rootVisualElement != null).SelectMany(d => d.rootVisualElement.Descendants()).Where(e => e.IsShown());

    /// <summary>A shown element by name, else by class or text; "NAME N" picks the Nth match.</summary>
    static T Find<T>(string key) where T : VisualElement
    {
        var index = 1;
        var space = key.LastIndexOf(' ');
        if (space > 0 && int.TryParse(key[(space + 1)..], out var n)) (key, index) = (key[..space], n);
        var matches = Shown().OfType<T>().Where(e => e.name == key).ToList();
        if (matches.Count == 0) matches = Shown().OfType<T>().Where(e => e.ClassListContains(key) || (e as TextElement)?.text == key).ToList();
        return matches.Count >= index ? matches[index - 1] : throw new ArgumentException($"no {typeof(T).Name} '{key}' on screen");
    }

    static void Click(string key)
    {
        var button = Find<Button>(key);
        if (!button.enabledInHierarchy) throw new ArgumentException($"'{key}' is disabled");
        button.Click();
    }

    /// <summary>Text without its rich-text tags, on one line.</summary>
    internal static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " / ");

    /// <summary>What a player would see: the displayed UI, then the world's signs and buttons.</summary>
    public static string Show()
    {
        var text = new StringBuilder("--- screen\n");
        var printed = new HashSet<VisualElement>();
        foreach (var e in Shown())
        {
            if (e.parent != null && printed.Contains(e.parent)) { printed.Add(e); continue; }
            // A row of labels (a history row, a character row) prints as one line.
            var cells = e.Children().Where(c => c.IsDisplayed()).ToList();
            if (cells.Count > 1 && e.GetClasses().Any(c => c.EndsWith("row")) && cells.All(c => c is Label && c.GetType() == typeof(Label)))
            {
                text.Append("  ").Append(Plain(string.Join("  ", cells.Select(c => ((Label)c).text)))).Append('\n');
                printed.Add(e);
                continue;
            }
            var name = e.name.Length > 0 ? e.name : string.Join(".", e.GetClasses());
            var line = e switch
            {
                Button b => $"[{b.text}] ({name}){(b.enabledInHierarchy ? "" : " disabled")}{(b.GetClasses().Any(c => c.EndsWith("--active")) ? " active" : "")}",
                TextField f => $"{f.label ?? name}: \"{(f.isPasswordField ? new string('*', f.value.Length) : f.value)}\" ({name})",
                Toggle t => $"[{(t.value ? "x" : " ")}] {t.label} ({name})",
                Slider s => $"{s.label}: {s.value.ToString("0.00", CultureInfo.InvariantCulture)} ({name})",
                Label l when l.text.Length > 0 => Plain(l.text),
                _ => null,
            };
            if (line != null) text.Append("  ").Append(line).Append('\n');
        }
        text.Append(World.Describe());
        return text.ToString();
    }
}
