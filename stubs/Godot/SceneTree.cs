// Stand-in for the Godot 4 engine's main loop and its host (the engine can't be had here); the host is the
// launcher's start. It puts Main into a tree, runs frames about 60 a second, prints the visible screen as text
// after a frame that changed it, and takes typed commands: click TEXT, type PLACEHOLDER = TEXT,
// enter PLACEHOLDER, quit. Tests drive Main through the same calls.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Godot;

public class SceneTree
{
    internal static readonly List<Node> FreeQueue = new();
    private readonly Node root = new();
    private readonly EngineContext context = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double lastFrame;

    public bool Quitting { get; private set; }
    public void Quit() => Quitting = true;

    /// <summary>Puts the scene into the tree and calls its _Ready on the engine's thread.</summary>
    public SceneTree(Node scene)
    {
        root.Tree = this;
        root.AddChild(scene);
        OnEngineThread(scene._Ready);
    }

    /// <summary>One frame: the awaited continuations, _Process with the real delta, then the queued frees.</summary>
    public void Frame() => OnEngineThread(() =>
    {
        context.RunQueued();
        var now = clock.Elapsed.TotalSeconds;
        var delta = now - lastFrame;
        lastFrame = now;
        foreach (var node in Walk(root).ToList())
            if (!node.Freed) node._Process(delta);
        foreach (var node in FreeQueue.ToList())
        {
            node.Parent?.Children.Remove(node);
            node.Parent = null;
            foreach (var gone in Walk(node)) gone.Freed = true;
        }
        FreeQueue.Clear();
    });

    /// <summary>What is shown: a line a label, button ([text]), link (&lt;text&gt;), field, bar or dialog.</summary>
    public string Screen() => string.Join("\n", Lines(root)) + "\n";

    /// <summary>Carries out a typed command; answers what went wrong, or null.</summary>
    public string? Command(string line)
    {
        var text = line.Trim();
        var (verb, argument) = text.IndexOf(' ') is var space and > 0 ? (text[..space], text[(space + 1)..]) : (text, "");
        var shown = Walk(root).Where(IsShown).ToList();
        string? error = null;
        OnEngineThread(() =>
        {
            switch (verb)
            {
                case "click":
                    if (shown.OfType<ConfirmationDialog>().Any(d => d.Press(argument))) break;
                    var button = shown.OfType<BaseButton>().FirstOrDefault(b =>
                        !b.Disabled && (b is Button { Text: var t } && t == argument || b is LinkButton { Text: var k } && k == argument));
                    if (button != null) button.Press(); else error = "нет такой кнопки: " + argument;
                    break;
                case "type" or "enter":
                    var parts = argument.Split(" = ", 2);
                    var field = shown.OfType<LineEdit>().FirstOrDefault(f => f.PlaceholderText == parts[0].Trim());
                    if (field == null) error = "нет такого поля: " + parts[0];
                    else if (verb == "enter") field.Submit();
                    else field.Text = parts.Length > 1 ? parts[1] : "";
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    error = "команды: click ТЕКСТ, type ПОЛЕ = ТЕКСТ, enter ПОЛЕ, quit";
                    break;
            }
        });
        return error;
    }

    private void OnEngineThread(Action action)
    {
        var outer = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try { action(); }
        catch (Exception e) { Console.Error.WriteLine("ERROR: " + e); } // as the engine: logged, the loop goes on
        finally { SynchronizationContext.SetSynchronizationContext(outer); }
    }

    private static IEnumerable<Node> Walk(Node node) => node.Children.ToList().SelectMany(Walk).Prepend(node);

    private static bool IsShown(Node node) =>
        node is not CanvasItem { Visible: false } && (node.Parent == null || IsShown(node.Parent));

    private static IEnumerable<string> Lines(Node node)
    {
        if (node is CanvasItem { Visible: false }) return Array.Empty<string>();
        var own = node switch
        {
            Label { Text.Length: > 0 } label => label.Text,
            Button button => $"[{button.Text}]" + (button.Disabled ? " (неактивна)" : ""),
            LinkButton { Text.Length: > 0 } link => $"<{link.Text}>",
            LineEdit field => $"{field.PlaceholderText}: {(field.Secret ? new string('*', field.Text.Length) : field.Text)}",
            ProgressBar bar => $"{100 * bar.Value / bar.MaxValue:0}%",
            TextureRect { Texture: not null } => "(картинка)",
            PanelContainer => "----",
            ConfirmationDialog d => $"== {d.Title} ==\n{d.DialogText}\n"
                + string.Join(" ", new[] { d.OkButtonText, d.CancelButtonText }.Concat(d.Extra.Select(b => b.Text)).Select(t => $"[{t}]")),
            _ => null,
        };
        var children = node.Children.Select(c => Lines(c).ToList()).Where(l => l.Count > 0).ToList();
        // A row of single lines stays one line, as the row does on screen.
        var below = node is HBoxContainer && children.All(l => l.Count == 1)
            ? new[] { string.Join("   ", children.Select(l => l[0])) }.Where(l => l.Length > 0)
            : children.SelectMany(l => l);
        return own == null ? below : below.Prepend(own);
    }

    /// <summary>Queues continuations that awaits post back, and runs them between frames on the engine's thread.</summary>
    private sealed class EngineContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> queue = new();
        public override void Post(SendOrPostCallback d, object? state) => queue.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;

        public void RunQueued()
        {
            for (var n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.Callback(item.State); }
                catch (Exception e) { Console.Error.WriteLine("ERROR: " + e); }
            }
        }
    }
}

/// <summary>The start: Main in a tree, frames until it quits, commands read from standard input.</summary>
public static class Host
{
    public static void Main()
    {
        var typed = new ConcurrentQueue<string>();
        new Thread(() => { while (Console.ReadLine() is { } line) typed.Enqueue(line); }) { IsBackground = true }.Start();
        var tree = new SceneTree(new Elvidor.Main());
        var shown = "";
        while (!tree.Quitting)
        {
            while (typed.TryDequeue(out var line))
                if (tree.Command(line) is { } error) Console.WriteLine("! " + error);
            tree.Frame();
            var screen = tree.Screen();
            if (screen != shown) Console.Write("========\n" + screen);
            shown = screen;
            Thread.Sleep(16);
        }
    }
}
