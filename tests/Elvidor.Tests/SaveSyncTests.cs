/*
 * Checks cloud saves both through the launcher screens and through SaveSync directly. Each test
 * starts Site, which keeps saves in memory keyed by account email and game slug, so any Api signed
 * in as the same player reads and writes the same cloud copy. Installed signs in, opens Main and
 * installs the first listed game, harbor. Save names its slot1.sav in that game's saves folder,
 * and Zip builds the archives the tests upload as if from another computer.
 */
using System.IO.Compression;
using Godot;
using Xunit;
using static Elvidor.Tests.Harness;

namespace Elvidor.Tests;

/// <summary>Cloud saves: through Main for the jobs, through SaveSync for its rules.</summary>
public class SaveSyncTests : IDisposable
{
    private readonly Harness h = new();

    public SaveSyncTests() => h.StartSite();
    public void Dispose() => h.Dispose();

    private static string Save(string slug = "harbor") => Path.Combine(Library.SavesDir(slug), "slot1.sav");

    /// <summary>Signs in, starts the launcher and installs the first game.</summary>
    private SceneTree Installed(out Main main)
    {
        h.SignIn();
        main = new Main();
        // The first Install button on the screen belongs to harbor, the first game that Site
        // lists.
        var tree = Until(new SceneTree(main), "[Установить]");
        Click(tree, "Установить");
        return Until(tree, "[Играть]");
    }

    /// <summary>
    /// The using blocks must close the entry and the archive before ToArray, because ZipArchive
    /// writes the end of the archive on dispose. WriteLine adds a newline, so Zip("cloud") unpacks
    /// to "cloud\n".
    /// </summary>
    private static byte[] Zip(string save)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("slot1.sav").Open()))
            writer.WriteLine(save);
        return bytes.ToArray();
    }

    [Fact]
    public void PlayingRunsTheGameAndSendsItsSaveWhenItExits()
    {
        var tree = Installed(out _);
        Click(tree, "Играть");
        Until(tree, "<Сейвы в облаке>");
        // The game the launcher ran is expected to have written a save starting with "played", and
        // Site to list exactly one save for the player.
        Assert.StartsWith("played", File.ReadAllText(Save()));
        Assert.Equal("harbor", Assert.Single(h.SignIn().SavesAsync().Result).Slug);

        // A second data folder for the same account: installing there is expected to bring the
        // cloud save down.
        h.Computer("b");
        Until(Installed(out _), "<Сейвы в облаке>");
        Assert.StartsWith("played", File.ReadAllText(Save()));
    }

    [Fact]
    public void AConflictAsksWhichSavesStayAndPlaysAfterTheChoice()
    {
        var tree = Installed(out _);
        Click(tree, "Играть");
        Until(tree, "<Сейвы в облаке>");
        var api = h.SignIn();
        // Both sides now differ from the last sync: the local file says here, the cloud upload
        // says there.
        File.WriteAllText(Save(), "here");
        api.UploadSaveAsync("harbor", Zip("there")).Wait(); // another computer's
        Click(tree, "Играть");
        // Cancelling the choice leaves a link for settling the conflict later.
        Click(Until(tree, "[Из облака]"), "Отмена");
        Click(Until(tree, "<Конфликт сейвов — выбрать>"), "Конфликт сейвов — выбрать");
        Click(Until(tree, "[Из облака]"), "С этого компьютера");
        Until(tree, "<Сейвы в облаке>");
        // Reads the only file in the cloud archive to confirm the local side was uploaded.
        var sent = new ZipArchive(new MemoryStream(api.BytesAsync("/api/saves/harbor").Result)).Entries[0].Open();
        Assert.Equal("here", new StreamReader(sent).ReadToEnd());

        File.WriteAllText(Save(), "mine");
        api.UploadSaveAsync("harbor", Zip("there")).Wait();
        Click(tree, "Играть");
        Click(Until(tree, "[Из облака]"), "Из облака");
        // The game runs after the choice and adds its line to the cloud's save.
        Assert.True(SpinWait.SpinUntil(() => { tree.Frame(); return File.ReadAllText(Save()).StartsWith("there\nplayed"); }, 20_000));
        // The local saves that were replaced are kept in a .backup folder beside the saves folder.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Library.SavesDir("harbor") + ".backup", "slot1.sav")));
    }

    [Fact]
    public void WithTheSiteDownAChangedSaveWaitsWithTheErrorAsTooltip()
    {
        var tree = Installed(out var main);
        Click(tree, "Играть");
        Until(tree, "<Сейвы в облаке>");
        h.StopSite();
        Click(tree, "Играть");
        // With the site down, the upload after playing fails and the save is expected to wait.
        Until(tree, "<Сейвы ждут отправки>");
        Assert.Equal("Нет связи с сайтом", All(main).OfType<LinkButton>().Single(l => l.Text == "Сейвы ждут отправки").TooltipText);

        // Lists a node and then all its descendants depth first, so the link is found anywhere
        // under Main.
        static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(All).Prepend(node);
    }

    [Fact]
    public void ASyncMovesTheSideThatChangedAndRecordsAConflictWhenBothDid()
    {
        var api = h.SignIn();
        foreach (var slug in new[] { "both", "local" })
        {
            Directory.CreateDirectory(Library.SavesDir(slug));
            File.WriteAllText(Save(slug), "local");
        }
        // The SaveInfo that Site returns for each upload is passed to SyncAsync as the cloud's
        // state.
        var both = api.UploadSaveAsync("both", Zip("cloud")).Result;
        var cloud = api.UploadSaveAsync("cloud", Zip("cloud")).Result;

        // "both" changed on both sides, "local" has no cloud copy (null) and "cloud" has no local
        // folder, so each case expects a different outcome below.
        SaveSync.SyncAsync(api, "both", Email, both).Wait();
        SaveSync.SyncAsync(api, "local", Email, null).Wait();
        SaveSync.SyncAsync(api, "cloud", Email, cloud).Wait();

        Assert.Equal(SaveSync.State.Conflict, SaveSync.StateOf("both", Email));
        Assert.Equal("local", File.ReadAllText(Save("both")));
        Assert.Equal(SaveSync.State.Synced, SaveSync.StateOf("local", Email));
        Assert.Contains(api.SavesAsync().Result, s => s.Slug == "local");
        Assert.Equal(SaveSync.State.Synced, SaveSync.StateOf("cloud", Email));
        Assert.Equal("cloud\n", File.ReadAllText(Save("cloud")));
    }
}
