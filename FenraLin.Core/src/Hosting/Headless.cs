using System.Runtime.InteropServices;
using System.Text;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// MC without a window: the command line for running headless, saving logins, and granting or revoking the tokens
/// programs drive avatars with. Nothing here draws a window.
/// </summary>
public static class Headless
{
    /// <summary>Asked to stop by another command (<c>FenraLin --stop</c>), exactly as Ctrl+C would.</summary>
    static Action<string>? _stop;

    public sealed class ArgsError(string message) : Exception(message);

    /// <summary>The command-line options, checked as they're met, with one error for anything unknown or missing.</summary>
    public sealed class Args
    {
        private readonly string[] _args;

        public Args(string[] args) => _args = args;

        public bool Has(string option) => _args.Contains(option);

        /// <summary>The value after <paramref name="option"/> (the last one, if it's given twice).</summary>
        public string? Value(string option) => Values(option).LastOrDefault();

        public List<string> Values(string option)
        {
            var found = new List<string>();
            for (var i = 0; i < _args.Length; i++)
            {
                if (_args[i] != option) continue;
                if (i + 1 >= _args.Length || _args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgsError($"{option} needs a value.");
                found.Add(_args[++i]);
            }
            return found;
        }

        public int? Int(string option)
        {
            var text = Value(option);
            if (text is null) return null;
            return int.TryParse(text, out var n) ? n : throw new ArgsError($"{option}: a number, not \"{text}\".");
        }

        /// <summary>The avatar an option names, or an error: <c>--login-save "Pixel Moonbeam"</c>.</summary>
        public string Subject(string command, string what)
        {
            var text = Value(command);
            return text is { Length: > 0 } && text.Trim().Length > 0 ? text.Trim() : throw new ArgsError($"{command} needs {what}.");
        }
    }

    /// <summary>
    /// The console's output, and the headless log file and the service's journal: <c>headless.log</c> beside the settings.
    /// A service has no console window at all. Thread-safe, because timer threads write to it too.
    /// </summary>
    private sealed class HeadlessLog : IDisposable
    {
        private readonly StreamWriter? _file;
        private readonly object _gate = new();

        public HeadlessLog(string path)
        {
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000)
                    File.Move(path, Path.ChangeExtension(path, ".old.log"), overwrite: true);
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* no file: the console still talks */ }
        }

