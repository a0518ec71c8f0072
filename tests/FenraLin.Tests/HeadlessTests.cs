using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Net;

namespace FenraLin.Tests;

/// <summary>
/// The command line without a window (FenraLin --headless, --save-login, --grant …), through Headless.RunAsync as
/// Program.Main calls it, each test with a throwaway data folder given by --data.
/// </summary>
public sealed class HeadlessTests : IDisposable
{
    private readonly string _dir = Path.Combine(TestSetup.DataDir, "headless-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly string? _data = Environment.GetEnvironmentVariable("FENRALIN_DATA");
    private readonly string? _runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");

    // --headless wires the process's shared hooks to itself, as the one MC in a process does.
    private readonly (Func<Preferences>, Action, string, Func<Preferences>?, Action<string>?, Func<IReadOnlyList<string>>?,
        Func<IEnumerable<string>>?, Action<string>?, Func<Installed, string, Task>?) _hooks =
        (SharedPrefs.Get, SharedPrefs.Save, SelfUpdate.Mode, SelfUpdate.Prefs, SelfUpdate.Show, SelfUpdate.OnlineAvatars,
         SelfUpdate.GrantAvatars, SelfUpdate.SkipVersion, SelfUpdate.RestartInto);

    public HeadlessTests()
    {
        Environment.SetEnvironmentVariable("FENRALIN_DATA", _dir);
        // Copies of FenraLin a developer runs on this machine would count as other viewers holding the residents.
        var runtime = Path.Combine(_dir, "run");
        Directory.CreateDirectory(runtime);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
    }

    public void Dispose()
    {
        // --data sets the process's data folder: the other tests get theirs back.
        Environment.SetEnvironmentVariable("FENRALIN_DATA", _data);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _runtime);
        (SharedPrefs.Get, SharedPrefs.Save, SelfUpdate.Mode, SelfUpdate.Prefs, SelfUpdate.Show, SelfUpdate.OnlineAvatars,
         SelfUpdate.GrantAvatars, SelfUpdate.SkipVersion, SelfUpdate.RestartInto) = _hooks;
        LibraryLog.SendTo(null!); // the headless log is closed
    }

    /// <summary>One command with --data, what it printed and its exit code; <paramref name="input"/> is piped in.</summary>
    private async Task<(int Code, string Out, string Err)> Run(string? input, params string[] args)
    {
        var (o, e, i) = (Console.Out, Console.Error, Console.In);
        var (output, error) = (new Utf8Writer(), new Utf8Writer());
        Console.SetOut(output);
        Console.SetError(error);
        if (input is not null) Console.SetIn(new StringReader(input));
        try { return (await Headless.RunAsync([.. args, "--data", _dir]), output.ToString(), error.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); Console.SetIn(i); }
    }

    /// <summary>Captured output; UTF-8, as RunAsync makes a redirected console, so it keeps this one.</summary>
    private sealed class Utf8Writer : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    private AppSettings Settings() => AppSettings.Load();

    [Fact]
    public async Task HelpVersionAndArgumentErrors()
    {
        foreach (var help in new[] { "--help", "-h", "/?" })
        {
            var (code, said, _) = await Run(null, help);
            Assert.Equal(0, code);
            Assert.Contains("FenraLin --headless [--login \"Name\"]", said);
        }
        var version = await Run(null, "--version");
        Assert.Equal((0, "FenraLin " + AppInfo.Display), (version.Code, version.Out.Trim()));

        // A missing value, a word that isn't a permission, and a number that isn't one: exit code 2 and what was wrong.
        foreach (var (args, message) in new[]
                 {
                     (new[] { "--grant" }, "--grant needs a value."),
                     (["--grant", " "], "--grant needs a name"),
                     (["--forget-login"], "--forget-login needs a value."),
                     (["--grants", "--data"], "--data needs a value."),
                     (["--grant", "Ada Lovelace", "--allow", "read,fly"], "No permission called fly"),
                     (["--grant", "Ada Lovelace", "--pay-each", "lots"], "--pay-each: a number, not \"lots\"."),
                     (["--headless", "--login"], "--login needs a value."),
                 })
        {
            var (code, _, err) = await Run(null, args);
            Assert.Equal(2, code);
            Assert.Contains(message, err);
            Assert.Contains("FenraLin --help lists", err);
        }
        Assert.False(File.Exists(Path.Combine(_dir, "api.json"))); // --headless with a bad option never started
    }

    [Fact]
    public async Task SaveLoginChecksWithTheGridAndKeepsOnlyTheHash()
    {
        var (code, said, err) = await Run("password\n", "--save-login", "Ada Lovelace", "--in-file");
        Assert.True(code == 0, said + err);
        Assert.Contains("Saved Ada Lovelace's login", said);
        var kept = File.ReadAllText(Path.Combine(_dir, "private", "login-ada_lovelace")).Trim();
        Assert.Equal(CredentialStore.LoginHash("password"), kept);
        Assert.Contains("Ada Lovelace", Settings().SavedLogins);

        // A wrong password: the grid's reason, and nothing kept.
        (code, _, err) = await Run("not his\n", "--save-login", "Bob Builder", "--in-file");
        Assert.Equal(1, code);
        Assert.Contains("The grid said no: Sorry! We couldn't log you in", err);
        Assert.DoesNotContain("Bob Builder", Settings().SavedLogins);

        // Without --in-file and no system password store: what to install, before anything is asked.
        if (!CredentialStore.IsAvailable)
        {
            (code, _, err) = await Run("password\n", "--save-login", "Bob Builder");
            Assert.Equal(2, code);
            Assert.Contains("secret-tool", err);
            Assert.Contains("--in-file", err);
        }
    }

