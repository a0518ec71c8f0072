using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenraLin.Hosting;

namespace FenraLin.Api;

/// <summary>
/// The HTTP side: the gate every request passes, and the routes a request may take
/// once it has cleared it.
/// </summary>
public sealed partial class ApiServer
{
    private const string CallPath = "/api/call/";

    // This computer's own host names, as a Host header may carry them.
    private static readonly Lazy<HashSet<string>> OwnNames = new(() =>
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var host = Dns.GetHostName();
            names.Add(host);
            // "host.example.net" also adds "host" and "host.local".
            var bare = host.Split('.')[0];
            names.Add(bare);
            names.Add(bare + ".local");
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // The trailing dot of a fully-qualified domain is dropped so names compare the same as
            // Host headers.
            if (!string.IsNullOrEmpty(domain)) names.Add($"{bare}.{domain.TrimEnd('.')}");
        }
        catch (Exception e) when (e is SocketException or NetworkInformationException or PlatformNotSupportedException) { }
        return names;
    });

    /// <summary>
    /// Whether a Host header names this computer: loopback always; otherwise, unless the
    /// API is loopback-only, an IP address or one of this computer's own names.
    /// </summary>
    internal static bool HostAllowed(string? host, bool localOnly)
    {
        if (string.IsNullOrEmpty(host)) return false;
        // "[::1]:47174" gives "[::1]" and "localhost:47174" gives "localhost"; a bare IPv6 address
        // without brackets is cut at its first colon.
        var name = host.StartsWith('[') ? host[..(host.IndexOf(']') + 1)] : host.Split(':')[0];
        if (name is "127.0.0.1" or "[::1]" || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (localOnly) return false;
        var bare = name.Trim('[', ']');
        if (bare.Count(c => c == '.') == 3 || bare.Contains(':'))
            if (IPAddress.TryParse(bare, out _)) return true;
        // Any trailing dot is removed from a Host name, since "name." and "name" are the same
        // host.
        return OwnNames.Value.Contains(name.TrimEnd('.'));
    }

    private async Task<ApiGrant?> GateAsync(Request req, Stream s, CancellationToken stop)
    {
        // "close" asked, so nothing waits on a next request after a refusal.
        var close = ("Connection", "close");

        // Host must name this computer: a web page whose own name was made to point here
        // still sends that name, and is turned away.
        if (!HostAllowed(req.Header("host"), LocalOnly))
        {
            await WriteJsonAsync(s, 403, Fail(LocalOnly
                    ? "Only programs on this computer may use MC's API (Host must be 127.0.0.1 or localhost)."
                    : "MC's API answers only through an IP address or this computer's own name (that's what Host must be), not another name."),
                stop, close);
            return null;
        }
        // Browsers send Origin; web pages get no answer.
        if (!string.IsNullOrEmpty(req.Header("origin")))
        {
            await WriteJsonAsync(s, 403, Fail("Web pages can't use MC's API."), stop, close);
            return null;
        }

        var auth = req.Header("authorization") ?? "";
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        var hash = token.Length == 0 ? "" : ApiGrant.Hash(token);
        // Only the token's hash is compared; the grants hold no tokens themselves.
        var grant = hash.Length == 0 ? null : _grants.FirstOrDefault(g => g.Matches(hash));
        if (grant is null)
        {
            await WriteJsonAsync(s, 401, Fail(token.Length == 0
                    ? "A token is needed: Authorization: Bearer <the avatar's token from MC's Preferences → API, or FenraLin --grant>."
                    : "That token isn't valid (made anew or revoked in Preferences → API, or with --grant or --revoke?)."),
                stop,
                ("WWW-Authenticate", "Bearer realm=\"FenraLin\""), close);
            return null;
        }
        return grant;
    }

    private async Task<bool> HandleAsync(Request req, ApiGrant grant, Stream s, CancellationToken stop)
    {
        // "/mcp/" and "/mcp" take the same route; every method but POST gets 405.
        var path = req.Path.TrimEnd('/');
        if (req.Method == "POST" && path == "/mcp")
        {
            await McpAsync(req, s, grant, stop);
            return true;
        }
        if (path == "/mcp")
        {
            await WriteAsync(s, 405, null, [], stop, ("Allow", "POST"));
            return true;
        }

        if (req.Method == "GET")
            switch (path)
            {
                case "/api":
                    await WriteJsonAsync(s, 200, About(grant), stop);
                    return true;

                case "/api/events":
                    var ev = new JsonObject();
                    foreach (var (k, v) in req.Query) ev[k] = v;
                    var (code, body) = await CallAsync(grant, "events", ev, stop);
                    await WriteJsonAsync(s, code, body, stop);
                    return true;

                case "/api/events/stream":
                    await StreamAsync(s, grant, req.Query.GetValueOrDefault("after"), stop);
                    // Returning false closes the connection, since the stream's answer has no
                    // length.
                    return false;   // the connection is the stream; it ends closed
            }

        if (req.Method == "POST" && req.Path.StartsWith(CallPath, StringComparison.Ordinal))
        {
            JsonObject args;
            // An empty body means no arguments; JSON that isn't an object, such as an array, is
            // answered 400 like bad JSON.
            try { args = req.Body.Length == 0 ? new JsonObject() : JsonNode.Parse(req.Body) as JsonObject ?? throw new JsonException(); }
            catch (JsonException) { await WriteJsonAsync(s, 400, Fail("The body should be a JSON object of the command's arguments."), stop); return true; }
            // The command name is the rest of the path as sent, not unescaped.
            var (code, body) = await CallAsync(grant, req.Path[CallPath.Length..].TrimEnd('/'), args, stop);
            await WriteJsonAsync(s, code, body, stop);
            return true;
        }

        await WriteJsonAsync(s, 404, Fail($"No {req.Method} {req.Path} here. GET /api lists what there is."), stop);
        return true;
    }

    /// <summary>What GET /api answers: this MC, the grant's avatar and allowances, and every command.</summary>
    private JsonObject About(ApiGrant grant) => new()
    {
        ["ok"] = true,
        ["app"] = "FenraLin " + AppInfo.FullVersion,
        ["mc"] = SelfUpdate.Describe(),
        ["avatar"] = grant.Avatar,
        ["online"] = _hosts.Find(grant.Key)?.Online ?? false,
        ["allowed"] = new JsonArray(grant.Allow.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
        ["login_when_needed"] = grant.LoginWhenNeeded,
        ["commands"] = new JsonArray(_commands.Select(c => (JsonNode?)new JsonObject
        {
            ["name"] = c.Name,
            ["permission"] = c.Permission,
            ["allowed"] = grant.Allows(c.Permission),
            ["description"] = c.Description,
            ["arguments"] = c.InputSchema(),
        }).ToArray()),
    };
}
