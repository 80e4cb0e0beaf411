using System.IO;
using System.Text.Json;

namespace Elvidor;

/// <summary>What the launcher remembers between runs: the site and who signed in to it.</summary>
public class Settings
{
    public string Server { get; set; } = "https://launcher.example";
    public string Token { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvidor", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults, so a broken file never stops the start.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // As with installed.json: a side file moved over the old one is never left half-written.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
}