    [Fact]
    public async Task ForgetLoginDropsTheSavedLogin()
    {
        CredentialStore.SaveToFile("Bob Builder", "password");
        var settings = Settings();
        settings.SavedLogins.Add("Bob Builder");
        settings.Save();

        var (code, said, _) = await Run(null, "--forget-login", "bob builder");
        Assert.Equal((0, "Forgot bob builder's login."), (code, said.Trim()));
        Assert.Empty(Settings().SavedLogins);
        Assert.Null(CredentialStore.Load("Bob Builder"));

        (_, said, _) = await Run(null, "--forget-login", "Bob Builder");
        Assert.Contains("MC had no saved login for Bob Builder", said);
    }

    [Fact]
    public async Task GrantPrintsTheTokenOnceAndKeepsOnlyItsHash()
    {
        var (code, said, _) = await Run(null, "--grant", "Ada Lovelace", "--allow", "read,money", "--pay-each", "5", "--pay-day", "20");
        Assert.Equal(0, code);
        var token = Regex.Match(said, @"mc_[\w-]{40}").Value;
        var grant = Assert.Single(Settings().Prefs.ApiGrants);
        Assert.Equal(ApiGrant.Hash(token), grant.TokenHash);
        Assert.Equal(token[^4..], grant.TokenEnd);
        Assert.Equal(["read", "money"], grant.Allow);
        Assert.Equal((5, 20), (grant.PayEach, grant.PayDay));
        Assert.True(Settings().Prefs.ApiEnabled);
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(_dir, "settings.json")));
        Assert.Contains("May: read, money (L$ 5 at a time, 20 a day)", said);
        Assert.Contains("MC has no saved login for Ada Lovelace yet", said);

        // A new grant replaces the token, and without --allow keeps what it had.
        (_, var again, _) = await Run(null, "--grant", "Ada Lovelace");
        Assert.NotEqual(grant.TokenHash, Assert.Single(Settings().Prefs.ApiGrants).TokenHash);
        Assert.Contains("May: read, money", again);
    }

    [Fact]
    public async Task GrantsListsTheTokensAndRevokeEndsOne()
    {
        await Run(null, "--grant", "Bob Builder");
        var (code, said, _) = await Run(null, "--grants");
        var end = Settings().Prefs.ApiGrants.Single().TokenEnd;
        Assert.Equal(0, code);
        Assert.Contains($"Bob Builder: token …{end} made {DateTime.Now:yyyy-MM-dd} (no saved login)", said);
        Assert.Contains("  may: login, read, chat, prompts, move", said);

        (code, said, _) = await Run(null, "--revoke", "Bob Builder");
        Assert.Equal((0, "Bob Builder's token no longer works (a running MC drops it within seconds)."), (code, said.Trim()));
        Assert.Equal("", Settings().Prefs.ApiGrants.Single().TokenHash);
        Assert.Contains("Bob Builder: no token", (await Run(null, "--grants")).Out);
    }

    [Fact]
    public async Task HeadlessServesTheApiKeepsAnAvatarOnlineAndStopsOnStop()
    {
        CredentialStore.SaveToFile("Ada Lovelace", "password");
        var settings = Settings();
        settings.SavedLogins.Add("Ada Lovelace");
        settings.Save();
        var token = Regex.Match((await Run(null, "--grant", "Ada Lovelace")).Out, @"mc_[\w-]{40}").Value;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var run = Task.Run(() => Headless.RunAsync(["--headless", "--login", "Ada Lovelace", "--port", port.ToString(), "--data", _dir]));
        var log = Path.Combine(_dir, "headless.log");
        string Log()
        {
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
        await TestSetup.Until(() => File.Exists(log) && Log().Contains("Ada Lovelace is online"), "the login");
        Assert.Contains($"Listening on 127.0.0.1:{port}", Log());
        var info = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "api.json")))!;
        Assert.Equal(port, info["port"]!.GetValue<int>());
        Assert.True(info["headless"]!.GetValue<bool>());

        // The API answers for the avatar, online.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var api = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/api"))!;
        Assert.Equal(("Ada Lovelace", true), (api["avatar"]!.ToString(), api["online"]!.GetValue<bool>()));

        // The data folder is taken: a second headless MC on it doesn't start.
        Assert.Equal(1, (await Run(null, "--headless", "--port", "0")).Code);
        Assert.Contains("Not started: another headless MC is running", Log());

        // --stop, as from a second terminal: everyone logged out, api.json gone.
        var (code, said, _) = await Run(null, "--stop");
        Assert.True(code == 0, said);
        Assert.Contains("Stopped.", said);
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("Ada Lovelace logged out.", Log());
        Assert.False(File.Exists(Path.Combine(_dir, "api.json")));
    }
}
