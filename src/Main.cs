using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Elvidor;

/// <summary>
/// The launcher UI: a library grid of game cards and a profile page with settings.
/// Screens are rebuilt in code (<see cref="Clear"/> and one of the
/// Show* methods) instead of being scene nodes with scripts.
/// </summary>
public partial class Main : Control
{
    private readonly Settings settings = Settings.Load();
    /// <summary>Games in mid-download/install — we can't tell a half-installed folder from a
    /// finished one on disk, so the task itself is the source of truth for the card.</summary>
    private readonly Dictionary<string, Library.Job> jobs = new();
    /// <summary>Installed games the server no longer offers (gone or hidden) — they still
    /// launch, but new builds are withheld.</summary>
    private readonly HashSet<string> unavailable = new();
    /// <summary>Games currently running, so the library can react when they quit.</summary>
    private readonly Dictionary<string, System.Diagnostics.Process> running = new();
    /// <summary>Every card's sync line, by slug — each tick re-asks the game whether its
    /// save has changed since the last sync, so the text can move between states on its own.</summary>
    private readonly Dictionary<string, LinkButton> syncLabels = new();
    private readonly HashSet<string> syncing = new();
    /// <summary>Last error from talking to the server; shown as the sync tooltip.</summary>
    private string syncError = "";
    /// <summary>First sync a couple of seconds in, once the library is shown.</summary>
    private double syncTimer = 2.0;

    private static readonly Color Background = new("16181d");
    private static readonly Color Card = new("1f232b");
    private static readonly Color Muted = new("9aa0a6");
    private static readonly Color Danger = new("ff6b6b");
    private static readonly Color Accent = new("4c8dff");

    private Api api;
    private const int CardWidth = 320;
    private const double SyncInterval = 60.0;

    public override void _Ready()
    {
        // One window per person: a second launch of the SAME copy tells the first to come the
        // front and quits. Other copies run freely — a player with two builds has two windows.
        if (SelfUpdate.Supported && (SelfUpdate.InProgress || SingleInstance.ActivateOther()))
        {
            GetTree().Quit();
            return;
        }
        api = new Api(settings);
        RenderingServer.SetDefaultClearColor(Background);
        Theme = new Theme { DefaultFontSize = 18 };
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        if (!api.LoggedIn)
        {
            ShowLogin();
            return;
        }
        ShowStatus("Проверяю вход…");
        try
        {
            var user = await api.MeAsync();
            if (user != null)
                ShowLibrary(user.Name);
            else
                ShowLogin("Вход устарел — войдите снова");
        }
        catch (Api.ApiError)
        {
            // No network: the launcher's library still works. Fall back to what the last
            // session remembered instead of locking the player out while offline.
            ShowLibrary(settings.UserName);
        }
    }

    /// <summary>
    /// QueueFree only detaches nodes at the end of the frame, so for that frame the old screen and
    /// the new one are both children; anything that counts children right after Clear sees both.
    /// </summary>
    private void Clear()
    {
        foreach (Node child in GetChildren())
            child.QueueFree();
    }

