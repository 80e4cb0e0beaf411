// Stand-in for the Godot 4 engine's values, images and servers (the engine can't be had here): plain values, no
// rendering; what would reach the desktop is printed instead.
namespace Godot;

public enum Error { Ok = 0, Failed = 1, FileUnrecognized = 15 }

public struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1) => (R, G, B, A) = (r, g, b, a);

    /// <summary>"rrggbb" or "#rrggbb", as Godot's html colours.</summary>
    public Color(string code) : this(0, 0, 0)
    {
        var hex = Convert.FromHexString(code.TrimStart('#'));
        (R, G, B) = (hex[0] / 255f, hex[1] / 255f, hex[2] / 255f);
    }
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) => (X, Y) = (x, y);
}

public class Theme
{
    public int DefaultFontSize { get; set; }
}

public class StyleBox { }

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
}

public class Texture2D { }

public class ImageTexture : Texture2D
{
    public Image? Image { get; private set; }
    public static ImageTexture CreateFromImage(Image image) => new() { Image = image };
}

/// <summary>Keeps the encoded bytes: a buffer is accepted when it starts with its format's signature.</summary>
public class Image
{
    private byte[] data = Array.Empty<byte>();

    public Error LoadPngFromBuffer(byte[] buffer) => Load(buffer, IsPng(buffer));
    public Error LoadJpgFromBuffer(byte[] buffer) => Load(buffer, IsJpg(buffer));
    public Error LoadWebpFromBuffer(byte[] buffer) => Load(buffer, IsWebp(buffer));

    public Error SavePng(string path)
    {
        File.WriteAllBytes(path, data);
        return Error.Ok;
    }

    public static Image? LoadFromFile(string path)
    {
        var image = new Image();
        var bytes = File.ReadAllBytes(path);
        return image.Load(bytes, IsPng(bytes) || IsJpg(bytes) || IsWebp(bytes)) == Error.Ok ? image : null;
    }

    private Error Load(byte[] buffer, bool recognized)
    {
        if (!recognized) return Error.FileUnrecognized;
        data = buffer;
        return Error.Ok;
    }

    private static bool IsPng(byte[] b) => b.AsSpan().StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
    private static bool IsJpg(byte[] b) => b.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF });
    private static bool IsWebp(byte[] b) => b.Length >= 12 && "RIFF"u8.SequenceEqual(b.AsSpan(0, 4)) && "WEBP"u8.SequenceEqual(b.AsSpan(8, 4));
}

public static class OS
{
    /// <summary>The launcher's executable as the host sees it; tests point it at a copy of their own.</summary>
    public static string ExecutablePath = Environment.ProcessPath!;

    public static string GetExecutablePath() => ExecutablePath;

    /// <summary>An exported build ("template"), never the editor.</summary>
    public static bool HasFeature(string tagName) => tagName == "template";

    /// <summary>This host has no desktop: it says what it would open.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("(открыл бы: " + uri + ")");
        return Error.Ok;
    }
}

public static class DisplayServer
{
    public static void WindowMoveToForeground(int windowId = 0) => Console.WriteLine("(окно выведено на передний план)");
}

public static class RenderingServer
{
    public static void SetDefaultClearColor(Color color) { }
}
