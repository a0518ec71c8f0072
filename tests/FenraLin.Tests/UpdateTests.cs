/*
 * Tests self-update against a releases feed that Feed serves from memory over loopback HTTP: a
 * JSON listing of two releases, one release's zip and a checksums file. CheckAsync reads the
 * listing and the release notes. PrefetchAsync downloads the zip and compares it with the
 * checksums. Watch and ResumeAsync cover a new copy that quits at once: Watch puts the old copy
 * back, and the next start reports the failure and skips that version.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FenraLin.Data;
using FenraLin.Hosting;

namespace FenraLin.Tests;

/// <summary>Self-update through the project's own Updates and SelfUpdate, against a releases feed served on loopback.</summary>
public class UpdateTests
{
    /// <summary>A releases feed on a free loopback port: the listing, one release's zip and its checksums file.</summary>
    private sealed class Feed : IDisposable
    {
        private readonly HttpListener _http = new();
        private readonly Dictionary<string, byte[]> _files = [];
        public string Url { get; }
        public string ZipName { get; }

        /// <summary>Offers <paramref name="tag"/> for this platform; the checksums give <paramref name="hash"/>, or the zip's own.</summary>
        public Feed(string tag, string notes, string? hash = null)
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener
            // can take the same port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();

            // The zip is built in memory with a single entry, FenraLin. leaveOpen keeps the
            // MemoryStream usable after the archive is disposed, and disposing the archive is what
            // finishes the zip bytes read below.
            var zip = new MemoryStream();
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                using (var w = new StreamWriter(z.CreateEntry("FenraLin").Open())) w.Write("the new build");
            ZipName = $"FenraLin-{tag.TrimStart('v')}-{Updates.Platform}.zip";
            _files[ZipName] = zip.ToArray();
            // Each line is a hash, two spaces, then the file name. Without a given hash, the
            // lowercase hex SHA-256 of the zip bytes is used, so the download matches.
            _files["checksums.txt"] = Encoding.UTF8.GetBytes($"{hash ?? Convert.ToHexStringLower(SHA256.HashData(zip.ToArray()))}  {ZipName}\n");
            // The offered release comes first, followed by an older one with no assets. Size is
            // the zip's length in bytes.
            _files["releases"] = Encoding.UTF8.GetBytes(new JsonArray(
                new JsonObject
                {
                    ["tag_name"] = tag, ["name"] = "FenraLin " + tag, ["body"] = notes, ["html_url"] = Url + "/page",
                    ["assets"] = new JsonArray(
                        new JsonObject { ["name"] = ZipName, ["browser_download_url"] = $"{Url}/{ZipName}", ["size"] = zip.Length },
                        new JsonObject { ["name"] = "checksums.txt", ["browser_download_url"] = Url + "/checksums.txt" }),
                },
                new JsonObject { ["tag_name"] = "v0.9.0.1", ["body"] = "older", ["assets"] = new JsonArray() }).ToJsonString());

            _http.Prefixes.Add(Url + "/");
            _http.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // Close in Dispose makes this wait throw, which ends the loop.
                try { c = await _http.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                // The path minus its leading slash is the key, so /checksums.txt serves
                // checksums.txt and any other path gets 404.
                var found = _files.TryGetValue(c.Request.Url!.AbsolutePath.TrimStart('/'), out var body);
                c.Response.StatusCode = found ? 200 : 404;
                if (found) await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        }

        public void Dispose() => _http.Close();
    }

    [Fact]
    public async Task CheckFindsTheNewerBuildAndItsNotes()
    {
        using var feed = new Feed("v1.0.1.7", "## New\n- **Faster** login, see [the page](https://example.invalid).");
        var (info, error) = await Updates.CheckAsync(feed.Url, listingOnly: false);
        Assert.Null(error);
        Assert.Equal(("1.0.1", 7, feed.ZipName), (info!.Version, info.Build, info.AssetName));
        // The Markdown is flattened: the heading marker and bold go, the list dash becomes a
        // bullet, and the link keeps only its text.
        Assert.Equal("New\n• Faster login, see the page.", Updates.PlainNotes(info.Notes));

        // No feed there: the check says why it couldn't look, and finds nothing.
        var (none, problem) = await Updates.CheckAsync("http://127.0.0.1:1");
        // With no feed to reach, the check returns no info and a non-empty reason instead of
        // throwing.
        Assert.Null(none);
        Assert.False(string.IsNullOrEmpty(problem));
    }

    [Fact]
    public async Task ADownloadThatDoesntMatchItsChecksumIsRefused()
    {
        // The checksums file carries this hash in place of the zip's own, so the downloaded bytes
        // can't match it.
        using var feed = new Feed("v1.0.2.8", "notes", hash: new string('0', 64));
        var (info, _) = await Updates.CheckAsync(feed.Url, listingOnly: false);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Updates.PrefetchAsync(info!));
        Assert.Equal($"the download of {feed.ZipName} doesn't match its checksum", refused.Message);
        Assert.False(Updates.IsDownloaded(info!));
    }

    [Fact]
    public async Task WatcherPutsTheOldCopyBackWhenTheNewOneQuits()
    {
        // The old copy (a program that starts and ends) kept aside, and a new copy in its place that quit at once.
        var root = Directory.CreateTempSubdirectory("fenralin-watch-").FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var old = Directory.CreateDirectory(Path.Combine(root, "old")).FullName;
        // The old copy is a real executable and the new one is only text, so the byte comparison
        // after Watch shows which copy ended up in place.
        File.Copy("/bin/true", Path.Combine(old, "FenraLin"));
        File.WriteAllText(Path.Combine(app, "FenraLin"), "the new build");
        // A process that has already exited supplies the Pid of a new copy that quit. Watch reads
        // that Pid from watch.json, along with the program path, its arguments and the folder
        // holding the old copy.
        using var quit = Process.Start("/bin/true");
        quit.WaitForExit();
        // This records the move from 1.0.0 to 1.0.1 for ResumeAsync to read on the next start.
        SelfUpdate.WriteResume("1.0.0", "1.0.1", []);
        var watch = Path.Combine(root, "watch.json");
        File.WriteAllText(watch, new JsonObject
        {
            ["Pid"] = quit.Id, ["From"] = "1.0.0", ["Program"] = Path.Combine(app, "FenraLin"), ["Args"] = new JsonArray(), ["Old"] = old,
        }.ToJsonString());

        // Watch returns 1 here, after copying the old program back over the new one.
        Assert.Equal(1, Updates.Watch(watch));
        Assert.Equal(File.ReadAllBytes("/bin/true"), File.ReadAllBytes(Path.Combine(app, "FenraLin")));

        // The copy that starts next reads the reason, says the update failed, and skips the version.
        string? said = null, skipped = null;
        // These hooks are process-wide, so the finally clears them for the other tests.
        SelfUpdate.Show = text => said = text;
        SelfUpdate.SkipVersion = v => skipped = v;
        try { await SelfUpdate.ResumeAsync(null!, []); }
        finally { SelfUpdate.Show = null; SelfUpdate.SkipVersion = null; }
        Assert.Equal("The update to 1.0.1 didn't go in: the new version quit as it started.", said);
        Assert.Equal("1.0.1", skipped);
    }
}
