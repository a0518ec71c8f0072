using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenraLin.Data;

namespace FenraLin.Hosting;

/// <summary>
/// MC updating itself: finding a new version, downloading it, telling the listeners,
/// and restarting into the new copy. After the restart, a resume file says what happened
/// and which avatars to log back in.
/// </summary>
public static class SelfUpdate
{
    /// <summary>Seconds between the "updating" event and the restart itself.</summary>
    public const int RestartDelay = 10;

    /// <summary>The exit code that asks the runner for a restart (75 is EX_TEMPFAIL).</summary>
    public const int RestartMeCode = 75;

    /// <summary>How long nothing must have happened before MC counts as quiet.</summary>
    public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(3);

    /// <summary>How long a quiet moment is waited for at most; after that the update is given up.</summary>
    public static readonly TimeSpan QuietAtMost = TimeSpan.FromHours(6);

    /// <summary>Programs may ask MC to update this often at most; by hand, it's always allowed.</summary>
    public static readonly TimeSpan ProgramUpdateEvery = TimeSpan.FromHours(1);

    /// <summary>How long a program's check for a new version is answered from the last one.</summary>
    public static readonly TimeSpan ProgramCheckEvery = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    private static DateTime _lastActivity = DateTime.UtcNow;
    private static DateTime _programUpdate = DateTime.MinValue;
    private static DateTime _programCheck = DateTime.MinValue;

    /// <summary>The settings (for where to look and what to do about updates); may be null.</summary>
    public static Func<Preferences>? Prefs { get; set; }

    /// <summary>MC's own log.</summary>
    public static Action<string>? Show { get; set; }

    /// <summary>The avatars in world, to log them back in after the restart.</summary>
    public static Func<IReadOnlyList<string>>? OnlineAvatars { get; set; }

    /// <summary>The avatars whose event logs hear about updates.</summary>
    public static Func<IEnumerable<string>>? GrantAvatars { get; set; }

    /// <summary>Restarts into the installed version; the caller knows how it runs.</summary>
    public static Func<Installed, string, Task>? RestartInto { get; set; }

    /// <summary>How this copy of MC is running - "window" or "headless" - so a restart opens it the same way.</summary>
    public static string Mode { get; set; } = "window";

    /// <summary>Whether this copy runs under systemd.</summary>
    public static bool UnderSystemd =>
        Environment.GetEnvironmentVariable("INVOCATION_ID") is { Length: > 0 };

    /// <summary>The newest version this copy has found, or null; Checked is when.</summary>
    public static UpdateInfo? Latest { get; private set; }
    public static DateTime? Checked { get; private set; }
    public static string? CheckError { get; private set; }

    /// <summary>The version being updated to, while that is so.</summary>
    public static string? Underway { get; private set; }

    /// <summary>Anything that happened resets the quiet stretch.</summary>
    public static void Touch()
    {
        lock (Gate)
        {
            _lastActivity = DateTime.UtcNow;
        }
    }

    public static bool IsQuiet
    {
        get
        {
            lock (Gate)
            {
                return DateTime.UtcNow - _lastActivity >= QuietFor;
            }
        }
    }

    /// <summary>Remembers what looking just found (or just failed).</summary>
    public static void Record(UpdateInfo? found, string? error)
    {
        // Checked is stamped even when the check fails. A failed look still counts as recent for
        // the program cache.
        Checked = DateTime.UtcNow;
        CheckError = error;
        // A failed check keeps the previous Latest instead of wiping it.
        if (error is null)
        {
            Latest = found;
        }
    }

    public static string Os =>
        OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : "Linux";

    /// <summary>Where this copy looks for updates: the setting, or the default feed.</summary>
    private static string Feed => Updates.Current(Prefs?.Invoke().UpdateFeed ?? "https://updates.example/api");

