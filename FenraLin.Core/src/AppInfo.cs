namespace FenraLin;

/// <summary>Product identity: name, version, links and the per-user directories.</summary>
public static class AppInfo
{
    /// <summary>Marketing name; "Talledor" is the project.</summary>
    public const string Name = "FenraLin";

    public const string Channel = "FenraLin";

    /// <summary>Project site.</summary>
    public const string Website = "https://viewer-tool.example";

    /// <summary>Api docs page.</summary>
    public const string ApiHelp = Website + "/api.html";

    public const string SecondLifeTerms = "https://lindenlab.com/tos";

    /// <summary>Address for bug reports.</summary>
    public const string BugsEmail = "bugs@viewer-tool.example";

    /// <summary>The support avatar bug reports are addressed to. <see cref="SupportAvatarId"/> is how code
    /// finds them; <see cref="SupportAvatar"/> is only who the IM is <i>addressed</i> to.</summary>
    public const string SupportAvatar = "Support Resident";
    public const string SupportAvatarId = "00000000-0000-0000-0000-000000000000";

    /// <summary>Everyone else who writes to us.</summary>
    public const string HelloEmail = "hello@viewer-tool.example";

    /// <summary>Where to file feature requests.</summary>
    public const string Discord = "https://discord.gg/INVITE_CODE";

    // Flags. The beta grid is aditi, the test grid run alongside the main one (agni).
    public const string BetaGridArg = "--beta-grid";
    /// <summary>
    /// Only the exact value "beta" (any case) selects the beta grid. Any other value, or none,
    /// means the main grid.
    /// </summary>
    public const string GridVariable = "FENRALIN_GRID";
    /// <summary>
    /// ToString(3) keeps major.minor.patch only; the revision is reported separately as Build. The
    /// fallback applies when the assembly carries no version.
    /// </summary>
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
    /// <summary>Build number: the assembly revision. 0 when unset.</summary>
    public static readonly int Build = Math.Max(0, typeof(AppInfo).Assembly.GetName().Version?.Revision ?? 0);

    // The bug-report dialog prints this: "1.6.0.219" in bug reports is actionable, bare "1.6" isn't.
    public static string FullVersion => $"{Version}.{Build}";

    // What the header shows. Build 0 is what a local dotnet build reports, not a build anyone handed
    // out, so dev runs don't claim a number that isn't one.
    public static string Display => Build > 0 ? $"{Version} (build {Build})" : Version;

    /// <summary>True when this instance is on the beta grid: <c>FENRALIN_GRID=beta</c>.</summary>
    public static bool BetaGrid =>
        string.Equals(Environment.GetEnvironmentVariable(GridVariable), "beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>"main" on agni, "beta" on aditi.</summary>
    public static string GridName => BetaGrid ? "beta" : "main";

    /// <summary>The grid's login endpoint ("main" → agni, "beta" → aditi).
    /// See <see cref="GridName"/> for what the beta grid is.</summary>
    public static string LoginServer => BetaGrid
        ? "https://login.aditi.lindenlab.com/cgi-bin/login.cgi"
        : "https://login.agni.lindenlab.com/cgi-bin/login.cgi";

    // Everything private lives under one directory the user can find. FENRALIN_DATA moves it.
    // Beta is a second instance on the same machine, so it gets its own subdirectory rather than
    // clobbering the main grid's.
    public static string DataDir
    {
        get
        {
            // An empty FENRALIN_DATA counts as unset, so it never resolves to the working
            // directory.
            string dir = Environment.GetEnvironmentVariable("FENRALIN_DATA") is { Length: > 0 } env
                ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenraLin");
            // This is nested under the chosen root, so an overridden data directory still keeps
            // beta separate from main.
            if (BetaGrid) dir = Path.Combine(dir, "beta grid");
            // Every read creates the directory, so callers can write into it immediately; this is
            // a no-op when it already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Per-user scratch directory. On Linux: $XDG_RUNTIME_DIR when it exists, then $XDG_CACHE_HOME,
    // then ~/.cache. Elsewhere: the user's temp path.
    public static string UserTemp
    {
        get
        {
            string root;
            // XDG_RUNTIME_DIR must also exist, while XDG_CACHE_HOME need not, because it is
            // created below. Relative values are ignored in both cases.
            if (!OperatingSystem.IsLinux())
                root = Path.GetTempPath(); // not Linux: the per-user temp path
            else if (Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } rt
                && Path.IsPathRooted(rt) && Directory.Exists(rt))
                root = rt;
            else if (Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } xc && Path.IsPathRooted(xc))
                root = xc;
            else
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            root = Path.Combine(root, "FenraLin");
            // The Unix mode applies only when the directory is newly created; an existing
            // directory keeps its permissions.
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(root);
            else // owner-only (0700)
                Directory.CreateDirectory(root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            return root;
        }
    }

    /// <summary>Collapse the home directory to ~ for log lines.</summary>
    public static string Pretty(string path)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The comparison ignores case, and an empty home disables collapsing.
        return home.Length > 0 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + path[home.Length..] : path;
    }
}
