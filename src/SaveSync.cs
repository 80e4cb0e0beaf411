using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elvidor;

/// <summary>
/// Keeps a game's saves (the files in <see cref="Library.SavesDir"/>) in step with the site's one zip per account
/// and game. What both sides looked like at the last sync is recorded beside the game, so each side's change can
/// be told apart: one side changed goes over to the other, both changed is a conflict for the player.
/// </summary>
public static class SaveSync
{
    public enum State { None, Synced, Pending, Conflict }

    /// <summary>The saves' fingerprint and the cloud zip's sha256 at the last sync, and whether a conflict stands.</summary>
    private record Record(string Local, string Cloud, bool Conflict);

    // Beside saves/, not in it: the record is no save, and it outlives a new build.
    private static string RecordPath(string slug, string account) => Path.Combine(Library.GameDir(slug),
        "sync-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account)))[..12] + ".json");

    /// <summary>Reads only this disk, since every card asks on each sync.</summary>
    public static State StateOf(string slug, string account)
    {
        var record = Read(slug, account);
        if (record?.Conflict == true) return State.Conflict;
        var local = Fingerprint(slug);
        if (record == null) return local == "" ? State.None : State.Pending;
        return local == record.Local ? State.Synced : State.Pending;
    }

    public static async Task SyncAsync(Api api, string slug, string account, Api.SaveInfo? cloud)
    {
        var record = Read(slug, account);
        // With no record yet, a side counts as changed when it has saves.
        var localChanged = Fingerprint(slug) != (record?.Local ?? "");
        var cloudChanged = cloud != null && cloud.Sha256 != record?.Cloud;
        if (localChanged && cloudChanged)
            Write(slug, account, (record ?? new Record("", "", false)) with { Conflict = true });
        else if (localChanged)
            await KeepLocalAsync(api, slug, account);
        else if (cloudChanged)
            await DownloadAsync(api, slug, account, backup: false);
    }

    /// <summary>This computer's saves go over the cloud's.</summary>
    public static async Task KeepLocalAsync(Api api, string slug, string account)
    {
        var dir = Library.SavesDir(slug);
        Directory.CreateDirectory(dir);
        // Taken before zipping: a save written meanwhile then differs from the record and goes up next time.
        var local = Fingerprint(slug);
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(dir, zip);
        var sent = await api.UploadSaveAsync(slug, zip.ToArray());
        Write(slug, account, new Record(local, sent.Sha256, false));
    }

    /// <summary>The cloud's saves replace these; the ones here are kept in saves.backup.</summary>
    public static Task TakeCloudAsync(Api api, string slug, string account) => DownloadAsync(api, slug, account, backup: true);

    public static DateTime? LocalUpdatedAt(string slug) => Directory.Exists(Library.SavesDir(slug))
        ? Directory.GetFiles(Library.SavesDir(slug), "*", SearchOption.AllDirectories)
            .Select(f => (DateTime?)File.GetLastWriteTime(f)).Max()
        : null;

    private static async Task DownloadAsync(Api api, string slug, string account, bool backup)
    {
        var zip = await api.BytesAsync($"/api/saves/{slug}");
        var saves = Library.SavesDir(slug);
        // Unpacked aside first, so a broken zip leaves the saves here untouched.
        var temp = saves + ".tmp";
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        ZipFile.ExtractToDirectory(new MemoryStream(zip), temp);
        if (backup && Directory.Exists(saves + ".backup")) Directory.Delete(saves + ".backup", true);
        if (backup && Directory.Exists(saves)) Directory.Move(saves, saves + ".backup");
        else if (Directory.Exists(saves)) Directory.Delete(saves, true);
        Directory.Move(temp, saves);
        Write(slug, account, new Record(Fingerprint(slug), Convert.ToHexStringLower(SHA256.HashData(zip)), false));
    }

    /// <summary>SHA-256 over the saves' relative paths and contents; "" when there are none.</summary>
    private static string Fingerprint(string slug)
    {
        var dir = Library.SavesDir(slug);
        if (!Directory.Exists(dir)) return "";
        var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList();
        if (files.Count == 0) return "";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            var bytes = File.ReadAllBytes(file);
            hash.AppendData(Encoding.UTF8.GetBytes($"{Path.GetRelativePath(dir, file).Replace('\\', '/')}\n{bytes.Length}\n"));
            hash.AppendData(bytes);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static Record? Read(string slug, string account)
    {
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(RecordPath(slug, account))); }
        catch { return null; } // none yet, or unreadable: as if never synced
    }

    private static void Write(string slug, string account, Record record)
    {
        var path = RecordPath(slug, account);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record));
        File.Move(path + ".tmp", path, true);
    }
}
