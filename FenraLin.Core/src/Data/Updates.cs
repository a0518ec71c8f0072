using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenraLin.Data;

/// <summary>What an update put in place: the program, and optionally the staged app, the bundle and the target files.</summary>
public sealed record Installed(string Program, string? StagedApp = null, string? Bundle = null, IReadOnlyList<string>? Targets = null);

/// <summary>Progress for a long-running update step. <paramref name="Fraction"/> 0–1, or null when the length isn't known. <paramref name="CanCancel"/> whether the window may offer Cancel.</summary>
public sealed record UpdateStep(string Text, double? Fraction, bool CanCancel);

/// <summary>
/// Finding, fetching and putting in place a new version of MC. The feed is a releases listing
/// (each release: tag, name, notes, page, assets); a build for this <see cref="Platform"/> is the
/// release's zip named for it, checked against the release's checksums file. The old copy is kept
/// until the new one has said it's up (<see cref="SayUp"/>); a watcher puts it back otherwise.
/// </summary>
public static class Updates
{
    /// <summary>The feed when the settings have none.</summary>
    private const string DefaultFeed = "https://updates.example/api";

    /// <summary>How long a new copy has to come up before the watcher puts the old one back.</summary>
    private static readonly TimeSpan UpWithin = TimeSpan.FromMinutes(2);

