/*
 * Installs, finds, launches and removes games kept under a per-user local application data folder.
 * Each game gets a folder named by its slug, holding build folders, a saves folder and an
 * installed.json record. Library.Job calls ArchiveJob.DownloadVerifiedAsync to resume a .part file
 * and check its SHA-256. It then unpacks into a temporary folder, moves that into place, and
 * writes the record last. Find counts a game as installed only when the record parses and its
 * executable exists, so All and Launch never see a half-finished install. Run reports progress
 * through Current, Received and Total, which other code can read while the task runs.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Elvidor;

public static class Library
{
    private const string SavesFolder = "saves";

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvidor", "games");

    public static string GameDir(string slug)  => Path.Combine(Root, slug);
    public static string CoverPath(string slug) => Path.Combine(GameDir(slug), "cover.png");

    private static string InfoPath(string slug) => Path.Combine(GameDir(slug), "installed.json");
    public static string ExePath(Installed game) => Path.Combine(GameDir(game.Slug), game.Folder, game.Exe);
    public static string SavesDir(string slug)   => Path.Combine(GameDir(slug), SavesFolder);

    public static Installed? Find(string slug)
    {
        try
        {
            var info = JsonSerializer.Deserialize<Installed>(File.ReadAllText(InfoPath(slug)));
            // A missing or malformed record, or a record naming an exe that is gone, gives null,
            // as does any exception thrown while reading.
            return info != null && File.Exists(ExePath(info)) ? info : null;
        }
        catch { return null; }
    }

    public static List<Installed> All()
    {
        if (!Directory.Exists(Root)) return new List<Installed>();
        // Names starting with a dot are skipped, which hides the ".slug.removing" folders made by
        // Uninstall; folders without a valid record drop out when Find returns null.
        return Directory.GetDirectories(Root)
            .Select(Path.GetFileName)
            .Where(n => !n.StartsWith('.'))
            .Select(n => Find(n))
            .OfType<Installed>()
            .ToList();
    }

    public static bool HasSaves(string slug) =>
        Directory.Exists(SavesDir(slug)) && Directory.EnumerateFileSystemEntries(SavesDir(slug)).Any();

    public static void Uninstall(string slug)
    {
        var dir = GameDir(slug);
        if (!Directory.Exists(dir)) return;
        // переименовываем до сноса: если игра запущена, её dll заняты — а папка уже не «установлена»
        var trash = Path.Combine(Root, "." + slug + ".removing");
        // A trash folder left by an earlier interrupted removal is deleted first, because
        // Directory.Move fails when the destination exists.
        if (Directory.Exists(trash)) Directory.Delete(trash, true);
        // The move fails when files inside are locked, and that failure is rethrown as an
        // IOException with a message the user can read.
        try { Directory.Move(dir, trash); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new IOException("Игра сейчас запущена — закройте её и попробуйте снова"); }
        Directory.Delete(trash, true);
    }

    public static Process? Launch(Installed game)
    {
        var exe = ExePath(game);
        return Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Each distinct archive hash gets its own build folder from its first 12 characters; a hash
    /// shorter than 12 characters makes the range throw.
    /// </summary>
    private static string BuildFolder(string sha256) => sha256[..12];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public record Installed(string Slug, string Title, string Version, string Sha256, string Folder, string Exe);

    /// <summary>Скачать, проверить, распаковать в отдельную папку по содержимому, записать installed.json.</summary>
    public class Job : ArchiveJob
    {
        private readonly Api.GameInfo game;

        public Job(Api api, Api.GameInfo game) : base(api, game.SizeBytes) => this.game = game;

        protected override async Task WorkAsync()
        {
            var dir = GameDir(game.Slug);
            Directory.CreateDirectory(dir);
            var build = BuildFolder(game.Sha256);
            var part = Path.Combine(dir, build + ".part");

            await DownloadVerifiedAsync($"/api/games/{game.Slug}/download", part, game.Sha256);

            Current = Stage.Unpacking;
            var temp = Path.Combine(dir, build + ".tmp");
            var final = Path.Combine(dir, build);
            // A .tmp folder left by an interrupted run is removed, because ExtractToDirectory
            // throws if a target file already exists.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            ZipFile.ExtractToDirectory(part, temp);
            // тот, что без .console.exe, — интерактивный
            var exe = FindExe(temp) ?? throw new InvalidDataException("В архиве игры нет .exe");

            // Reinstalling the same build replaces its folder, since Directory.Move needs the
            // destination to be absent.
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.Move(temp, final);

            var info = new Installed(game.Slug, game.Title, game.Version, game.Sha256, build, exe);
            var infoPath = InfoPath(game.Slug);
            // The record is written to a side file and then moved over the old one, so Find never
            // reads a half-written installed.json.
            File.WriteAllText(infoPath + ".tmp", JsonSerializer.Serialize(info, Json));
            File.Move(infoPath + ".tmp", infoPath, true);
            File.Delete(part);

            // старые сборки чистим только после успеха — иначе при обрыве пришлось бы качать заново
            foreach (var old in Directory.GetDirectories(dir).Where(d =>
                         Path.GetFileName(d) is var n && n != build && !n.StartsWith(SavesFolder)))
            {
                // Every other folder is deleted, except the new build and names starting with
                // "saves". A folder still locked is skipped, and a later install tries to remove
                // it again.
                try { Directory.Delete(old, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Skips *.console.exe files and picks the exe with the fewest directory separators. For
        /// example, "Game.exe" at the root wins over "bin\Tool.exe". The result is relative to dir
        /// and is stored as Installed.Exe.
        /// </summary>
        private static string? FindExe(string dir) =>
            Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".console.exe", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar))
                .Select(f => Path.GetRelativePath(dir, f))
                .FirstOrDefault();
    }
}

/// <summary>Общее для скачивания архивов: прогресс, докачка с проверкой SHA-256.</summary>
public abstract class ArchiveJob
{
    private readonly Api api;
    public enum Stage { Downloading, Checking, Unpacking, Done, Failed }
    /// <summary>
    /// Marked volatile because Run works on a thread-pool thread while other code polls the stage.
    /// </summary>
    public volatile Stage Current = Stage.Downloading;
    public long Received, Total;
    public string Error;

    protected abstract Task WorkAsync();

    protected ArchiveJob(Api api, long size)
    {
        this.api = api;
        Total = size;
        Error = "";
    }

    /// <summary>
    /// Messages from ApiError, IOException and InvalidDataException are shown as they are, and any
    /// other exception gets a prefix. Either way the stage ends as Done or Failed.
    /// </summary>
    public Task Run() => Task.Run(async () =>
    {
        try
        {
            await WorkAsync();
            Current = Stage.Done;
        }
        catch (Exception e) when (e is Api.ApiError or IOException or InvalidDataException)
        {
            Error = e.Message;
            Current = Stage.Failed;
        }
        catch (Exception e) { Error = "Ошибка: " + e.Message; Current = Stage.Failed; }
    });

    protected async Task DownloadVerifiedAsync(string url, string part, string sha256)
    {
        // недокачанные архивы других сборок больше не нужны
        foreach (var stale in Directory.GetFiles(Path.GetDirectoryName(part)!, "*.part"))
            if (stale != part) File.Delete(stale);
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // The length of the existing part file is the resume offset. For example, a total of 100
        // MB with 40 MB on disk requests from byte 40 MB. A file longer than Total cannot be
        // valid, so the download restarts from zero.
        if (have > Total) { File.Delete(part); have = 0; }
        Received = have;
        // When the part is already full length, the download is skipped and only the hash is
        // checked.
        if (have < Total)
        {
            using var response = await api.DownloadAsync(url, have);
            // A 200 reply carries the whole file, so the offset resets and the file is opened with
            // Create, overwriting the partial data.
            if (response.StatusCode == System.Net.HttpStatusCode.OK) have = 0;   // сервер не принял Range
            else if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                throw new Api.ApiError($"Сайт ответил ошибкой {(int)response.StatusCode}");
            Received = have;

            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = new FileStream(part,
                have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                Received += read;
            }
            // A short stream leaves the part file in place, so the next run resumes from where it
            // stopped.
            if (Received != Total)
                throw new Api.ApiError("Скачивание оборвалось — нажмите ещё раз, продолжится с того же места");
        }

        Current = Stage.Checking;
        string sha;
        // Closed before a failed part is deleted below: Windows cannot delete a file still open.
        await using (var check = File.OpenRead(part))
            sha = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(check));
        // The computed hash is lowercase hex, so the expected hash must be lowercase too. On a
        // mismatch the part is deleted so the next attempt starts over.
        if (sha != sha256)
        {
            File.Delete(part);
            throw new InvalidDataException("Архив скачался с ошибкой — попробуйте ещё раз");
        }
    }
}