        /// <summary>One line, to the terminal (a service's journal) and to the file, with a time. <paramref name="fileOnly"/> keeps it there alone.</summary>
        public void Line(string text, bool fileOnly = false)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}";
            lock (_gate)
            {
                if (!fileOnly) try { Console.WriteLine(line); } catch (IOException) { }
                try { _file?.WriteLine(line); } catch (IOException) { }
            }
        }

        public void Dispose() => _file?.Dispose();
    }

    /// <summary><c>FenraLin --stop</c> (or <c>FenraLin-config stop</c>): ask the headless instance using this data folder to log everyone out and leave.</summary>
    private static async Task<int> StopRunningAsync()
    {
        var info = Path.Combine(AppInfo.DataDir, "api.json");
        if (!File.Exists(info) || !File.ReadAllText(info).Contains("\"headless\"", StringComparison.Ordinal))
        {
            Console.WriteLine("No headless MC is running on " + AppInfo.Pretty(AppInfo.DataDir) + ".");
            return 1;
        }
        if (!DataLock.HeadlessRunning)
        {
            // No one holds the lock: a headless instance that was killed left its file behind, so tidy it up.
            try { File.Delete(info); } catch (IOException) { }
            Console.WriteLine("No headless MC is running on " + AppInfo.Pretty(AppInfo.DataDir) + " (the last one ended without tidying up).");
            return 0;
        }
        File.WriteAllText(StopFile, "");
        Console.WriteLine("Asked it to stop; it's logging everyone out…");
        for (var i = 0; i < 120 && File.Exists(info) && DataLock.HeadlessRunning; i++) await Task.Delay(500);
        if (!DataLock.HeadlessRunning)
        {
            try { File.Delete(info); } catch (IOException) { }
            Console.WriteLine("Stopped.");
            return 0;
        }
        Console.WriteLine("It hasn't stopped yet (still logging out after a minute: see headless.log).");
        return 1;
    }

    private static string StopFile => Path.Combine(AppInfo.DataDir, "headless.stop");

    // ---- headless --------------------------------------------------------
    /// <summary>Commands that act on a data folder already in use rather than starting one.</summary>
    public static bool Handles(string[] args) => args.Length > 0 && args[0] is "--headless" or "--save-login" or "--forget-login"
        or "--grant" or "--grants" or "--revoke" or "--stop" or "--help" or "-h" or "/?" or "--version";

    /// <summary>The commands where a password or code is typed as they run.</summary>
    public static bool AsksQuestions(string[] args) => args.Length > 0 && args[0] == "--save-login";

    /// <summary>The headless instance keeps silent: its words go to the log file (and a service's journal).</summary>
    public static bool RunsQuietly(string[] args) => args.Length > 0 && args[0] == "--headless";

    /// <summary>Stops the headless instance as Ctrl+C would.</summary>
    public static void RequestStop(string how) => _stop?.Invoke(how);

    public const string Usage = """
        FenraLin without a window

          FenraLin --headless [--login "Name"]... [--port N] [--address A] [--auto-update]
              Run the API and MCP server with no window, until Ctrl+C (or the service stops).
              Programs log avatars in when they need them; --login logs one in now and keeps it
              online (logged back in after the grid drops it, unless it's in use elsewhere).
              --address 0.0.0.0 lets other computers connect too (the default is 127.0.0.1, or as
              Preferences → API say); tokens travel unencrypted, so only on a network you trust.
              --auto-update installs new versions by itself at a quiet moment, restarts as it
              was started and logs avatars back in (or as Preferences → Updates say).
          FenraLin --stop
              Ask the headless MC on this data folder to log everyone out and stop (as Ctrl+C does).

          FenraLin --save-login "Name" [--in-file]
              Save an avatar's login for MC (asks for the password; a two-factor code or new terms
              too, when the grid asks). Kept in the system's password store; --in-file keeps it in
              MC's data folder instead, readable only by you, for servers without one.
          FenraLin --forget-login "Name"

          FenraLin --grant "Name" [--allow read,chat,...] [--login-when-needed yes|no]
                                         [--pay-each L$] [--pay-day L$]
              Make a token for programs to drive this avatar (shown once; a new one replaces the old).
              Permissions: login, read, chat, prompts, move, inventory_read, inventory, social,
              money, land, update, rlv_release, or all (all but update and rlv_release). Without --allow: as before, or login, read,
              chat, prompts, move.
          FenraLin --grants
              Who programs may drive, and how.
          FenraLin --revoke "Name"
              The avatar's token stops working.

          Any of these: --data DIR uses that data folder (as FENRALIN_DATA does).
        More: https://docs.example/api.html#headless
        """;

    private static readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Done when the headless instance has stopped and logged everyone out.</summary>
    public static Task Finished => _finished.Task;

    /// <summary>What the just-finished headless instance left to start instead (an installed update), after it has logged everyone out and let go of the data folder.</summary>
    private static Installed? _restartInto;

    public static async Task<int> RunAsync(string[] args)
    {
        var options = new Args(args);

        // Redirected output is made UTF-8, unless it is already (a UTF-8 locale, or a writer the caller put in place).
        if (Console.IsOutputRedirected && Console.Out.Encoding.CodePage != Encoding.UTF8.CodePage) Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        if (Console.IsErrorRedirected && Console.Error.Encoding.CodePage != Encoding.UTF8.CodePage) Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

        try
        {
            // --data picks the data folder, as FENRALIN_DATA does.
            var data = options.Value("--data");
            if (data is not null) Environment.SetEnvironmentVariable("FENRALIN_DATA", data);

            switch (args[0])
            {
                case "--headless":
                    return await RunThenRestartAsync(options);
                case "--save-login":
                    return await SaveLoginAsync(options);
                case "--forget-login":
                    return ForgetLogin(options);
                case "--grant":
                    return Grant(options);
                case "--grants":
                    return ListGrants();
                case "--revoke":
                    return Revoke(options);
                case "--stop":
                    return await StopRunningAsync();
                case "--version":
                    return Say("FenraLin " + AppInfo.Display);
                default:
                    return Say(Usage);
            }
        }
        catch (ArgsError ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("FenraLin --help lists what MC can do from a terminal.");
            return 2;
        }

        static int Say(string text) { Console.WriteLine(text); return 0; }
    }

    /// <summary>The headless instance, and then, when it stopped to update, the new version: under systemd by leaving with a code the unit restarts on, otherwise by starting it with the same arguments.</summary>
    private static async Task<int> RunThenRestartAsync(Args args)
    {
        var code = await RunHeadlessAsync(args);
        if (_restartInto is not { } installed) return code;
        if (SelfUpdate.UnderSystemd) return 75; // the unit's Restart=on-failure brings the new version up, logs back in, as they were
        try
        {
            // Start the new version with this same command line.
            Updates.Restart(installed, SelfUpdate.RestartArgs());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("The new version is in place, but couldn't be started: " + ex.Message + ". Start MC again.");
            return 1;
        }
        return 0;
    }

    private static async Task<int> RunHeadlessAsync(Args args)
    {
        // Just updated: the old copy may still be letting go of the data folder, so wait up to a minute for it.
        if (SelfUpdate.JustUpdated)
            for (var i = 0; i < 120 && DataLock.HeadlessRunning; i++)
                await Task.Delay(500);

        var settings = AppSettings.Load();
        var prefs = settings.Prefs;
        prefs.ApplyShared(); // the shared settings decide what the shared instance does, whatever this user's file says

        var port = args.Int("--port") ?? prefs.ApiPort;
        var address = args.Value("--address") ?? prefs.ApiAddress;
        var logins = args.Values("--login"); // a --login without a name is said before anything starts
        using var log = new HeadlessLog(Path.Combine(AppInfo.DataDir, "headless.log"));
        var ip = ApiServer.ParseAddress(address, out var addressProblem);
        if (ip is null) { log.Line("Not started: " + addressProblem + ".", fileOnly: false); return 1; }
        LibraryLog.SendTo(text => log.Line("The SL library (LibreMetaverse) says: " + text, fileOnly: true));

        log.Line($"{AppInfo.Name} {AppInfo.Display}, headless. Data: {AppInfo.Pretty(AppInfo.DataDir)}");
        using var held = DataLock.ForHeadless(out var busy);
        if (busy is not null) { log.Line("Not started: " + busy + ".", fileOnly: false); return 1; }

        using var loop = new HostLoop("MC hosts");
        loop.Failed += ex => log.Line($"Something went wrong (MC kept running): {ex}", fileOnly: false);

        var hosts = new HeadlessHosts(loop, settings);
        hosts.Said += text => log.Line(text, fileOnly: false); // what the window puts in its feed, as a local would read it
        var api = new ApiServer(hosts);
        api.Activity += act => log.Line($"API ({act.Avatar}): {act.Command}{(act.Ok ? "" : " failed")}: {act.Summary}", fileOnly: false);
        void ApplyGrants(AppSettings s)
        {
            api.SetGrants(s.Prefs.ApiGrants);
            foreach (var grant in s.Prefs.ApiGrants)
            {
                var flood = EventLog.For(grant.Avatar).Flood;
                flood.PerMinute = grant.FloodPerMinute;
                flood.LocalPerMinute = grant.FloodLocalPerMinute;
            }
        }
        ApplyGrants(settings);

        var reply = api.Start(port, ip);
        if (reply is not null)
        {
            log.Line($"The API couldn't start on {ApiServer.Shown(ip)}:{port}: {reply}. Is MC already running with this data folder " +
                     "(a window, or another headless MC)? Close it, or give this one another --data folder and --port.");
            return 1;
        }
        ApiServer.WriteInfoFile(api.Port, headless: true, api.Address);
        Updates.SayUp();

        var names = prefs.ApiGrants.Where(g => g.TokenHash.Length > 0).Select(g => g.Avatar).ToList();
        log.Line($"Listening on {api.Where} (MCP at /mcp, HTTP at /api) for {(names.Count == 0 ? "no one yet" : string.Join(", ", names))}.");
        if (!api.LocalOnly) log.Line("Other computers can reach it too (with a token). Tokens travel unencrypted: only on a network you trust, or through a VPN or an SSH tunnel.");
        if (names.Count == 0) log.Line("No avatar has a token: make one with FenraLin --grant \"Name\" (this MC picks it up as it runs).");
        if (!prefs.ApiEnabled) log.Line("(The API is off in Preferences → API: MC's window won't listen, but headless MC is nothing but the API, so it does.)");

        // What starts a shutdown: Ctrl+C, FenraLin --stop, SIGTERM (systemctl stop)
        // and the controlling terminal closing.
        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _stop = how => { if (stop.TrySetResult()) log.Line("Stopping (" + how + "): logging everyone out…"); };
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; _stop("Ctrl+C"); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; _stop("asked to stop"); });
        using var hup = OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(PosixSignal.SIGHUP, c => { c.Cancel = true; _stop("the terminal closed"); });
        var stopFile = StopFile;
        try { File.Delete(stopFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Every 3 seconds: the stop file, and whether settings.json has changed (the window's Preferences, --grant, --revoke):
        // if so, read it again and apply its tokens.
        var settingsFile = Path.Combine(AppInfo.DataDir, "settings.json");
        var seen = File.Exists(settingsFile) ? File.GetLastWriteTimeUtc(settingsFile) : DateTime.MinValue;
        using var watch = new Timer(_ =>
        {
            try
            {
                if (File.Exists(stopFile))
                {
                    File.Delete(stopFile);
                    _stop("FenraLin --stop");
                }
                var modified = File.Exists(settingsFile) ? File.GetLastWriteTimeUtc(settingsFile) : DateTime.MinValue;
                if (modified == seen) return;
                seen = modified;
                if (!AppSettings.TryLoad(out var fresh)) // a typo: say so, once per change, and carry on with the settings in use
                {
                    loop.Post(() => log.Line("settings.json doesn't read (a typo?): the settings in use stay as they were until it's fixed."));
                    return;
                }
                loop.Post(() =>
                {
                    var before = hosts.Settings.Prefs.ApiGrants.Select(g => g.Avatar + g.TokenHash + string.Join(",", g.Allow)).ToHashSet();
                    hosts.Settings = fresh;
                    fresh.Prefs.ApplyShared();
                    ApplyGrants(fresh);
                    var after = fresh.Prefs.ApiGrants.Select(g => g.Avatar + g.TokenHash + string.Join(",", g.Allow)).ToHashSet();
                    if (!before.SetEquals(after))
                        log.Line($"Tokens changed: {fresh.Prefs.ApiGrants.Count(g => g.TokenHash.Length > 0)} avatar(s) may be driven now.");
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));

        foreach (var user in logins) loop.Post(() => hosts.KeepOnlineAsync(user));

        // The same wiring the window's MC has: what the self-update command offers, where avatars may be logged in, and how a
        // restart comes about here.
        SelfUpdate.Mode = "headless";
        SelfUpdate.Prefs = () => hosts.Settings.Prefs;
        SharedPrefs.Get = () => hosts.Settings.Prefs;
        SharedPrefs.Save = () => hosts.Settings.Save();
        SelfUpdate.OnlineAvatars = () => hosts.OnlineNames();
        SelfUpdate.GrantAvatars = () => hosts.Settings.Prefs.ApiGrants.Where(g => g.TokenHash.Length > 0).Select(g => g.Avatar);
        SelfUpdate.Show = text => log.Line(text); // the headless log and the terminal: the notice a window would put up
        SelfUpdate.SkipVersion = v => hosts.UpdateSettings(s => s.Prefs.SkipVersion = v); // shared settings: every copy sees it
        SelfUpdate.RestartInto = (installed, display) => // stop everything, log everyone out, let go of the folder, start the new version
        {
            _restartInto = installed;
            _stop("updating to " + display);
            return Task.CompletedTask;
        };
        loop.Post(() => SelfUpdate.ResumeAsync(hosts, logins)); // a restart leaves a file for the new copy to carry on with

        Updates.CleanUp();
        _ = Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => Updates.CleanUp());

        var autoUpdate = args.Has("--auto-update");
        // The first check a minute after starting, then hourly; most are skipped until the interval is up.
        using var updates = new Timer(_ => _ = CheckForUpdateAsync(hosts, autoUpdate, log), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));

        await stop.Task;
        api.Stop();
        var done = loop.InvokeAsync(hosts.StopAsync);
        if (await Task.WhenAny(done, Task.Delay(TimeSpan.FromSeconds(20))) != done)
            log.Line("Logging out took too long; stopping anyway.");
        ApiServer.WriteInfoFile(null, false);
        log.Line("Stopped.");
        _finished.TrySetResult();
        return 0;
    }

    /// <summary>
    /// Whether a newer MC is out, once the interval in Preferences → Updates is up. With <paramref name="autoUpdate"/>
    /// (or the Install action) it's installed, and <see cref="SelfUpdate"/> restarts into it; with the Download action it's
    /// fetched for a program to install; otherwise the log says it's out.
    /// </summary>
    private static async Task CheckForUpdateAsync(HeadlessHosts hosts, bool autoUpdate, HeadlessLog log)
    {
        try
        {
            var prefs = hosts.Settings.Prefs;
            if (!prefs.CheckUpdates || DateTime.Now - prefs.LastUpdateCheck < TimeSpan.FromDays(Math.Max(1, prefs.CheckUpdatesDays)) - TimeSpan.FromHours(1)) return;
            var (info, problem) = await Updates.CheckAsync(Updates.Current(prefs.UpdateFeed));
            SelfUpdate.Record(info, problem);
            hosts.UpdateSettings(s => { s.Prefs.LastUpdateCheck = DateTime.Now; });
            if (problem is not null) { log.Line("Couldn't check for a new version: " + problem + "."); return; }
            if (info is null || SelfUpdate.Underway is not null) return;
            // The shared Updates action decides (Install / Download / Ignore); --auto-update installs whatever it says.
            var action = autoUpdate ? "install" : prefs.UpdateAction;
            if (action == "install" && info.Version != prefs.SkipVersion)
            {
                var (result, _) = await SelfUpdate.StartAsync(info.Version);
                log.Line(result);
                return;
            }
            if (action == "download")
            {
                await Updates.PrefetchAsync(info);
                log.Line($"FenraLin {info.Display} is out, and downloaded: a program with the Update MC permission can install it (update_self).");
                return;
            }
            log.Line($"{AppInfo.Name} {info.Display} is out (this is {AppInfo.Display}): {info.PageUrl}");
        }
        catch (Exception ex)
        {
            log.Line("The update check didn't work: " + ex.Message + ".");
        }
    }

    // ---- --save-login ----------------------------------------------------
    private static async Task<int> SaveLoginAsync(Args args)
    {
        var user = args.Subject("--save-login", "a name: FenraLin --save-login \"Pixel Moonbeam\"");
        var inFile = args.Has("--in-file");
        // The library's log goes nowhere here.
        LibraryLog.SendTo(null);

        if (!inFile && !CredentialStore.IsAvailable)
            throw new ArgsError(CredentialStore.UnavailableReason + " Or keep it in MC's data folder, readable only by you: add --in-file.");

        // Two sessions of one name drop each other: ask before logging out one that's online in another viewer here.
        if (OtherViewers.Find().FirstOrDefault(o => o.Avatar is not null && OtherViewers.SameAvatar(o.Avatar, user)) is { } holder
            && !Ask($"{user} is online in {holder.Viewer} here; checking the password logs that out. Go on? (yes/no) ")
                .StartsWith('y')) return 1;

        var password = ReadSecret($"{user}'s Second Life password (not shown): ");
        if (password.Length == 0) { Console.Error.WriteLine("No password: nothing saved."); return 1; }

        var settings = AppSettings.Load();
        var key = user.ToLowerInvariant();
        var mfaHash = settings.MfaHashes.GetValueOrDefault(key, "");
        var token = "";
        var tos = false;
        using var session = new SlSession { SendAppearance = settings.Prefs.ShowDressed };
        Console.WriteLine("Checking it with the grid (a short login)…");
        for (var attempt = 0; ; attempt++)
        {
            var outcome = await session.LoginAsync(user, CredentialStore.LoginHash(password), "last", token, mfaHash, tos, default);
            if (outcome.Success)
            {
                if (outcome.MfaHash.Length > 0) settings.MfaHashes[key] = outcome.MfaHash;
                settings.AvatarNames[session.AgentId.ToString()] = session.AvatarName;
                break;
            }
            if (attempt < 4 && outcome.NeedsMfa)
            {
                token = Ask("Two-factor code from your authenticator app: ").Trim();
                if (token.Length == 0) return 1;
            }
            else if (attempt < 4 && outcome.NeedsTos)
            {
                var message = outcome.Message.Trim();
                message = message is { Length: > 0 } && !message.Equals("Canceled", StringComparison.OrdinalIgnoreCase) ? message : "";
                Console.WriteLine(outcome.Reason == "critical"
                    ? "Linden Lab has an important message that must be accepted before logging in" + (message.Length > 0 ? ":\n\n" + message : " (it came with no text; log in once with a viewer to read it).")
                    : "Linden Lab has updated its Terms of Service, and they must be accepted before logging in. They're at https://lindenlab.com/tos" + (message.Length > 0 ? "\n\n" + message : ""));
                if (!Ask("Do you accept? (yes/no) ").Trim().StartsWith('y')) { Console.WriteLine("Not accepted: nothing saved."); return 1; }
                tos = true;
            }
            else
            {
                Console.Error.WriteLine("The grid said no: " + (outcome.Message.Length > 0 ? outcome.Message : outcome.Reason) + ". Nothing saved.");
                return 1;
            }
        }
        var name = session.AvatarName;
        await session.LogoutAsync(); // logged out again: this only checked the password
        if (!(inFile ? CredentialStore.SaveToFile(user, password) : CredentialStore.Save(user, password)))
        {
            Console.Error.WriteLine(inFile ? "The login worked, but the file couldn't be written." : "The login worked, but the system refused to store the password.");
            return 1;
        }
        settings.SavedLogins.RemoveAll(u => OtherViewers.SameAvatar(u, user));
        settings.SavedLogins.Add(user);
        settings.Save();
        Console.WriteLine($"Saved {name}'s login ({(inFile ? "in " + AppInfo.Pretty(Path.Combine(AppInfo.DataDir, "private")) + ", readable only by you" : "in the system's password store")}). " +
                          $"Programs can log it in now, once it has a token: FenraLin --grant \"{user}\".");
        return 0;
    }

    // ---- --forget-login --------------------------------------------------
    private static int ForgetLogin(Args args)
    {
        var user = args.Subject("--forget-login", "a name");
        CredentialStore.Forget(user);
        var settings = AppSettings.Load();
        var removed = settings.SavedLogins.RemoveAll(u => OtherViewers.SameAvatar(u, user));
        settings.Save();
        Console.WriteLine(removed > 0 ? $"Forgot {user}'s login." : $"MC had no saved login for {user} (any password kept for it is gone now).");
        return 0;
    }

    // ---- --grant ---------------------------------------------------------
    private static int Grant(Args args)
    {
        var user = args.Subject("--grant", "a name: FenraLin --grant \"Pixel Moonbeam\" --allow read,chat");
        var settings = AppSettings.Load();
        var prefs = settings.Prefs;

        var grant = prefs.ApiGrants.FirstOrDefault(x => OtherViewers.SameAvatar(x.Avatar, user));
        if (grant is null)
        {
            // The name as the login was saved, when there is one.
            var asLogged = settings.SavedLogins.FirstOrDefault(u => OtherViewers.SameAvatar(u, user)) ?? user.Trim();
            grant = new ApiGrant { Avatar = asLogged };
            prefs.ApiGrants.Add(grant);
        }

        if (args.Value("--allow") is { } allow) grant.Allow = ParsePermissions(allow);
        if (args.Value("--login-when-needed") is { } login) grant.LoginWhenNeeded = YesNo(login, "--login-when-needed");
        if (args.Int("--pay-each") is { } each) grant.PayEach = Math.Max(0, each);
        if (args.Int("--pay-day") is { } day) grant.PayDay = Math.Max(0, day);
        if (args.Int("--flood") is { } flood) grant.FloodPerMinute = Math.Max(0, flood);
        if (args.Int("--flood-local") is { } local) grant.FloodLocalPerMinute = Math.Max(0, local);

        var token = grant.NewToken();
        prefs.ApiEnabled = true;
        settings.Save();

        var label = "mc-" + new string(grant.Avatar.Split('.', ' ')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var host = ApiServer.ConnectHost(ApiServer.ParseAddress(prefs.ApiAddress, out _) ?? System.Net.IPAddress.Loopback);
        Console.WriteLine($$"""
            A new token for {{grant.Avatar}} (any older one stops working). It's shown this once: copy it now.

              {{token}}

            May: {{Describe(grant)}}
            Claude Code:  claude mcp add --transport http {{label}} http://{{host}}:{{prefs.ApiPort}}/mcp --header "Authorization: Bearer {{token}}"
            Scripts:      Authorization: Bearer <token>, at http://{{host}}:{{prefs.ApiPort}}/api
            """);
        if (!System.Net.IPAddress.IsLoopback(ApiServer.ParseAddress(prefs.ApiAddress, out _) ?? System.Net.IPAddress.Loopback))
            Console.WriteLine($"From another computer: this computer's address or name in place of {host}.");
        if (!settings.SavedLogins.Any(u => OtherViewers.SameAvatar(u, grant.Avatar)))
            Console.WriteLine($"MC has no saved login for {grant.Avatar} yet, so programs can't log it in: FenraLin --save-login \"{grant.Avatar}\".");
        if (grant.Allows("money") && (grant.PayEach == 0 || grant.PayDay == 0))
            Console.WriteLine("L$ is allowed, but programs can't pay until both limits are set: --pay-each and --pay-day.");
        return 0;
    }

    // ---- --grants --------------------------------------------------------
    private static int ListGrants()
    {
        var settings = AppSettings.Load();
        var prefs = settings.Prefs;
        Console.WriteLine($"API on {prefs.ApiAddress}, port {prefs.ApiPort}; {(prefs.ApiEnabled ? "on" : "off")} in the window (headless MC always listens).");
        if (prefs.ApiGrants.Count == 0)
        {
            Console.WriteLine("No avatar may be driven by programs yet: FenraLin --grant \"Name\".");
            return 0;
        }
        foreach (var grant in prefs.ApiGrants)
        {
            var online = settings.SavedLogins.Any(u => OtherViewers.SameAvatar(u, grant.Avatar)) ? "" : " (no saved login)";
            Console.WriteLine(grant.Avatar + ": " + (grant.TokenHash.Length > 0 ? $"token …{grant.TokenEnd} made {grant.Created:yyyy-MM-dd}" : "no token") + online);
            Console.WriteLine("  may: " + Describe(grant));
        }
        return 0;
    }

    // ---- --revoke --------------------------------------------------------
    private static int Revoke(Args args)
    {
        var user = args.Subject("--revoke", "a name");
        var settings = AppSettings.Load();
        var grant = settings.Prefs.ApiGrants.FirstOrDefault(x => OtherViewers.SameAvatar(x.Avatar, user));
        if (grant is null || grant.TokenHash.Length == 0) { Console.WriteLine($"{user} has no token."); return 0; }
        grant.Revoke();
        settings.Save();
        Console.WriteLine($"{grant.Avatar}'s token no longer works (a running MC drops it within seconds).");
        return 0;
    }

    /// <summary>The words after <c>--allow</c>, as the stored permissions: in MC's order, "all" covering everything but the two
    /// a token never gets that way unless named (update, rlv_release). A name that isn't MC's is a typo worth saying so.</summary>
    public static List<string> ParsePermissions(string text)
    {
        var known = ApiPermission.All.Select(p => p.Permission).ToList();
        var words = text.Split(',', ' ', ';').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToList();
        string[] byName = ["update", "rlv_release"]; // updating MC and permitting RLv hand a token more than anything else does
        if (words.Contains("all")) return known.Where(p => !byName.Contains(p) || words.Contains(p)).ToList();
        var unknown = words.Where(w => !known.Contains(w)).ToList();
        if (unknown.Count > 0) throw new ArgsError($"No permission called {string.Join(", ", unknown)}: they're {string.Join(", ", known)} (or all).");
        // changing the inventory implies reading it
        if (words.Contains("inventory") && !words.Contains("inventory_read")) words.Add("inventory_read");
        return known.Where(words.Contains).ToList();
    }

    private static string Describe(ApiGrant grant)
    {
        var may = ApiPermission.All.Where(p => grant.Allow.Contains(p.Permission)).Select(p => p.Permission).ToList();
        var also = new List<string>();
        if (grant.LoginWhenNeeded) also.Add("logs in when needed");
        if (grant.Allows("money")) also.Add($"L$ {grant.PayEach} at a time, {grant.PayDay} a day");
        return (may.Count == 0 ? "nothing" : string.Join(", ", may)) + (also.Count > 0 ? " (" + string.Join("; ", also) + ")" : "");
    }

    private static bool YesNo(string text, string option) => text.Trim().ToLowerInvariant() switch
    {
        "yes" or "on" or "true" or "1" or "y" => true,
        "no" or "off" or "false" or "0" or "n" => false,
        _ => throw new ArgsError(option + ": yes or no."),
    };

    private static string Ask(string question)
    {
        Console.Write(question);
        return Console.ReadLine() ?? "";
    }

    /// <summary>The password, not shown as it's typed where there's a terminal, as a line piped in otherwise (so a script can feed it); backspace edits, other control keys are ignored.</summary>
    private static string ReadSecret(string question)
    {
        Console.Write(question);
        if (Console.IsInputRedirected) return (Console.ReadLine() ?? "").TrimEnd('\r', '\n');
        var text = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace) { if (text.Length > 0) text.Length--; continue; }
            if (key.KeyChar != 0 && !char.IsControl(key.KeyChar)) text.Append(key.KeyChar);
        }
        Console.WriteLine();
        return text.ToString();
    }
}