    /// <summary>Where MC stands on updating itself.</summary>
    public static JsonObject Describe()
    {
        var p = Prefs?.Invoke();
        var why = Updates.WhyNotSelfUpdating();
        return new JsonObject
        {
            ["version"] = AppInfo.Version, ["build"] = AppInfo.Build, ["os"] = Os, ["platform"] = Updates.Platform, ["mode"] = Mode,
            ["update"] = new JsonObject
            {
                ["available"] = Latest?.Version,
                ["checked"] = Checked?.ToString("o"),
                ["check_error"] = CheckError,
                ["auto_check"] = p?.CheckUpdates,
                ["check_every_days"] = p is null ? null : Math.Max(1, p.CheckUpdatesDays),
                ["when_found"] = p?.UpdateAction,
                ["downloaded"] = Latest is not null && Updates.IsDownloaded(Latest),
                ["underway"] = Underway,
                ["can_update"] = why is null,
                ["why_not"] = why,
            },
        };
    }

    /// <summary>Answers a program asking about updates: looks for a new version unless both the
    /// last look and the last program's look are recent, then reports. Returns the report and
    /// whether it came from the earlier look.</summary>
    public static async Task<(JsonObject Report, bool Cached)> CheckForProgramAsync(CancellationToken ct)
    {
        bool cached;
        lock (Gate)
        {
            // Both the last recorded check and the last program-triggered check must be under
            // ProgramCheckEvery old to answer from cache. If either is older, a fresh look is
            // made, so a check by hand doesn't let programs skip a fresh look for long.
            cached = Checked is { } at && DateTime.UtcNow - at < ProgramCheckEvery
                   && DateTime.UtcNow - _programCheck < ProgramCheckEvery;
            if (!cached)
            {
                // The stamp is taken inside the lock before the slow check runs. A second program
                // asking meanwhile then waits on the first one's result instead of starting
                // another fetch.
                _programCheck = DateTime.UtcNow;
            }
        }
        if (!cached)
        {
            var (found, error) = await Updates.CheckAsync(Feed, listingOnly: false, ct).ConfigureAwait(false);
            Record(found, error);
        }
        return (Describe(), cached);
    }

    /// <summary>Starts updating to the newest version in the background and returns at once.
    /// A dry run only downloads and checks the new version. A program may ask at most once
    /// per ProgramUpdateEvery.</summary>
    public static async Task<(string Message, string? Version)> StartAsync(
        string? version, bool idle = true, bool relogin = true, bool dryRun = false, bool byProgram = false, CancellationToken ct = default)
    {
        var why = Updates.WhyNotSelfUpdating();
        if (why is not null)
        {
            throw new InvalidOperationException($"This copy of MC can't update itself: {why}.");
        }
        if (RestartInto is null)
        {
            throw new InvalidOperationException("This MC can't restart itself.");
        }
        lock (Gate)
        {
            if (Underway is { } underway)
            {
                throw new InvalidOperationException($"MC is already updating to {underway}.");
            }
            // Dry runs are exempt from the hourly limit because they install nothing and never
            // restart.
            if (byProgram && !dryRun && DateTime.UtcNow - _programUpdate < ProgramUpdateEvery)
            {
                throw new InvalidOperationException("A program asked MC to update less than an hour ago; it can ask again after "
                    + $"{(_programUpdate + ProgramUpdateEvery).ToLocalTime():HH:mm}.");
            }
        }

        var (found, error) = await Updates.CheckAsync(Feed, listingOnly: false, ct).ConfigureAwait(false);
        Record(found, error);
        if (error is not null)
        {
            throw new InvalidOperationException($"Couldn't check for a new version: {error}.");
        }
        if (found is null)
        {
            return ($"Already up to date ({AppInfo.Version}).", null);
        }
        // A requested version is accepted with or without a leading "v" and surrounding spaces,
        // e.g. " v2.4.1" matches "2.4.1", and with or without its build, as "2.4.1.596". Only the
        // latest version can be installed, never an older one.
        if (version is { Length: > 0 } wanted && wanted.Trim().TrimStart('v', 'V') is var w
            && w != found.Version && w != $"{found.Version}.{found.Build}")
        {
            throw new InvalidOperationException(
                $"{wanted.Trim()} isn't the latest version: {found.Version} is (nothing was changed).");
        }
        if (dryRun)
        {
            await Updates.PrefetchAsync(found, ct).ConfigureAwait(false);
            return ($"{found.Display} is downloaded and matches its checksum; nothing was installed. Installing it later uses this copy.",
                    found.Version);
        }
        // Underway is checked again because the lock was released during the network check. Two
        // callers could both have passed the first test, and only the first to get here may claim
        // the update.
        lock (Gate)
        {
            if (Underway is { } again)
            {
                throw new InvalidOperationException($"MC is already updating to {again}.");
            }
            Underway = found.Version;
            if (byProgram)
            {
                // A program's hourly allowance is spent only once an update is really started.
                // Refusals, dry runs and "already up to date" answers leave it untouched.
                _programUpdate = DateTime.UtcNow;
            }
        }
        // The update runs unawaited so the caller gets its answer at once. From here on, RunAsync
        // alone owns Underway and clears it on failure.
        _ = Task.Run(() => RunAsync(found, idle, relogin));
        var message = idle
            ? $"Updating from {AppInfo.Version} to {found.Version} at a quiet moment (nothing for {QuietFor.TotalMinutes:0} minutes: no chat, IMs or prompts); an \"updating\" event comes {RestartDelay} seconds before MC restarts."
            : $"Updating from {AppInfo.Version} to {found.Version}: downloading it now; an \"updating\" event comes {RestartDelay} seconds before MC restarts.";
        return (message, found.Version);
    }

