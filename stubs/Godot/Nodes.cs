// Stand-in for the Godot 4 engine's node and control classes (the engine can't be had here): only the types
// and members the launcher calls, in the shapes of GodotSharp 4.4, holding plain values. The host in
// SceneTree.cs runs the frames and shows the screen as text.
namespace Godot;

public class GodotObject
{
    internal bool Freed;
    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;
}

public class Node : GodotObject
{
    internal readonly List<Node> Children = new();
    internal Node? Parent;
    internal SceneTree? Tree;

    /// <summary>
    /// Godot calls _Ready on a child that enters a live tree and rejects one that still has a
    /// parent; this stub does neither, so only the scene given to SceneTree gets _Ready.
    /// </summary>
    public void AddChild(Node child)
    {
        Children.Add(child);
        child.Parent = this;
    }

    public Node[] GetChildren() => Children.ToArray();
    public int GetChildCount() => Children.Count;
    public SceneTree GetTree() => Parent?.GetTree() ?? Tree!;
    public void QueueFree() => SceneTree.FreeQueue.Add(this);

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
}

public class CanvasItem : Node
{
    private bool visible = true;
    public event Action? VisibilityChanged;
    public Color Modulate { get; set; } = Colors.White;
    public bool ClipContents { get; set; }

    public bool Visible
    {
        get => visible;
        set
        {
            // Raised only when this node's own flag flips; Godot also raises it when a parent's
            // visibility changes this node's visibility in the tree.
            if (visible == value) return;
            visible = value;
            VisibilityChanged?.Invoke();
        }
    }
}

public class Control : CanvasItem
{
    public enum LayoutPreset { FullRect = 15 }
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum CursorShape { Arrow = 0, PointingHand = 2 }

    public Theme? Theme { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public string TooltipText { get; set; } = "";
    public CursorShape MouseDefaultCursorShape { get; set; }

    /// <summary>
    /// These layout, focus and theme calls do nothing here, while Godot applies them.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset) { }
    public void GrabFocus() { }
    public void AddThemeConstantOverride(string name, int constant) { }
    public void AddThemeFontSizeOverride(string name, int fontSize) { }
    public void AddThemeColorOverride(string name, Color color) { }
    public void AddThemeStyleboxOverride(string name, StyleBox stylebox) { }
}

public class Container : Control { }
public class BoxContainer : Container { }
public class VBoxContainer : BoxContainer { }
public class HBoxContainer : BoxContainer { }
public class CenterContainer : Container { }
public class MarginContainer : Container { }
public class PanelContainer : Container { }
public class HFlowContainer : Container { }

public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public static class TextServer
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
}

public class BaseButton : Control
{
    public event Action? Pressed;
    public bool Disabled { get; set; }
    internal void Press() => Pressed?.Invoke();
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
}

public class LinkButton : BaseButton
{
    public enum UnderlineMode { Always, OnHover, Never }
    public string Text { get; set; } = "";
    public UnderlineMode Underline { get; set; }
}

public class LineEdit : Control
{
    public event Action<string>? TextSubmitted;
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    internal void Submit() => TextSubmitted?.Invoke(Text);
}

public class Range : Control
{
    public double MaxValue { get; set; } = 100;
    /// <summary>
    /// Not clamped to MaxValue here, unlike Godot's Range.
    /// </summary>
    public double Value { get; set; }
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

/// <summary>A window of its own, hidden until popped up (a CanvasItem here only to share Visible).</summary>
public class Window : CanvasItem
{
    public Window() => Visible = false;
    public string Title { get; set; } = "";

    public void Hide() => Visible = false;
    public void PopupCentered() => Visible = true;
}

public class ConfirmationDialog : Window
{
    internal readonly List<(string Text, string Action)> Extra = new();
    public event Action? Confirmed;
    public event Action<string>? CustomAction;
    public string DialogText { get; set; } = "";
    public string OkButtonText { get; set; } = "OK";
    public string CancelButtonText { get; set; } = "Cancel";

    /// <summary>
    /// The right argument is ignored here; Godot uses it to place the button to the right of OK and
    /// Cancel.
    /// </summary>
    public void AddButton(string text, bool right = false, string action = "") => Extra.Add((text, action));

    /// <summary>Presses the dialog's button with that text: OK hides and confirms, Cancel hides, an added
    /// button raises its action and leaves the dialog open.</summary>
    internal bool Press(string text)
    {
        if (text == OkButtonText) { Hide(); Confirmed?.Invoke(); }
        else if (text == CancelButtonText) Hide();
        else if (Extra.FindIndex(b => b.Text == text) is var i and >= 0) CustomAction?.Invoke(Extra[i].Action);
        else return false;
        return true;
    }
}
