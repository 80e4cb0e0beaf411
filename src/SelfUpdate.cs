using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Godot;

namespace Elvidor;

/// <summary>
/// The launcher's own update: the site's build is downloaded and unpacked beside this one, then a helper that
/// outlives this process copies it over the launcher's folder and starts the new version.
/// </summary>
public class SelfUpdate : ArchiveJob
{
    /// <summary>Set once by the build: Version in Elvidor.csproj.</summary>
    public static readonly string CurrentVersion = typeof(SelfUpdate).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    /// <summary>Only an installed copy can replace its own files; run from the editor it can't.</summary>
    public static bool Supported => !OS.HasFeature("editor");

    /// <summary>Where this copy runs from: what an update replaces, and what tells copies apart.</summary>
    public static string Folder => Path.GetDirectoryName(OS.GetExecutablePath())!;
    private static string Unpacked => Path.Combine(Folder, "update");
    /// <summary>Names the helper's process while it copies the new build over this copy.</summary>
    private static string Marker => Path.Combine(Folder, "update.pid");

    public static bool InProgress
    {
        get
        {
            try { return int.TryParse(File.ReadAllText(Marker), out var pid) && !Process.GetProcessById(pid).HasExited; }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
        }
    }

    private readonly Api.LauncherInfo build;

    public SelfUpdate(Api api, Api.LauncherInfo build) : base(api, build.SizeBytes) => this.build = build;

    protected override async Task WorkAsync()
    {
        var part = Path.Combine(Folder, "update.part");
        await DownloadVerifiedAsync("/api/launcher/download", part, build.Sha256);

        Current = Stage.Unpacking;
        var temp = Unpacked + ".tmp";
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        ZipFile.ExtractToDirectory(part, temp);
        if (Directory.Exists(Unpacked)) Directory.Delete(Unpacked, true);
        Directory.Move(temp, Unpacked);
        File.Delete(part);
    }

    /// <summary>
    /// The system's shell waits for this process to exit (its files are in use until then), copies the new
    /// build over, removes it and the marker, and starts the launcher again from its own path.
    /// </summary>
    public void RestartIntoNewVersion()
    {
        var (pid, exe) = (Environment.ProcessId.ToString(), OS.GetExecutablePath());
        var helper = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("powershell", ["-NoProfile", "-Command",
                $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Copy-Item -Recurse -Force '{Unpacked}\\*' '{Folder}';"
                + $" Remove-Item -Recurse -Force '{Unpacked}', '{Marker}'; Start-Process '{exe}'"])
            : new ProcessStartInfo("sh", ["-c",
                "while kill -0 \"$0\" 2>/dev/null; do sleep 0.2; done; cp -R \"$1\"/. \"$2\"/ && rm -rf \"$1\"; rm -f \"$3\"; exec \"$4\"",
                pid, Unpacked, Folder, Marker, exe]);
        File.WriteAllText(Marker, Process.Start(helper)!.Id.ToString());
    }
}