    private VBoxContainer CenteredScreen()
    {
        Clear();
        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(360, 0) };
        box.AddThemeConstantOverride("separation", 12);
        center.AddChild(box);
        var title = new Label { Text = "Elvidor", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 34);
        box.AddChild(title);
        return box;
    }

    private static Label Note(string text, Color color)
    {
        var label = new Label { Text = text, Modulate = color, HorizontalAlignment = HorizontalAlignment.Center };
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    /// <summary>A flat rounded panel — the building block of the cards.</summary>
    private static StyleBoxFlat Box(Color color, int radius) => new()
    {
        BgColor = color,
        CornerRadiusTopLeft = radius,
        CornerRadiusTopRight = radius,
        CornerRadiusBottomLeft = radius,
        CornerRadiusBottomRight = radius,
    };

    private static Button AccentButton(string text)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(0, 40) };
        foreach (var (state, color) in new[] {
            ("normal", Accent), ("hover", new Color("6aa0ff")),
            ("pressed", new Color("3a74d8")), ("disabled", new Color("2c3a55")) })
            button.AddThemeStyleboxOverride(state, Box(color, 6));
        button.AddThemeColorOverride("font_color", Colors.White);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", Colors.White);
        return button;
    }

    private void ShowStatus(string text) => CenteredScreen().AddChild(Note(text, Muted));

    // --- Login ---

    private void ShowLogin(string message = "")
    {
        var box = CenteredScreen();
        box.AddChild(Note("Войдите с почтой и паролем от сайта", Muted));
        var email = new LineEdit { PlaceholderText = "Почта" };
        var password = new LineEdit { PlaceholderText = "Пароль", Secret = true };
        var login = AccentButton("Войти");
        var error = Note(message, Danger);
        box.AddChild(email);
        box.AddChild(password);
        box.AddChild(login);
        box.AddChild(error);
        var forgot = new LinkButton { Text = "Забыли пароль?", SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        forgot.Pressed += () =>
        {
            // Trailing slashes are trimmed so the joined path never contains "//"; the typed email
            // is URL-escaped before being passed to the reset page.
            var url = settings.Server.TrimEnd('/') + "/forgot";
            if (email.Text.Trim().Length > 0)
                url += "?email=" + System.Uri.EscapeDataString(email.Text.Trim());
            OS.ShellOpen(url);
        };
        box.AddChild(forgot);
        var register = new LinkButton { Text = "Нет аккаунта? Регистрация на сайте", SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        register.Pressed += () => OS.ShellOpen(settings.Server.TrimEnd('/') + "/login?mode=register");
        box.AddChild(register);

        var server = new LineEdit { Text = settings.Server, PlaceholderText = "Адрес сайта",
            TooltipText = "Адрес сайта" };
        server.AddThemeFontSizeOverride("font_size", 14);
        server.Modulate = Muted;
        box.AddChild(server);

        async void Submit()
        {
            // The server address is saved and the client rebuilt before every attempt, so a
            // corrected address takes effect without a restart and is kept even if the login
            // fails.
            settings.Server = server.Text.Trim();
            settings.Save();
            api = new Api(settings);
            login.Disabled = true;
            error.Text = "";
            try
            {
                var user = await api.LoginAsync(email.Text.Trim(), password.Text);
                ShowLibrary(user.Name);
            }
            catch (Api.ApiError e)
            {
                error.Text = e.Message;
                login.Disabled = false;
            }
        }

        login.Pressed += Submit;
        email.TextSubmitted += _ => password.GrabFocus();
        password.TextSubmitted += _ => Submit();
        email.GrabFocus();
    }

    // --- Library: header and grid ---

    private VBoxContainer Page()
    {
        Clear();
        var page = new MarginContainer();
        page.SetAnchorsPreset(LayoutPreset.FullRect);
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            page.AddThemeConstantOverride("margin_" + side, 24);
        AddChild(page);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 16);
        page.AddChild(column);
        return column;
    }

    private void ShowLibrary(string name)
    {
        var column = Page();

        // Header: logo on the left, profile button on the right (opens the profile).
        var header = new HBoxContainer();
        column.AddChild(header);
        var logo = new Label { Text = "Elvidor", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        logo.AddThemeFontSizeOverride("font_size", 28);
        header.AddChild(logo);
        var profile = new Button { Text = name, Flat = true,
            MouseDefaultCursorShape = CursorShape.PointingHand, TooltipText = "Профиль и настройки" };
        profile.Pressed += () => ShowProfile(name);
        header.AddChild(profile);

        var updateBar = new HBoxContainer { Visible = false }; // shown only when there IS an update
        updateBar.AddThemeConstantOverride("separation", 12);
        column.AddChild(updateBar);

        _ = CheckSelfUpdateAsync(updateBar);

        // Catalog: what the site offers, plus anything installed that it doesn't.
        var notice = Note("Загружаю игры…", Muted);
        column.AddChild(notice);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        column.AddChild(scroll);
        var grid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 16);
        scroll.AddChild(grid);
        _ = LoadGamesAsync(grid, notice);
    }

    // --- Profile ---

    private void ShowProfile(string name)
    {
        var column = Page();

        var back = new Button { Text = "← Библиотека", Flat = true,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin, MouseDefaultCursorShape = CursorShape.PointingHand };
        back.Pressed += () => ShowLibrary(name);
        column.AddChild(back);

        var panel = new VBoxContainer { CustomMinimumSize = new Vector2(560, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        panel.AddThemeConstantOverride("separation", 10);
        column.AddChild(panel);

        panel.AddChild(Heading("Профиль"));
        panel.AddChild(new Label { Text = name });
        if (settings.UserEmail.Length > 0)
            panel.AddChild(new Label { Text = settings.UserEmail, Modulate = Muted });

        panel.AddChild(Heading("Настройки"));
        var folder = SettingRow(panel, "Папка игр", Library.Root);
        var open = new Button { Text = "Открыть", Flat = true, MouseDefaultCursorShape = CursorShape.PointingHand };
        open.Pressed += () =>
        {
            // The games folder may not exist before the first install; creating it lets the shell
            // open a real folder.
            System.IO.Directory.CreateDirectory(Library.Root);
            OS.ShellOpen(Library.Root);
        };
        folder.AddChild(open);
        SettingRow(panel, "Версия", SelfUpdate.CurrentVersion);

        panel.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        panel.AddChild(Link("launcher.example", "https://launcher.example"));
        panel.AddChild(Link("Telegram: @launcher_news", "https://t.me/launcher_news"));

        panel.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });

        var logout = new Button { Text = "Выйти из аккаунта",
            CustomMinimumSize = new Vector2(220, 40),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        logout.Pressed += async () =>
        {
            logout.Disabled = true;
            await api.LogoutAsync();
            ShowLogin();
        };
        panel.AddChild(logout);
    }

    private static Label Heading(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 24);
        return label;
    }

    /// <summary>A "title — value" row; callers may append an action to it.</summary>
    private static HBoxContainer SettingRow(VBoxContainer box, string title, string value)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var name = new Label { Text = title, Modulate = Muted, CustomMinimumSize = new Vector2(120, 0) };
        row.AddChild(name);
        row.AddChild(new Label { Text = value, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, TooltipText = value });
        box.AddChild(row);
        return row;
    }

    private static LinkButton Link(string text, string url)
    {
        var link = new LinkButton { Text = text, Underline = LinkButton.UnderlineMode.OnHover,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        link.AddThemeColorOverride("font_color", Accent);
        link.Pressed += () => OS.ShellOpen(url);
        return link;
    }

    // --- Launcher update ---

    /// <summary>
    /// Puts a row at the top of the library while a NEWER version of this launcher is on
    /// the site — the shell is never offered for download, so it has to announce itself.
    /// Checking here rather than in _Ready keeps a server hiccup from blocking sign-in.
    /// </summary>
    private async Task CheckSelfUpdateAsync(HBoxContainer bar)
    {
        if (!SelfUpdate.Supported)
            return;
        Api.LauncherInfo build;
        try { build = await api.LauncherAsync(); }
        catch (Api.ApiError) { return; }
        // Any version string different from the current one counts as newer; the bar may also have
        // been freed while the request was running if the player left the library.
        if (build == null || build.Version == SelfUpdate.CurrentVersion
                          || !GodotObject.IsInstanceValid(bar))
            return;

        var label = new Label { Text = $"Вышла Elvidor {build.Version}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        var install = AccentButton("Обновить и перезапустить");
        install.CustomMinimumSize = new Vector2(240, 36);
        bar.AddChild(label);
        bar.AddChild(install);
        bar.Visible = true;
        install.Pressed += () =>
        {
            install.Disabled = true;
            var job = new SelfUpdate(api, build);
            job.Run();

            void Update()
            {
                // Leaving the library frees the bar and stops this handler; the download job
                // itself is not cancelled here.
                if (!GodotObject.IsInstanceValid(bar))
                {
                    Tick -= Update;
                    return;
                }
                switch (job.Current)
                {
                    case ArchiveJob.Stage.Downloading:
                        label.Text = $"Скачиваю Elvidor {build.Version}: {FormatSize(job.Received)}"
                            + (job.Total > 0 ? $" из {FormatSize(job.Total)}" : "");
                        break;
                    case ArchiveJob.Stage.Checking or ArchiveJob.Stage.Unpacking:
                        label.Text = "Готовлю обновление…";
                        break;
                    case ArchiveJob.Stage.Done:
                        Tick -= Update;
                        label.Text = "Перезапускаю…";
                        // The restart is started before the quit so the new version takes over
                        // only after this process has asked to exit.
                        job.RestartIntoNewVersion();
                        GetTree().Quit();
                        break;
                    case ArchiveJob.Stage.Failed:
                        Tick -= Update;
                        label.Text = job.Error;
                        label.Modulate = Danger;
                        install.Disabled = false;
                        break;
                }
            }
            Tick += Update;
        };
    }

    // --- Grid ---

    private async Task LoadGamesAsync(HFlowContainer grid, Label status)
    {
        List<Api.CatalogEntry> games;
        try
        {
            games = await api.GamesAsync();
            // The empty-catalogue text is set but shown only when the site lists no games; an
            // unavailable installed game below hides it again.
            status.Visible = games.Count == 0;
            status.Text = "На сайте пока нет игр";
            foreach (var e in games)
                grid.AddChild(GameCard(e, true));

            // Installed but gone from the site (removed or hidden): the card stays and still
            // launches, but there is no way to install it again.
            unavailable.Clear();
            // A slug that appears both installed and in the catalogue gets one card, from the
            // catalogue loop; only installed games with no matching slug get an extra card, marked
            // unavailable.
            foreach (var installed in Library.All())
                if (games.All(g => g.Game.Slug != installed.Slug))
                {
                    unavailable.Add(installed.Slug);
                    status.Visible = false;
                    // Size 0 and empty description make the card omit the size and tooltip; the
                    // installed hash stands in for the catalogue hash, so the card never offers an
                    // update.
                    grid.AddChild(GameCard(new Api.CatalogEntry(new Api.GameInfo(installed.Slug,
                        installed.Title, "", installed.Version, 0, installed.Sha256), new List<string>()), true));
                }
        }
        catch (Api.ApiError e)
        {
            // Offline (or the site is down): the launcher is still a launcher — show what's here.
            var installed = Library.All();
            status.Text = installed.Count > 0
                ? e.Message + " — показаны установленные игры"
                : e.Message;
            status.Modulate = Danger;
            foreach (var g in installed)
                grid.AddChild(GameCard(new Api.CatalogEntry(
                    new Api.GameInfo(g.Slug, g.Title, "", g.Version, 0, g.Sha256),
                    new List<string>()), false));
        }
    }

    private event Action Tick;

    public override void _Process(double delta)
    {
        Tick?.Invoke();
        SyncTick(delta);
    }

    private Control GameCard(Api.CatalogEntry entry, bool online)
    {
        var game = entry.Game;
        var card = new PanelContainer
        {
            CustomMinimumSize = new Vector2(CardWidth, 0),
            TooltipText = game.Description,
        };
        card.AddThemeStyleboxOverride("panel", Box(Card, 8));
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        card.AddChild(box);

        var cover = new TextureRect
        {
            CustomMinimumSize = new Vector2(CardWidth, CardWidth * 9 / 16),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            ClipContents = true,
        };
        box.AddChild(cover);
        if (entry.Cover != null)
            _ = LoadCoverAsync(cover, entry.Cover, game.Slug);
        else
            LoadSavedCover(cover, game.Slug);

        var pad = new MarginContainer();
        foreach (var side in new[] { "left", "right", "bottom" })
            pad.AddThemeConstantOverride("margin_" + side, 12);
        box.AddChild(pad);
        var info = new VBoxContainer();
        pad.AddChild(info);
        var title = new Label { Text = game.Title, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        title.AddThemeFontSizeOverride("font_size", 20);
        info.AddChild(title);
        var meta = game.Version.Length > 0 ? $"версия {game.Version}" : "";
        var size = game.SizeBytes > 0 ? FormatSize(game.SizeBytes) : "";
        info.AddChild(new Label { Text = string.Join(" · ", new[] { meta, size }.Where(s => s.Length > 0)), Modulate = Muted });

        var actions = new VBoxContainer();
        actions.AddThemeConstantOverride("separation", 6);
        info.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
        info.AddChild(actions);
        ShowActions(actions, game, online);
        return card;
    }

    /// <summary>What a card offers depends on what's on disk: install, or play + update.</summary>
    private void ShowActions(VBoxContainer actions, Api.GameInfo game, bool online)
    {
        foreach (Node child in actions.GetChildren())
            child.QueueFree();

        if (unavailable.Contains(game.Slug))
        {
            // Gone from the site: the installed build keeps working (no kill switch, by
            // choice), but the server will never push it; removing the files is the
            // player's call, never ours.
            var installedHere = Library.Find(game.Slug);
            actions.AddChild(Note(installedHere != null ? "Недоступна — игру убрали с сайта" : "Удалена", Muted));
            if (installedHere != null)
            {
                var remove = new LinkButton { Text = "Удалить", Modulate = Muted,
                    Underline = LinkButton.UnderlineMode.OnHover, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
                remove.Pressed += () => ConfirmUninstall(installedHere, actions, game, online);
                actions.AddChild(remove);
            }
            return;
        }

        if (jobs.TryGetValue(game.Slug, out var job))
        {
            var bar = new ProgressBar { MaxValue = 1, ShowPercentage = false,
                CustomMinimumSize = new Vector2(0, 8) };
            bar.AddThemeStyleboxOverride("background", Box(new Color("2c313a"), 4));
            bar.AddThemeStyleboxOverride("fill", Box(Accent, 4));
            var label = new Label { Modulate = Muted };
            actions.AddChild(bar);
            actions.AddChild(label);

            void Update()
            {
                // The card can be freed by a screen change while the job runs; the handler
                // unsubscribes itself instead of touching freed nodes. The job keeps running and
                // stays in jobs until some later card for this slug sees it finish.
                if (!GodotObject.IsInstanceValid(actions))
                {
                    Tick -= Update;
                    return;
                }
                switch (job.Current)
                {
                    case ArchiveJob.Stage.Downloading:
                        // With an unknown total (zero) the bar stays empty instead of dividing by
                        // zero.
                        bar.Value = job.Total > 0 ? (double)job.Received / job.Total : 0;
                        label.Text = $"Скачиваю: {FormatSize(job.Received)}" + (job.Total > 0 ? $" из {FormatSize(job.Total)}" : "");
                        break;
                    case ArchiveJob.Stage.Checking:
                        bar.Value = 1;
                        label.Text = "Проверяю архив…";
                        break;
                    case ArchiveJob.Stage.Unpacking:
                        bar.Value = 1;
                        label.Text = "Распаковываю…";
                        break;
                    // Cleanup has to happen here, since the job reports its end only through
                    // polling: unsubscribing stops the callback, and removing the slug from jobs
                    // is what lets the ShowActions call below build normal buttons instead of
                    // another progress bar.
                    default: // Done or Failed — the card returns to its normal buttons
                        Tick -= Update;
                        jobs.Remove(game.Slug);
                        ShowActions(actions, game, online);
                        if (job.Current == ArchiveJob.Stage.Failed)
                            actions.AddChild(Note(job.Error, Danger));
                        else
                            _ = SyncGameAsync(game.Slug); // fresh install: bring any cloud saves down
                        break;
                }
            }
            // The immediate Update call fills the bar and label in this frame, so a freshly built
            // card never shows them empty.
            Tick += Update;
            Update();
            return;
        }

        var installed = Library.Find(game.Slug);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        actions.AddChild(row);

        // Comparing hashes offers an update only when a catalogue entry is at hand; offline cards
        // are built from the installed record itself, so they never ask to update.
        if (installed == null || (online && installed.Sha256 != game.Sha256))
        {
            // Needs an install (or update). With no network, only a build already on disk
            // can be launched, so there is nothing to offer here.
            if (!online)
            {
                actions.AddChild(Note("Удалена", Muted));
                return;
            }
            var install = AccentButton(installed == null ? "Установить" : "Обновить");
            install.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            install.Pressed += () =>
            {
                // Registering the job before the rebuild is what makes the rebuilt card show
                // progress instead of the install button.
                var started = new Library.Job(api, game);
                jobs[game.Slug] = started;
                started.Run();
                ShowActions(actions, game, online);
            };
            row.AddChild(install);
        }
        if (installed != null)
        {
            // With an install/update button already in the row, Play becomes a plain button so
            // only one accent button per card stands out.
            var play = row.GetChildCount() == 0 ? AccentButton("Играть") : new Button
            {
                Text = "Играть", CustomMinimumSize = new Vector2(0, 40),
                TooltipText = $"Установленная версия {installed.Version}",
            };
            play.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Play is disabled while syncing so a double click can't start two syncs or two
            // launches; a conflict stops the launch until the player picks a side.
            play.Pressed += async () =>
            {
                play.Disabled = true;
                // Pull any newer cloud save first — a conflict is resolved right here.
                var state = await SyncGameAsync(installed.Slug);
                play.Disabled = false;
                if (state == SaveSync.State.Conflict)
                    ResolveConflict(installed, launchAfter: true);
                else
                    Launch(installed);
            };
            row.AddChild(play);

            // Status line: where this game's saves stand. Conflicts are actions; the rest
            // is simply information (last error stays on as a tooltip).
            var syncRow = new HBoxContainer();
            actions.AddChild(syncRow);
            var sync = new LinkButton { Modulate = Muted, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Underline = LinkButton.UnderlineMode.Never };
            sync.AddThemeFontSizeOverride("font_size", 14);
            sync.Pressed += () =>
            {
                if (SaveSync.StateOf(installed.Slug, settings.UserEmail) == SaveSync.State.Conflict)
                    ResolveConflict(installed, launchAfter: false);
            };
            syncRow.AddChild(sync);
            // Re-registering the slug replaces the label of a card that was rebuilt, so ticks and
            // errors always update the card on screen; a stale label is never looked up again.
            syncLabels[installed.Slug] = sync;
            ShowSyncState(installed.Slug);

            var remove = new LinkButton { Text = "Удалить", Modulate = Muted,
                Underline = LinkButton.UnderlineMode.OnHover };
            remove.Pressed += () => ConfirmUninstall(installed, actions, game, online);
            syncRow.AddChild(remove);
        }
    }

    /// <summary>Runs the installed build in its own process, remembering it so the library
    /// can re-check sync state when the game closes.</summary>
    private void Launch(Library.Installed game)
    {
        var process = Library.Launch(game);
        if (process != null)
            running[game.Slug] = process;
    }

    private void SyncTick(double delta)
    {
        // Iterates a copy because entries are removed from the dictionary inside the loop.
        foreach (var (slug, process) in running.ToArray())
            if (process.HasExited)
            {
                running.Remove(slug);
                _ = SyncGameAsync(slug);
            }

        // The first sync runs when the initial 2-second countdown ends, then every SyncInterval
        // seconds; delta is in seconds, so 60.0 means once a minute.
        syncTimer -= delta;
        if (syncTimer > 0) return;
        syncTimer = SyncInterval;
        _ = SyncAllAsync();
    }

    // --- Cloud saves ---

    /// <summary>Syncs every installed game that isn't running. Running games sync when they close.</summary>
    private async Task SyncAllAsync()
    {
        // With no account email there is no per-account save state to compare against, so nothing
        // is synced at all.
        if (!api.LoggedIn || settings.UserEmail.Length == 0)
            return;
        List<Api.SaveInfo> cloud;
        try { cloud = await api.SavesAsync(); }
        catch (Api.ApiError e)
        {
            syncError = e.Message;
            foreach (var slug in syncLabels.Keys)
                ShowSyncState(slug);
            return;
        }
        // Games run one after another over a single cloud list fetched once; a running game is
        // skipped so its saves aren't touched while it may be writing them, and is synced when its
        // process exits.
        foreach (var game in Library.All())
            if (!running.ContainsKey(game.Slug))
                await SyncOneAsync(game.Slug, cloud.FirstOrDefault(s => s.Slug == game.Slug));
    }

    /// <summary>Syncs one game as soon as the library knows it should (after install, play, or close).</summary>
    private async Task<SaveSync.State> SyncGameAsync(string slug)
    {
        if (!api.LoggedIn || settings.UserEmail.Length == 0)
            return SaveSync.StateOf(slug, settings.UserEmail);
        try
        {
            var cloud = (await api.SavesAsync()).FirstOrDefault(s => s.Slug == slug);
            return await SyncOneAsync(slug, cloud);
        }
        catch (Api.ApiError e)
        {
            syncError = e.Message;
            ShowSyncState(slug);
            return SaveSync.StateOf(slug, settings.UserEmail);
        }
    }

    private async Task<SaveSync.State> SyncOneAsync(string slug, Api.SaveInfo cloud)
    {
        var account = settings.UserEmail;
        // The set makes a sync per slug exclusive: a second caller while one is in flight gets the
        // current local state back instead of starting a parallel upload or download for the same
        // game.
        if (!syncing.Add(slug))
            return SaveSync.StateOf(slug, account); // already talking to the server about this game
        ShowSyncState(slug);
        try
        {
            await SaveSync.SyncAsync(api, slug, account, cloud);
            syncError = "";
        }
        catch (Api.ApiError e) { syncError = e.Message; }
        catch (Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException
                                       or UnauthorizedAccessException)
        {
            syncError = e.Message; // never let one game's bad saves kill the sync of the rest
        }
        // Removed before ShowSyncState so the label leaves "syncing" and shows the state just
        // computed; an exception that isn't caught above skips this line and leaves the slug in
        // the set, so later syncs of that game return early.
        syncing.Remove(slug);
        ShowSyncState(slug);
        // The server may have been unreachable mid-check — say what is REALLY missing, not
        // what the callers assumed (a game is never "synced" if that was never verified).
        return SaveSync.StateOf(slug, account);
    }

    /// <summary>Both the installed files and the cloud changed last: the player picks what stays.</summary>
    private async void ResolveConflict(Library.Installed game, bool launchAfter)
    {
        var account = settings.UserEmail;
        var cloudTime = "";
        try
        {
            var cloud = (await api.SavesAsync()).FirstOrDefault(s => s.Slug == game.Slug);
            if (cloud != null)
                cloudTime = $" от {cloud.UpdatedAt.ToLocalTime():d MMMM HH:mm}";
        }
        catch (Api.ApiError e) { ShowConflictError(game.Slug, e.Message); return; }

        var localTime = SaveSync.LocalUpdatedAt(game.Slug) is { } at ? $" от {at:d MMMM HH:mm}" : "";
        var dialog = new ConfirmationDialog
        {
            Title = "Сейвы «" + game.Title + "»",
            DialogText = $"Сейвы изменились и на этом компьютере{localTime}, и в облаке{cloudTime}.\n"
                       + "Какие оставить?\n\nВыбранные заменят другие (здешние при выборе облака сохранятся в saves.backup).",
            OkButtonText = "С этого компьютера",
            CancelButtonText = "Отмена",
        };
        dialog.AddButton("Из облака", action: "cloud");

        async Task Resolve(bool takeCloud)
        {
            dialog.Hide();
            // Marks the slug as busy so a periodic or on-close sync can't start on this game while
            // the chosen side is being written; every exit path below removes it again.
            syncing.Add(game.Slug);
            ShowSyncState(game.Slug);
            try
            {
                if (takeCloud)
                    await SaveSync.TakeCloudAsync(api, game.Slug, account);
                else
                    await SaveSync.KeepLocalAsync(api, game.Slug, account);
                syncError = "";
            }
            catch (Api.ApiError e)
            {
                syncing.Remove(game.Slug);
                ShowConflictError(game.Slug, e.Message);
                return;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                syncing.Remove(game.Slug);
                ShowConflictError(game.Slug, e.Message);
                return;
            }
            syncing.Remove(game.Slug);
            ShowSyncState(game.Slug);
            if (launchAfter)
                Launch(game);
        }

        // OK keeps this computer's saves, the extra "cloud" button takes the cloud's; Cancel and
        // closing the window do neither, and the conflict stays for the next attempt.
        dialog.Confirmed += () => { _ = Resolve(takeCloud: false); };
        dialog.CustomAction += action => { if (action == "cloud") _ = Resolve(takeCloud: true); };
        // Any way the dialog closes (OK, cloud, cancel, close box) hides it, so freeing on hide
        // releases it exactly once; Resolve hides it first and keeps running, because it only uses
        // captured locals.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>A failed resolution must SHOW itself — a button that silently re-enabled
    /// looked like "nothing happens".</summary>
    private void ShowConflictError(string slug, string message)
    {
        syncError = message;
        ShowSyncState(slug);
        // The card may have been rebuilt meanwhile, so check membership AND validity.
        if (syncLabels.TryGetValue(slug, out var label) && GodotObject.IsInstanceValid(label))
            label.TooltipText = "Не получилось: " + message;
    }

    private void ShowSyncState(string slug)
    {
        if (!syncLabels.TryGetValue(slug, out var label) || !GodotObject.IsInstanceValid(label))
            return;
        label.Modulate = Muted;
        label.TooltipText = "";
        label.Underline = LinkButton.UnderlineMode.Never;
        label.MouseDefaultCursorShape = CursorShape.Arrow;
        if (syncing.Contains(slug))
        {
            label.Text = "Синхронизирую сейвы…";
            return;
        }
        switch (SaveSync.StateOf(slug, settings.UserEmail))
        {
            case SaveSync.State.None:
                label.Text = "";
                break;
            case SaveSync.State.Synced:
                label.Text = "Сейвы в облаке";
                break;
            case SaveSync.State.Pending:
                label.Text = "Сейвы ждут отправки";
                label.TooltipText = syncError;
                break;
            case SaveSync.State.Conflict:
                label.Text = "Конфликт сейвов — выбрать";
                label.Modulate = Danger;
                label.Underline = LinkButton.UnderlineMode.Always;
                label.MouseDefaultCursorShape = CursorShape.PointingHand;
                label.TooltipText = "Сейвы изменились и здесь, и в облаке (например, на другом компьютере)";
                break;
        }
    }

    private void ConfirmUninstall(Library.Installed installed, VBoxContainer actions,
        Api.GameInfo game, bool online)
    {
        var message = "Удалить «" + installed.Title + "» с компьютера?";
        // The warning appears only when saves exist, since Uninstall deletes the game folder and
        // the saves with it.
        if (Library.HasSaves(installed.Slug))
            message += "\n\nСохранения этой игры лежат в её папке — они тоже удалятся.";

        var dialog = new ConfirmationDialog
        {
            Title = "Удаление игры",
            DialogText = message,
            OkButtonText = "Удалить",
            CancelButtonText = "Отмена",
        };
        AddChild(dialog);
        dialog.Confirmed += () =>
        {
            try
            {
                Library.Uninstall(installed.Slug);
                if (GodotObject.IsInstanceValid(actions))
                    ShowActions(actions, game, online);
            }
            catch (System.IO.IOException e)
            {
                // The game is almost certainly running — say so instead of failing silently.
                if (GodotObject.IsInstanceValid(actions))
                    actions.AddChild(Note(e.Message, Danger));
            }
        };
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        dialog.PopupCentered();
    }

    private static void LoadSavedCover(TextureRect cover, string slug)
    {
        var path = Library.CoverPath(slug);
        if (!System.IO.File.Exists(path)) return;
        var image = Image.LoadFromFile(path);
        if (image != null) cover.Texture = ImageTexture.CreateFromImage(image);
    }

    private async Task LoadCoverAsync(TextureRect cover, string url, string slug)
    {
        try
        {
            var bytes = await api.BytesAsync(url);
            var image = new Image();
            // The decoder is chosen by the extension of the URL's path, without any query string,
            // and anything that isn't .png or .webp is decoded as JPEG.
            var error = System.IO.Path.GetExtension(url.Split('?')[0]).ToLowerInvariant() switch
            {
                ".png" => image.LoadPngFromBuffer(bytes),
                ".webp" => image.LoadWebpFromBuffer(bytes),
                _ => image.LoadJpgFromBuffer(bytes),
            };
            if (error != Error.Ok)
                return; // undecodable cover — the card keeps its placeholder
            // The user may have left this screen while the image was in flight.
            if (GodotObject.IsInstanceValid(cover))
                cover.Texture = ImageTexture.CreateFromImage(image);
            // Keep it next to the game so the card can still show it offline.
            if (System.IO.Directory.Exists(Library.GameDir(slug)))
                image.SavePng(Library.CoverPath(slug));
        }
        catch (Api.ApiError)
        {
            if (GodotObject.IsInstanceValid(cover))
                LoadSavedCover(cover, slug); // offline: last session's cover, if we have one
        }
    }

    private static string FormatSize(long bytes)
    {
        // Sizes below 1 GB are rounded to whole MB with a 1 MB floor, e.g. 300 KB shows "1 МБ";
        // from 1024 MB on it switches to GB with one decimal, e.g. 1536 MB shows "1.5 ГБ".
        double mb = bytes / 1024.0 / 1024.0;
        if (mb < 1024)
            return $"{Math.Max(1, Math.Round(mb)):0} МБ";
        return $"{mb / 1024:0.0} ГБ";
    }
}
