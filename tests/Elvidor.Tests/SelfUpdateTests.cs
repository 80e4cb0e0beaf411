/*
 * Covers the launcher updating itself and refusing to run twice from one folder. The update test
 * publishes a launcher build and version before starting Site, which zips them at start. It points
 * OS.ExecutablePath at a temp folder so the update lands there, and Dispose restores the path
 * because it is static and shared with later tests. The second test runs the built executable as
 * real processes, reading their screen output and typing commands through redirected streams.
 */
using System.Diagnostics;
using Godot;
using Xunit;
using static Elvidor.Tests.Harness;

namespace Elvidor.Tests;

/// <summary>The launcher's own update, and one window per copy.</summary>
public class SelfUpdateTests : IDisposable
{
    private readonly Harness h = new();
    private readonly string executable = OS.ExecutablePath;

    public void Dispose()
    {
        OS.ExecutablePath = executable;
        h.Dispose();
    }

    [Fact]
    public void AnUpdateIsUnpackedBesideTheLauncherWhichQuitsAndNoCopyStartsMeanwhile()
    {
        var build = Path.Combine(h.Data, "launcher", "build");
        Directory.CreateDirectory(build);
        File.WriteAllText(Path.Combine(build, "Elvidor"), "new");
        File.WriteAllText(Path.Combine(h.Data, "launcher", "version.txt"), "9.9.9");
        h.StartSite();
        h.SignIn();
        var folder = Directory.CreateDirectory(Path.Combine(h.Dir, "launcher")).FullName;
        OS.ExecutablePath = Path.Combine(folder, "Elvidor");

        File.WriteAllBytes(Path.Combine(folder, "update.part"), new byte[10]); // a broken start to resume from

        // The first attempt is expected to fail on the broken part, and the retry to download in
        // full.
        var tree = Until(new SceneTree(new Main()), "Вышла Elvidor 9.9.9   [Обновить и перезапустить]");
        Click(tree, "Обновить и перезапустить");
        Until(tree, "Архив скачался с ошибкой — попробуйте ещё раз   [Обновить и перезапустить]\n");
        Click(tree, "Обновить и перезапустить");
        while (!tree.Quitting) tree.Frame();
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "update", "Elvidor")));

        // update.pid holds the helper process's id. While the helper runs, a new start of this
        // copy is expected to quit at once, and the helper is killed afterwards so it does not
        // outlive the test.
        var helper = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "update.pid"))));
        Assert.True(new SceneTree(new Main()).Quitting); // the helper is at work on this copy
        helper.Kill();
    }

    [Fact]
    public void ASecondStartOfTheSameCopyBringsTheFirstForwardAndQuits()
    {
        Process Start() => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Elvidor"))
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var (shown, forward) = (new ManualResetEventSlim(), new ManualResetEventSlim());
        // second starts out as first, so the finally block has a process to kill even if the
        // second start never happens.
        Process first = Start(), second = first;
        try
        {
            first.OutputDataReceived += (_, e) =>
            {
                if (e.Data == "========") shown.Set(); // its first screen: by now it answers for its copy
                if (e.Data == "(окно выведено на передний план)") forward.Set();
            };
            first.BeginOutputReadLine();
            Assert.True(shown.Wait(10_000));
            // The second start must exit on its own and make the first report that its window came
            // forward.
            second = Start();
            Assert.True(second.WaitForExit(10_000));
            Assert.True(forward.Wait(5_000));
            // Quits the first copy through its standard input.
            first.StandardInput.WriteLine("quit");
            Assert.True(first.WaitForExit(10_000));
        }
        finally { first.Kill(); second.Kill(); }
    }
}
