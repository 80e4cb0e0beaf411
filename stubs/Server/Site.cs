// Stand-in for the launcher's website (the real site can't be had here): every call that src/Api.cs makes,
// doing the real work over a data folder (--data; the sample in data/ by default). Accounts
// come from users.json, games from games/SLUG/ (each build zipped at start), the launcher from launcher/;
// tokens and saves live in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Elvidor.Server;

public static class Site
{
    private record User(string Email, string Password, string Name);
    private record Login(string? Email, string? Password);
    private record GameFile(string Title, string Description, string Version, bool Hidden);
    private record Game(string Slug, GameFile Info, Archive Build, string Cover);
    private record Archive(byte[] Zip, string Sha256);
    private record SaveInfo(string Slug, DateTime UpdatedAt, string Sha256);

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var data = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), json)!;

        var users = Read<List<User>>(Path.Combine(data, "users.json"));
        var games = Directory.GetDirectories(Path.Combine(data, "games")).Order().Select(dir => new Game(
            Path.GetFileName(dir), Read<GameFile>(Path.Combine(dir, "game.json")),
            Zip(Path.Combine(dir, "build")), Path.Combine(dir, "cover.png"))).ToList();
        var launcherDir = Path.Combine(data, "launcher");
        var launcher = File.Exists(Path.Combine(launcherDir, "version.txt"))
            ? (Version: File.ReadAllText(Path.Combine(launcherDir, "version.txt")).Trim(), Build: Zip(Path.Combine(launcherDir, "build")))
            : default;
        var tokens = new ConcurrentDictionary<string, User>();
        var saves = new ConcurrentDictionary<(string Email, string Slug), (byte[] Zip, SaveInfo Info)>();

        IResult Fail(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        string TokenOf(HttpContext http) => http.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        User Me(HttpContext http) => (User)http.Items["user"]!;
        Game? Shown(string slug) => games.FirstOrDefault(g => g.Slug == slug && !g.Info.Hidden);

        app.MapGet("/forgot", () => Results.Text("Восстановление пароля: на стенде сайта писем нет.", "text/plain; charset=utf-8"));
        app.MapGet("/login", () => Results.Text("Регистрация: на стенде сайта аккаунты берутся из users.json.", "text/plain; charset=utf-8"));
        app.MapGet("/covers/{slug}.png", (string slug) => games.FirstOrDefault(g => g.Slug == slug) is { } game && File.Exists(game.Cover)
            ? Results.File(File.ReadAllBytes(game.Cover), "image/png") : Results.NotFound());

        app.MapPost("/api/login", (Login body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                return Fail(400, "Введите почту и пароль");
            var user = users.FirstOrDefault(u => u.Email.Equals(body.Email, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
            if (user == null) return Fail(401, "Неверная почта или пароль");
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tokens[token] = user;
            return Results.Ok(new { token, user.Name, user.Email });
        });

        // Every other call needs a token the site knows.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            if (!tokens.TryGetValue(TokenOf(context.HttpContext), out var user))
                return Fail(401, "Вход устарел — войдите снова");
            context.HttpContext.Items["user"] = user;
            return await next(context);
        });
        api.MapGet("/me", (HttpContext http) => new { Me(http).Name, Me(http).Email });
        api.MapPost("/logout", (HttpContext http) =>
        {
            tokens.TryRemove(TokenOf(http), out _);
            return Results.NoContent();
        });
        api.MapGet("/games", () => games.Where(g => !g.Info.Hidden).Select(g => new
        {
            game = new { g.Slug, g.Info.Title, g.Info.Description, g.Info.Version, SizeBytes = g.Build.Zip.LongLength, g.Build.Sha256 },
            images = File.Exists(g.Cover) ? new[] { $"/covers/{g.Slug}.png" } : Array.Empty<string>(),
        }));
        api.MapGet("/games/{slug}/download", (string slug) => Shown(slug) is { } game
            ? Results.File(game.Build.Zip, "application/zip", enableRangeProcessing: true) : Fail(404, "Такой игры на сайте нет"));
        api.MapGet("/saves", (HttpContext http) => saves.Where(s => s.Key.Email == Me(http).Email).Select(s => s.Value.Info));
        api.MapGet("/saves/{slug}", (string slug, HttpContext http) => saves.TryGetValue((Me(http).Email, slug), out var save)
            ? Results.File(save.Zip, "application/zip") : Fail(404, "В облаке нет сейвов этой игры"));
        api.MapPut("/saves/{slug}", async (string slug, HttpContext http) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            var zip = body.ToArray();
            var info = new SaveInfo(slug, DateTime.UtcNow, Convert.ToHexStringLower(SHA256.HashData(zip)));
            saves[(Me(http).Email, slug)] = (zip, info);
            return info;
        });
        api.MapGet("/launcher", () => launcher.Build == null ? Results.NoContent()
            : Results.Ok(new { launcher.Version, SizeBytes = launcher.Build.Zip.LongLength, launcher.Build.Sha256 }));
        api.MapGet("/launcher/download", () => launcher.Build == null ? Fail(404, "Сборки лаунчера на сайте нет")
            : Results.File(launcher.Build.Zip, "application/zip", enableRangeProcessing: true));
        return app;
    }

    /// <summary>A build folder zipped once, with the SHA-256 that the launcher checks the download against.</summary>
    private static Archive Zip(string dir)
    {
        using var stream = new MemoryStream();
        ZipFile.CreateFromDirectory(dir, stream);
        var zip = stream.ToArray();
        return new Archive(zip, Convert.ToHexStringLower(SHA256.HashData(zip)));
    }
}