    private static async Task RunAsync(UpdateInfo u, bool idle, bool relogin)
    {
        var from = AppInfo.Version;
        try
        {
            if (idle)
            {
                Show?.Invoke($"FenraLin {u.Display} will be installed at a quiet moment.");
                var giveUp = DateTime.UtcNow + QuietAtMost;
                // The loop polls every 10 seconds. Any Touch restarts the QuietFor stretch, and
                // the give-up time is fixed once at the start, so steady activity ends the wait
                // after QuietAtMost.
                while (!IsQuiet)
                {
                    if (DateTime.UtcNow > giveUp)
                    {
                        throw new InvalidOperationException($"there was no quiet moment in {QuietAtMost.TotalHours:0} hours");
                    }
                    await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                }
            }
            Show?.Invoke($"Downloading FenraLin {u.Display}…");
            var installed = await Updates.InstallAsync(u).ConfigureAwait(false);
            Tell("updating", new JsonObject { ["from"] = from, ["to"] = u.Version, ["restart_in"] = RestartDelay });
            Show?.Invoke($"Updating to {u.Display}: MC restarts in {RestartDelay} seconds, and logs avatars back in.");
            // The "updating" event is sent first, then the wait, so listeners get RestartDelay
            // seconds of warning before MC goes away.
            await Task.Delay(TimeSpan.FromSeconds(RestartDelay)).ConfigureAwait(false);
            // Only with relogin are the avatars online now remembered, to be logged back in.
            WriteResume(from, u.Version, relogin ? OnlineAvatars?.Invoke() ?? [] : []);
            // The resume file is written just before the restart, so its timestamp stays within
            // the windows that JustUpdated and ResumeAsync accept.
            await RestartInto!(installed, u.Display).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Underway is cleared only on failure. On success the process restarts, so the flag
            // dies with it and further requests stay refused until then.
            lock (Gate) Underway = null;
            var reason = ex.Message.TrimEnd('.');
            Tell("update_failed", new JsonObject { ["from"] = from, ["to"] = u.Version, ["reason"] = reason });
            Show?.Invoke($"The update to {u.Display} didn't go in: {reason}. This copy keeps working.");
        }
    }

    private static string ResumeFile => Updates.ResumeFile;

    /// <summary>Remembered across the restart, so the new copy can say what happened
    /// and log the avatars back in.</summary>
    private sealed record Resume(string From, string To, List<string> Avatars, DateTime At, string? Reason = null);

