using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Elvidor;

/// <summary>
/// The launcher's website: JSON calls to settings.Server that carry the saved token. Every failure comes out
/// as <see cref="ApiError"/> with a message the player can read.
/// </summary>
public class Api
{
    public record User(string Name, string Email);
    public record GameInfo(string Slug, string Title, string Description, string Version, long SizeBytes, string Sha256);
    public record CatalogEntry(GameInfo Game, List<string> Images)
    {
        public string? Cover => Images.FirstOrDefault();
    }
    public record SaveInfo(string Slug, DateTime UpdatedAt, string Sha256);
    public record LauncherInfo(string Version, long SizeBytes, string Sha256);
    private record Session(string Token, string Name, string Email);
    private record Failure(string? Error);

    public class ApiError(string message) : Exception(message);

    // One client for the whole run: a new one per sign-in would leave its sockets behind.
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Settings settings;

    public Api(Settings settings) => this.settings = settings;

    public bool LoggedIn => settings.Token.Length > 0;

    public async Task<User> LoginAsync(string email, string password)
    {
        var session = await ReadAsync<Session>(await CallAsync(HttpMethod.Post, "/api/login",
            JsonContent.Create(new { email, password })));
        settings.Token = session.Token;
        settings.UserName = session.Name;
        settings.UserEmail = session.Email;
        settings.Save();
        return new User(session.Name, session.Email);
    }

    /// <summary>Null when the site no longer accepts the token; no answer at all throws.</summary>
    public async Task<User?> MeAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/me");
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        return await ReadAsync<User>(await CheckedAsync(response));
    }

    public async Task LogoutAsync()
    {
        try { (await SendAsync(HttpMethod.Post, "/api/logout")).Dispose(); }
        catch (ApiError) { } // offline the token is forgotten here all the same
        settings.Token = "";
        settings.Save();
    }

    public async Task<List<CatalogEntry>> GamesAsync() =>
        await ReadAsync<List<CatalogEntry>>(await CallAsync(HttpMethod.Get, "/api/games"));

    public async Task<List<SaveInfo>> SavesAsync() =>
        await ReadAsync<List<SaveInfo>>(await CallAsync(HttpMethod.Get, "/api/saves"));

    public async Task<SaveInfo> UploadSaveAsync(string slug, byte[] zip) =>
        await ReadAsync<SaveInfo>(await CallAsync(HttpMethod.Put, $"/api/saves/{slug}", new ByteArrayContent(zip)));

    /// <summary>The bytes at a URL, absolute or relative to the site.</summary>
    public async Task<byte[]> BytesAsync(string url)
    {
        using var response = await CallAsync(HttpMethod.Get, url);
        return await GuardAsync(() => response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>Null when the site offers no launcher build.</summary>
    public async Task<LauncherInfo?> LauncherAsync()
    {
        using var response = await CallAsync(HttpMethod.Get, "/api/launcher");
        return response.StatusCode == HttpStatusCode.NoContent ? null : await ReadAsync<LauncherInfo>(response);
    }

    /// <summary>Returned as soon as the headers are in: the caller reads the status and streams the body.</summary>
    public Task<HttpResponseMessage> DownloadAsync(string url, long from) => SendAsync(HttpMethod.Get, url, null, from);

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content = null, long from = 0) =>
        GuardAsync(() =>
        {
            var request = new HttpRequestMessage(method, new Uri(new Uri(settings.Server), url)) { Content = content };
            if (LoggedIn) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
            if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);
            return Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        });

    private async Task<HttpResponseMessage> CallAsync(HttpMethod method, string url, HttpContent? content = null) =>
        await CheckedAsync(await SendAsync(method, url, content));

    /// <summary>An error status becomes the site's own message, or its number where the site gave none.</summary>
    private static async Task<HttpResponseMessage> CheckedAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string? message = null;
            try { message = (await response.Content.ReadFromJsonAsync<Failure>(Json))?.Error; }
            catch { } // a page instead of JSON
            throw new ApiError(message ?? $"Сайт ответил ошибкой {(int)response.StatusCode}");
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        using (response)
            return (await GuardAsync(() => response.Content.ReadFromJsonAsync<T>(Json)))!;
    }

    /// <summary>No address, no connection, a broken or unreadable answer: all the same to the player.</summary>
    private static async Task<T> GuardAsync<T>(Func<Task<T>> call)
    {
        try { return await call(); }
        catch (Exception e) when (e is not ApiError) { throw new ApiError("Нет связи с сайтом"); }
    }
}