    // The user agent carries the version and platform: all the site counts checks by.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromMinutes(10),
        DefaultRequestHeaders = { { "User-Agent", $"{AppInfo.Name}/{AppInfo.FullVersion} ({Platform})" } },
    };

    /// <summary>This build's OS and architecture as release assets name them: "win-x64", "osx-arm64", "linux-x64".</summary>
    public static string Platform =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Downloads, the copy being put in place and the old copy kept for going back.</summary>
    private static string Dir => Path.Combine(AppInfo.DataDir, "update");

    /// <summary>What an update leaves for the copy that starts after it (SelfUpdate reads it).</summary>
    public static string ResumeFile => Path.Combine(AppInfo.DataDir, "update resume.json");

    /// <summary>Written by Restart for the watcher; SayUp answers it with <see cref="UpFile"/>.</summary>
    private static string WatchFile => Path.Combine(Dir, "watch.json");
    private static string UpFile => Path.Combine(Dir, "up");

    /// <summary>The folder MC runs from, and the program in it.</summary>
    private static string AppDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private static string? Program => Environment.ProcessPath;

    /// <summary>The feed to use: the setting, tidied, or the default one.</summary>
    public static string Current(string feed)
        => string.IsNullOrWhiteSpace(feed) ? DefaultFeed : feed.Trim().TrimEnd('/');

    /// <summary>Why this copy can't replace itself, or null when it can.</summary>
    public static string? WhyNotSelfUpdating()
    {
        if (Program is not { } program) return "its program file isn't known";
        // A local build has no number; replacing it with a release would lose what's being worked on.
        if (AppInfo.Build == 0) return "it's a local build, not a release";
        if (Path.GetFileNameWithoutExtension(program).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return "it runs under dotnet, not as its own program";
        try
        {
            var probe = Path.Combine(AppDir, ".update-probe");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"its folder ({AppInfo.Pretty(AppDir)}) isn't writable";
        }
        return null;
    }

    /// <summary>
    /// The newest release with a build for this platform, when it's newer than this copy; null when
    /// this copy is the latest. Never throws for the network: the problem comes back as text. Without
    /// <paramref name="listingOnly"/>, the release's checksums are read too, so a release whose
    /// checksums don't list its zip yet isn't offered.
    /// </summary>
    public static async Task<(UpdateInfo? Info, string? Error)> CheckAsync(string feed, bool listingOnly = true, CancellationToken ct = default)
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(Current(feed) + "/releases", ct).ConfigureAwait(false));
            UpdateInfo? best = null;
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                if (Bool(r, "draft") || Bool(r, "prerelease")) continue;
                if (Read(r) is not { } u) continue;
                if (best is null || Compare(u.Version, u.Build, best.Version, best.Build) > 0) best = u;
            }
            if (best is null || Compare(best.Version, best.Build, AppInfo.Version, AppInfo.Build) <= 0) return (null, null);
            if (!listingOnly && await ExpectedHashAsync(best, ct).ConfigureAwait(false) is null)
                return (null, $"the checksums of {best.Version} don't list {best.AssetName}");
            return (best, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException)
        {
            if (ct.IsCancellationRequested) throw;
            return (null, e.Message.TrimEnd('.'));
        }
    }

    /// <summary>A release as an update for this platform; null when it has no zip for it or no checksums.</summary>
    private static UpdateInfo? Read(JsonElement r)
    {
        string tag = Str(r, "tag_name");
        // "v1.7.3" or "1.7.3.596": the fourth number is the build.
        var parts = tag.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length < 3 || !parts.Take(3).All(p => int.TryParse(p, out _))) return null;
        var version = string.Join('.', parts.Take(3));
        int build = parts.Length > 3 && int.TryParse(parts[3], out var b) ? b : 0;
        if (!r.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array) return null;
        JsonElement? zip = null, sums = null, sig = null;
        foreach (var a in assets.EnumerateArray())
        {
            var name = Str(a, "name");
            if (name.EndsWith("-" + Platform + ".zip", StringComparison.OrdinalIgnoreCase)) zip = a;
            else if (name.Contains("checksums", StringComparison.OrdinalIgnoreCase) || name.Contains("SHA256SUMS", StringComparison.OrdinalIgnoreCase))
            {
                if (name.EndsWith(".sig") || name.EndsWith(".asc")) sig = a; else sums = a;
            }
        }
        if (zip is not { } z || sums is not { } s) return null;
        return new UpdateInfo(version, Str(r, "name") is { Length: > 0 } n ? n : "FenraLin " + version, Str(r, "body"),
            Str(z, "name"), Str(z, "browser_download_url"), z.TryGetProperty("size", out var size) && size.TryGetInt64(out var l) ? l : 0,
            Str(s, "browser_download_url"), Str(r, "html_url"), build, tag,
            sig is { } g ? Str(g, "browser_download_url") : null);
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Version first; the build breaks a tie only when both have one.</summary>
    private static int Compare(string version, int build, string otherVersion, int otherBuild)
    {
        var c = System.Version.Parse(version).CompareTo(System.Version.Parse(otherVersion));
        return c != 0 || build == 0 || otherBuild == 0 ? c : build.CompareTo(otherBuild);
    }

    /// <summary>The SHA-256 the release's checksums give its zip, lower-case hex; null when they don't list it.</summary>
    private static async Task<string?> ExpectedHashAsync(UpdateInfo u, CancellationToken ct)
    {
        var sums = await Http.GetStringAsync(u.ChecksumsUrl, ct).ConfigureAwait(false);
        // "hash  name" or "hash *name", as sha256sum writes them.
        foreach (var line in sums.Split('\n'))
        {
            var bits = line.Trim().Split((char[])[' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length == 2 && bits[1].TrimStart('*').Trim() == u.AssetName && bits[0].Length == 64)
                return bits[0].ToLowerInvariant();
        }
        return null;
    }

    /// <summary>Where the release's zip goes once it has been checked; named by version, for CleanUp.</summary>
    private static string ZipOf(UpdateInfo u) => Path.Combine(Dir, $"{u.Version}.{u.Build}.zip");

    /// <summary>Whether the release's zip is here already, checked.</summary>
    public static bool IsDownloaded(UpdateInfo u)
        => File.Exists(ZipOf(u)) && (u.AssetSize <= 0 || new FileInfo(ZipOf(u)).Length == u.AssetSize);

    /// <summary>Downloads the release's zip and checks it against the checksums; a zip that doesn't
    /// match is thrown away.</summary>
    public static Task PrefetchAsync(UpdateInfo u, CancellationToken ct = default) => PrefetchAsync(u, null, ct);

    private static async Task PrefetchAsync(UpdateInfo u, IProgress<UpdateStep>? progress, CancellationToken ct)
    {
        if (IsDownloaded(u)) return;
        Directory.CreateDirectory(Dir);
        var expected = await ExpectedHashAsync(u, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"the release's checksums don't list {u.AssetName}");
        var part = ZipOf(u) + ".part";
        using (var response = await Http.GetAsync(u.AssetUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? u.AssetSize, done = 0;
            await using var from = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var to = File.Create(part);
            var buffer = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                progress?.Report(new UpdateStep($"Downloading {u.AssetName}…", total > 0 ? (double)done / total : null, true));
            }
        }
        progress?.Report(new UpdateStep("Checking the download…", null, true));
        string actual;
        await using (var file = File.OpenRead(part))
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
        if (actual != expected)
        {
            File.Delete(part);
            throw new InvalidOperationException($"the download of {u.AssetName} doesn't match its checksum");
        }
        File.Move(part, ZipOf(u), overwrite: true);
    }

    /// <summary>
    /// Downloads (unless that's done), checks, and puts the new version in place: a copy of this one
    /// is kept to go back to. A macOS app is only staged here; <see cref="Restart"/> swaps it in.
    /// Nothing of this copy changes before the download has been checked.
    /// </summary>
    public static async Task<Installed> InstallAsync(UpdateInfo u, IProgress<UpdateStep>? progress = null, CancellationToken ct = default)
    {
        await PrefetchAsync(u, progress, ct).ConfigureAwait(false);
        progress?.Report(new UpdateStep("Unpacking…", null, true));
        var staged = Path.Combine(Dir, "new-" + u.Version);
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        await Task.Run(() => ZipFile.ExtractToDirectory(ZipOf(u), staged), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var exe = Path.GetFileName(Program!);

        // A macOS app is a folder (….app) that can't be changed while it runs: it is swapped whole on restart.
        var bundle = AppDir.EndsWith(".app/Contents/MacOS", StringComparison.Ordinal) ? AppDir[..^"/Contents/MacOS".Length] : null;
        if (bundle is not null)
        {
            var app = Directory.GetDirectories(staged, "*.app").FirstOrDefault()
                ?? throw new InvalidOperationException($"{u.AssetName} holds no app");
            return new Installed(Path.Combine(bundle, "Contents", "MacOS", exe), app, bundle);
        }

        var root = File.Exists(Path.Combine(staged, exe)) ? staged
            : Directory.GetDirectories(staged).FirstOrDefault(d => File.Exists(Path.Combine(d, exe)))
              ?? throw new InvalidOperationException($"{u.AssetName} holds no {exe}");
        // From here there's no cancelling: the old copy is kept whole, then the new files go in place.
        progress?.Report(new UpdateStep("Putting it in place…", null, false));
        var old = Path.Combine(Dir, "old-" + AppInfo.Version);
        if (Directory.Exists(old)) Directory.Delete(old, true);
        CopyTree(AppDir, old);
        var targets = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(AppDir, Path.GetRelativePath(root, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A running program's files can be renamed but not overwritten on Windows; CleanUp takes the .old ones.
                if (File.Exists(target)) File.Move(target, target + ".old", overwrite: true);
                File.Copy(file, target);
                targets.Add(target);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CopyTree(old, AppDir);
            throw new InvalidOperationException($"the new files couldn't be put in place ({e.Message.TrimEnd('.')}); nothing changed");
        }
        return new Installed(Program!, Targets: targets);
    }

    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>What the watcher needs: who to wait for, and how to go back.</summary>
    private sealed record Watching(int Pid, string From, string Program, List<string> Args, string? Old, string? Bundle);

    /// <summary>
    /// Starts the installed version with these arguments, and a watcher (the old copy, run as
    /// --update-watch) that puts the old copy back if the new one doesn't come up.
    /// </summary>
    public static void Restart(Installed installed, List<string> args)
    {
        if (installed is { StagedApp: { } app, Bundle: { } bundle })
        {
            var kept = Path.Combine(Dir, "old-" + AppInfo.Version + ".app");
            if (Directory.Exists(kept)) Directory.Delete(kept, true);
            Directory.Move(bundle, kept);
            try { Directory.Move(app, bundle); }
            catch { Directory.Move(kept, bundle); throw; }
        }
        var started = Process.Start(new ProcessStartInfo(installed.Program, args) { UseShellExecute = false })
            ?? throw new InvalidOperationException("the new version didn't start");
        var old = installed.Bundle is { } b
            ? Path.Combine(Dir, "old-" + AppInfo.Version + ".app")
            : Path.Combine(Dir, "old-" + AppInfo.Version);
        var watcher = installed.Bundle is not null
            ? Path.Combine(old, "Contents", "MacOS", Path.GetFileName(installed.Program))
            : Path.Combine(old, Path.GetFileName(installed.Program));
        if (!File.Exists(watcher)) return; // nothing to go back to
        File.Delete(UpFile);
        File.WriteAllText(WatchFile, JsonSerializer.Serialize(new Watching(started.Id, AppInfo.Version, installed.Program, args, old, installed.Bundle)));
        Process.Start(new ProcessStartInfo(watcher, ["--update-watch", WatchFile]) { UseShellExecute = false });
    }

    /// <summary>The new copy is up: the watcher can stop waiting.</summary>
    public static void SayUp()
    {
        try { if (File.Exists(WatchFile)) File.WriteAllText(UpFile, AppInfo.Version); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The watcher (--update-watch file): waits for the new copy to say it's up. If it quits first,
    /// or doesn't say so in time, the old copy goes back in place, the resume file says why, and
    /// the old copy starts with the same arguments. Returns the exit code.
    /// </summary>
    public static int Watch(string file)
    {
        Watching? w;
        try { w = JsonSerializer.Deserialize<Watching>(File.ReadAllText(file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return 1; }
        if (w is null) return 1;
        var until = DateTime.UtcNow + UpWithin;
        string? why = null;
        while (!File.Exists(UpFile))
        {
            bool gone;
            try { gone = Process.GetProcessById(w.Pid).HasExited; } catch (ArgumentException) { gone = true; }
            if (gone) { why = "the new version quit as it started"; break; }
            if (DateTime.UtcNow > until) { why = $"the new version didn't start in {UpWithin.TotalMinutes:0} minutes"; break; }
            Thread.Sleep(1000);
        }
        if (why is null) { try { File.Delete(UpFile); File.Delete(file); } catch (IOException) { } return 0; }

        try { Process.GetProcessById(w.Pid).Kill(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        try
        {
            if (w.Bundle is { } bundle)
            {
                var failed = bundle + ".failed";
                Directory.Move(bundle, failed);
                CopyTree(w.Old!, bundle);
                Directory.Delete(failed, true);
            }
            else CopyTree(w.Old!, Path.GetDirectoryName(w.Program)!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            why += $", and the old version couldn't be put back ({e.Message.TrimEnd('.')})";
        }
        // The copy that starts now reads why in the resume file, and skips the version.
        try
        {
            if (File.Exists(ResumeFile) && JsonNode.Parse(File.ReadAllText(ResumeFile)) is JsonObject resume)
            {
                resume["Reason"] = why;
                resume["At"] = DateTime.UtcNow;
                File.WriteAllText(ResumeFile, resume.ToJsonString());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        try { File.Delete(file); } catch (IOException) { }
        Process.Start(new ProcessStartInfo(w.Program, w.Args) { UseShellExecute = false });
        return 1;
    }

    /// <summary>
    /// Takes away what an update left: the download, the unpacked copy, the old copy and the old
    /// files. Not while a watcher still waits on this copy; an update that lands late is taken
    /// by a later call.
    /// </summary>
    public static void CleanUp()
    {
        // The watcher takes its own files when it's done; one that died leaves them stale.
        if (File.Exists(WatchFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(WatchFile) < UpWithin * 2) return;
        void Quietly(Action a) { try { a(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        if (Directory.Exists(AppDir))
            foreach (var f in Directory.EnumerateFiles(AppDir, "*.old", SearchOption.AllDirectories)) Quietly(() => File.Delete(f));
        if (!Directory.Exists(Dir)) return;
        foreach (var d in Directory.GetDirectories(Dir)) Quietly(() => Directory.Delete(d, true));
        // A downloaded zip stays while it's still newer than this copy: it's what installs next.
        foreach (var f in Directory.GetFiles(Dir))
        {
            var v = Path.GetFileNameWithoutExtension(f).Split('.');
            if (f.EndsWith(".zip") && v.Length == 4 && int.TryParse(v[3], out var build)
                && System.Version.TryParse(string.Join('.', v.Take(3)), out _)
                && Compare(string.Join('.', v.Take(3)), build, AppInfo.Version, AppInfo.Build) > 0) continue;
            Quietly(() => File.Delete(f));
        }
    }

    /// <summary>Release notes (Markdown) as plain text: no marks, links as their words, bullets as •.</summary>
    public static string PlainNotes(string notes)
    {
        var text = notes.Replace("\r\n", "\n");
        text = Regex.Replace(text, @"!?\[([^\]]*)\]\([^)]*\)", "$1");
        text = Regex.Replace(text, @"^#{1,6}\s*", "", RegexOptions.Multiline);
        text = Regex.Replace(text, @"^(\s*)[-*+]\s+", "$1• ", RegexOptions.Multiline);
        text = Regex.Replace(text, @"(\*\*|__|`)", "");
        text = Regex.Replace(text, @"<[^>]+>", "");
        return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
    }
}