    /// <summary>Adds an event of this type to the event log of each granted avatar, once per distinct key.</summary>
    public static void Tell(string type, JsonObject data)
    {
        // Granted avatars are de-duplicated by EventLog key, so one log never gets the same event
        // twice.
        foreach (var key in (GrantAvatars?.Invoke() ?? []).DistinctBy(EventLog.Key))
        {
            // Each log gets its own deep copy, since one JsonNode can belong to only one parent.
            EventLog.For(key).Add(type, (JsonObject)data.DeepClone());
        }
    }

    /// <summary>Called with a version that didn't go in.</summary>
    public static Action<string>? SkipVersion { get; set; }

    public static void WriteResume(string from, string to, IEnumerable<string> avatars)
    {
        File.WriteAllText(ResumeFile, JsonSerializer.Serialize(new Resume(from, to, [.. avatars], DateTime.UtcNow)));
    }

    /// <summary>Whether a recent update left a resume file.</summary>
    public static bool JustUpdated => File.Exists(ResumeFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(ResumeFile) < TimeSpan.FromMinutes(5);

    /// <summary>After a restart's update: says what happened and logs the avatars who were in
    /// world back in, except those still online.</summary>
    public static async Task ResumeAsync(IAvatarHosts hosts, IEnumerable<string> keptOnline)
    {
        Resume? r;
        try
        {
            if (!File.Exists(ResumeFile))
            {
                return;
            }
            r = JsonSerializer.Deserialize<Resume>(File.ReadAllText(ResumeFile));
            // The file is deleted once it has been read, so one update's report and relogins
            // happen at most once.
            File.Delete(ResumeFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }
        // A resume older than 15 minutes is ignored, so an old leftover file doesn't log avatars
        // in long after the fact.
        if (r is null || DateTime.UtcNow - r.At > TimeSpan.FromMinutes(15))
        {
            return;
        }

        // The update went in if this copy is the version it was to, and nothing was rolled back.
        if (AppInfo.Version == r.To && r.Reason is null)
        {
            Tell("updated", new JsonObject { ["from"] = r.From, ["to"] = r.To });
            Show?.Invoke($"Updated from {r.From} to {r.To}.");
        }
        else
        {
            var reason = r.Reason ?? $"MC started as {AppInfo.Version}, not {r.To}: the new version didn't go in";
            Tell("update_failed", new JsonObject { ["from"] = r.From, ["to"] = r.To, ["reason"] = reason, ["rolled_back"] = r.Reason is not null });
            Show?.Invoke($"The update to {r.To} didn't go in: {reason}.");
            // The version that failed is handed on so it can be skipped from then on.
            SkipVersion?.Invoke(r.To);
        }

        // Avatars are compared by their EventLog key, not by raw name. Those already back online
        // are not logged in twice.
        var kept = keptOnline.Select(EventLog.Key).ToHashSet();
        foreach (var avatar in r.Avatars.Where(a => !kept.Contains(EventLog.Key(a))))
        {
            var error = await hosts.LoginAsync(avatar, "last", false);
            if (error is not null)
            {
                Show?.Invoke($"{avatar} wasn't logged back in after the update: {error}.");
            }
        }
    }

    /// <summary>This copy's command line for the restart: the same arguments, plus the data
    /// directory from FENRALIN_DATA for a headless copy that wasn't given one.</summary>
    public static List<string> RestartArgs()
    {
        // The first entry is the program path itself, so it is dropped and only the arguments are
        // kept.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        // The data directory is added only for headless copies that lack "--data". If FENRALIN_DATA
        // is empty or unset, the arguments stay unchanged.
        if (Mode == "headless" && !args.Contains("--data"))
        {
            var data = Environment.GetEnvironmentVariable("FENRALIN_DATA");
            if (data is { Length: > 0 })
            {
                args.AddRange(["--data", data]);
            }
        }
        return args;
    }
}
