/*
 * Drives the launcher's screens end to end. Each test gets a Harness with its own data folder and
 * a started Site, builds a fresh Main in a SceneTree for every launch, and waits on screen text
 * with Until. Site reads games, builds and launcher files once in Create and keeps tokens in
 * memory. To change what it serves, the tests stop it, edit its data folder, start it again and
 * sign in anew, because a restarted site knows no token. The last two tests skip the screens and
 * run Library.Job directly to check how a download resumes and is checked.
 */
using Godot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Xunit;
using static Elvidor.Tests.Harness;

namespace Elvidor.Tests;

/// <summary>The launcher's jobs through Main in the stand-in engine, against the stand-in site.</summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Created per test, so each test starts from a fresh copy of the site data and its own
    /// launcher data folder.
    /// </summary>
    private readonly Harness h = new();

    public LauncherTests() => h.StartSite();
    public void Dispose() => h.Dispose();

    /// <summary>
    /// A new Main on each call counts as another start of the launcher, so later launches see
    /// whatever earlier ones left in the same data folder.
    /// </summary>
    private static SceneTree Launch() => new(new Main());

    [Fact]
    public void StartShowsLoginOrLibraryOrTheInstalledGamesOffline()
    {
        // Nothing has signed in within this fresh data folder yet, so the first launch is expected
        // to show the login screen.
        Until(Launch(), "Войдите с почтой и паролем от сайта");

        var api = h.SignIn();
        // SignIn left a token behind through Api, so this launch is expected to check it with the
        // site before it shows the library.
        var tree = Until(Launch(), "Проверяю вход…");
        Until(tree, "Звездопад");
        Assert.Contains("[Игрок]", tree.Screen());
        Click(Until(tree, "[Установить]"), "Установить");
        Until(tree, "[Играть]");
        Until(Launch(), "(картинка)\nТихая гавань"); // now kept beside the installed game

        h.StopSite();
        // With the site stopped, only installed games remain: the installed one is listed with its
        // cover and the other is absent.
        tree = Until(Launch(), "Нет связи с сайтом — показаны установленные игры\n----\n(картинка)");
        Assert.Contains("[Игрок]", tree.Screen());
        Assert.Contains("Тихая гавань", tree.Screen());
        Assert.DoesNotContain("Звездопад", tree.Screen());

        h.StartSite(); // a new site: it knows no token
        Until(Launch(), "Вход устарел — войдите снова");
    }

    [Fact]
    public void SignInShowsTheSitesMessageThenTheLibrary()
    {
        var tree = Until(Launch(), "Адрес сайта");
        // Fills the form with a wrong password, and Site answers 401 with the message that the
        // next step waits for.
        foreach (var command in new[] { "type Адрес сайта = " + h.Url, "type Почта = " + Email, "type Пароль = nope", "click Войти" })
            Assert.Null(tree.Command(command));
        Until(tree, "Неверная почта или пароль");
        // The address is expected in the settings even though the login failed.
        Assert.Equal(h.Url, Settings.Load().Server);
        Assert.Null(tree.Command("type Пароль = " + Password));
        // Submits with Enter in the password field instead of the button.
        Assert.Null(tree.Command("enter Пароль"));
        Until(tree, "[Игрок]");
        Assert.Equal("Игрок", Settings.Load().UserName);
    }

    [Fact]
    public void InstallUpdateAndAGameTheSiteHid()
    {
        h.SignIn();
        var tree = Until(Launch(), "(картинка)");
        Assert.Contains("Звездопад\nверсия 1.2.0 · 1 МБ", tree.Screen());
        Click(tree, "Установить");
        Until(tree, "[Играть]");
        Assert.Contains("[Установить]", tree.Screen()); // the other game
        // installed.json in the game folder marks the install on disk; harbor is the game whose
        // button was clicked first.
        Assert.True(File.Exists(Path.Combine(Library.GameDir("harbor"), "installed.json")));

        h.StopSite();
        // Changing a build file changes the zip and so the Sha256 that Site computes at start,
        // while game.json keeps its version; the test expects that hash alone to offer an update.
        File.AppendAllText(Path.Combine(h.Data, "games/harbor/build/game.exe"), "# 2\n");
        h.StartSite();
        h.SignIn();
        tree = Until(Launch(), "[Обновить]   [Играть]");
        Click(tree, "Обновить");
        Until(tree, "1 МБ\n[Играть]");

        h.StopSite();
        // Marks harbor hidden, so Site leaves it out of /api/games and refuses its download; the
        // launcher then has only the installed copy, still at 0.9.1.
        File.WriteAllText(Path.Combine(h.Data, "games/harbor/game.json"), """{"title":"Тихая гавань","version":"1","hidden":true}""");
        h.StartSite();
        h.SignIn();
        Until(Launch(), "Тихая гавань\nверсия 0.9.1\nНедоступна — игру убрали с сайта");
    }

    [Fact]
    public void UninstallAsksWithTheSavesWarningAndRemovesTheGame()
    {
        h.SignIn();
        var tree = Until(Launch(), "[Установить]");
        Click(tree, "Установить");
        // Gives the game a save, so the uninstall dialog has saves to warn about.
        Directory.CreateDirectory(Library.SavesDir("harbor"));
        File.WriteAllText(Path.Combine(Library.SavesDir("harbor"), "slot"), "1");
        Click(Until(tree, "<Удалить>"), "Удалить");
        Until(tree, "Сохранения этой игры лежат в её папке — они тоже удалятся.");
        // The second click hits the dialog's confirm button, which has the same label.
        Click(tree, "Удалить");
        Until(tree, "Тихая гавань\nверсия 0.9.1 · 1 МБ\n[Установить]");
        Assert.False(Directory.Exists(Library.GameDir("harbor")));
    }

    [Fact]
    public void ProfileShowsTheAccountAndSignsOut()
    {
        h.SignIn();
        var tree = Until(Launch(), "[Игрок]");
        Click(tree, "Игрок");
        Until(tree, $"Игрок\n{Email}\nНастройки\nПапка игр   {Library.Root}   [Открыть]\nВерсия   1.0.0");
        Click(tree, "Выйти из аккаунта");
        Until(tree, "Войдите с почтой и паролем от сайта");
        // A new Api over settings loaded again shows that the sign-out was written to disk and not
        // only applied on screen.
        Assert.False(new Api(Settings.Load()).LoggedIn);
    }

    [Fact]
    public void ADownloadResumesFromItsPartAndAWrongHashDeletesIt()
    {
        var api = h.SignIn();
        // Index 0 is harbor, because Site lists game folders in sorted order.
        var game = api.GamesAsync().Result[0].Game;
        // The part file is named from the first 12 hex digits of the archive hash, so a hash
        // starting 3fa9c0d1e2b47 gives 3fa9c0d1e2b4.part.
        var part = Path.Combine(Library.GameDir(game.Slug), game.Sha256[..12] + ".part");
        Directory.CreateDirectory(Library.GameDir(game.Slug));
        File.WriteAllBytes(part, new byte[10]); // not the archive's first bytes: only a resume keeps them

        var job = new Library.Job(api, game);
        // Site serves downloads with range processing, so the resume yields 10 zero bytes followed
        // by the rest of the archive, whose hash cannot match.
        job.Run().Wait();
        Assert.Equal(ArchiveJob.Stage.Failed, job.Current);
        Assert.Equal("Архив скачался с ошибкой — попробуйте ещё раз", job.Error);
        Assert.False(File.Exists(part));

        // With the part deleted, this run downloads the whole archive and succeeds.
        job = new Library.Job(api, game);
        job.Run().Wait();
        Assert.Equal(ArchiveJob.Stage.Done, job.Current);
        Assert.Equal("game.exe", Library.Find(game.Slug)!.Exe);
    }

    [Fact]
    public void AWholeAnswerToARangeRequestStartsOverAndTheShallowestGameExeIsTaken()
    {
        // Site zips builds when it starts, so the folder is changed while the site is stopped.
        h.StopSite();
        var build = Path.Combine(h.Data, "games/harbor/build");
        foreach (var exe in new[] { "setup.console.exe", "bin/tool.exe", "bin/deep/other.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(build, exe))!);
            File.WriteAllText(Path.Combine(build, exe), "");
        }
        // Leaves no game.exe at the top of the build; setup.console.exe sits there instead.
        File.Move(Path.Combine(build, "game.exe"), Path.Combine(build, "bin/deep/game.exe"));
        h.StartSite();
        var api = h.SignIn();
        var game = api.GamesAsync().Result[0].Game;
        // Fetches the real archive once, so the plain server below can serve the same bytes.
        var zip = api.BytesAsync($"/api/games/{game.Slug}/download").Result;

        // A site that ignores Range: the part's bytes must not stay in front of the whole file.
        var plain = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Results.Bytes without range processing answers every request with 200 and the whole
        // body.
        plain.MapGet("/api/games/harbor/download", () => Results.Bytes(zip, "application/zip"));
        plain.Start();
        var settings = Settings.Load();
        settings.Server = plain.Urls.First();
        var part = Path.Combine(Library.GameDir(game.Slug), game.Sha256[..12] + ".part");
        Directory.CreateDirectory(Library.GameDir(game.Slug));
        // These are the archive's true first 100 bytes. If the launcher appended the whole answer
        // after them the hash would fail, so Done means it started over from zero.
        File.WriteAllBytes(part, zip[..100]);

        var job = new Library.Job(new Api(settings), game);
        job.Run().Wait();
        plain.DisposeAsync().AsTask().Wait();
        Assert.Equal(ArchiveJob.Stage.Done, job.Current);
        // Expected pick: setup.console.exe is skipped, and bin/tool.exe wins over the deeper
        // bin/deep/game.exe.
        Assert.Equal(Path.Combine("bin", "tool.exe"), Library.Find(game.Slug)!.Exe);
    }
}
