using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;

namespace FenraLin.Tests;

/// <summary>
/// The project's own API server on a free loopback port, over the avatar hosts the way Headless.cs sets them up:
/// one per test process, started at first use, with the stand-in's residents' logins saved in the test data folder
/// (as --save-login --in-file keeps them). Each <see cref="Client"/> carries a new token, as --grant makes one.
/// </summary>
public static class ApiTestServer
{
    /// <summary>The stand-in world's password for the residents that log in.</summary>
    public const string Password = "password";

    private static readonly List<ApiGrant> Grants = [];
    private static readonly Lazy<ApiServer> Api = new(Start);

    /// <summary>The running server (started on first use).</summary>
    public static ApiServer Server => Api.Value;

    /// <summary>The avatar hosts it drives, with their settings (as the data folder's settings.json gives them).</summary>
    public static HeadlessHosts Hosts { get; private set; } = null!;

    /// <summary>Where it listens, as http://127.0.0.1:port.</summary>
    public static string Url => $"http://127.0.0.1:{Server.Port}";

    /// <summary>Saves the residents' logins in the data folder, which the server reads at each login.</summary>
    private static AppSettings SaveLogins()
    {
        var settings = AppSettings.Load();
        foreach (var user in new[] { "Ada Lovelace", "Bob Builder" })
        {
            CredentialStore.SaveToFile(user, Password);
            if (!settings.SavedLogins.Contains(user)) settings.SavedLogins.Add(user);
        }
        settings.Save();
        return settings;
    }

    private static ApiServer Start()
    {
        var settings = SaveLogins();
        var loop = new HostLoop("MC hosts (tests)");
        var hosts = Hosts = new HeadlessHosts(loop, settings);
        var api = new ApiServer(hosts);
        // A free port: the system picks one, and the server takes it at once.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        if (api.Start(port, IPAddress.Loopback) is { } why) throw new InvalidOperationException("The API didn't start: " + why);
        return api;
    }

    /// <summary>A new token for <paramref name="avatar"/>, allowed <paramref name="allow"/> (as --grant --allow takes it;
    /// without it, what --grant gives), and the L$ limits of --pay-each and --pay-day, accepted from now on.</summary>
    public static string Grant(string avatar, string? allow = null, bool loginWhenNeeded = false, int payEach = 0, int payDay = 0)
    {
        var api = Server;
        // Again for each token: a desktop test's window (its data folder another) may still save its own settings late.
        SaveLogins();
        var grant = new ApiGrant { Avatar = avatar, LoginWhenNeeded = loginWhenNeeded, PayEach = payEach, PayDay = payDay };
        if (allow is not null) grant.Allow = Headless.ParsePermissions(allow);
        var token = grant.NewToken();
        lock (Grants)
        {
            Grants.Add(grant);
            api.SetGrants(Grants);
        }
        return token;
    }

    /// <summary>A client for the server that sends a new token for <paramref name="avatar"/> with every request.</summary>
    public static HttpClient Client(string avatar, string? allow = null, bool loginWhenNeeded = false, int payEach = 0, int payDay = 0) =>
        ClientWith(Grant(avatar, allow, loginWhenNeeded, payEach, payDay));

    /// <summary>A client for the server that sends this token (none when null).</summary>
    public static HttpClient ClientWith(string? token)
    {
        var http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromMinutes(1) };
        if (token is not null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>POST /api/call/<paramref name="name"/> with these arguments (a JSON object); the answer, whatever its status.</summary>
    public static async Task<JsonObject> CallAsync(this HttpClient http, string name, string args = "{}")
    {
        using var body = new StringContent(args, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("/api/call/" + name, body);
        return (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>The login command, forced: another MC on this computer (a developer's own) may have the same resident online.</summary>
    public static Task<JsonObject> LoginAsync(this HttpClient http, string start = "last") =>
        http.OkAsync("login", $$"""{"start":"{{start}}","force":true}""");

    /// <summary>As <see cref="CallAsync"/>, failing the test unless the answer is ok.</summary>
    public static async Task<JsonObject> OkAsync(this HttpClient http, string name, string args = "{}")
    {
        var answer = await http.CallAsync(name, args);
        Assert.True(answer["ok"]?.GetValue<bool>() == true, $"{name}: {answer.ToJsonString()}");
        return answer;
    }
}
