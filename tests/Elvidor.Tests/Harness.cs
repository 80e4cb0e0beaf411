using System.Diagnostics;
using Elvidor.Server;
using Godot;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

// Every test points the launcher's data folder (XDG_DATA_HOME) at its own, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvidor.Tests;

/// <summary>A copy of the sample site data, the stand-in site on it on a free loopback port, and a data folder.</summary>
public sealed class Harness : IDisposable
{
    public const string Email = "player@example.com", Password = "elvidor";
    public readonly string Dir = Directory.CreateTempSubdirectory("elvidor-").FullName;
    public string Data => Path.Combine(Dir, "data");
    public string Url = "http://127.0.0.1:0";
    private WebApplication? site;

    public Harness()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        Computer("a");
    }

    /// <summary>The launcher's data folder from now on: another computer of the same player.</summary>
    public void Computer(string name)
    {
        Directory.CreateDirectory(Path.Combine(Dir, name));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, name));
    }

    /// <summary>Starts the site on the data as it is now, on the same address as before.</summary>
    public void StartSite()
    {
        site = Site.Create(["--urls", Url, "--data", Data]);
        site.Start();
        Url = site.Urls.First();
    }

    public void StopSite() => site!.DisposeAsync().AsTask().Wait();

    /// <summary>Signs in through the launcher's own Api, as a finished login leaves it.</summary>
    public Api SignIn()
    {
        var settings = Settings.Load();
        settings.Server = Url;
        var api = new Api(settings);
        api.LoginAsync(Email, Password).Wait();
        return api;
    }

    /// <summary>Runs frames until the screen shows the text.</summary>
    public static SceneTree Until(SceneTree tree, string text)
    {
        var clock = Stopwatch.StartNew();
        while (!tree.Screen().Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 20, $"no «{text}» on the screen:\n{tree.Screen()}");
            tree.Frame();
            Thread.Sleep(5);
        }
        return tree;
    }

    public static void Click(SceneTree tree, string text) => Assert.Null(tree.Command("click " + text));

    public void Dispose()
    {
        if (site != null) StopSite();
        Directory.Delete(Dir, true);
    }
}
