using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace FenraLin.Api;

/// <summary>
/// The same executable doubles as the agent's MCP server: launched with `--mcp`
/// it speaks the standard MCP stdio transport and relays every call to the
/// already-running FenraLin <see cref="ApiServer">API</see>, which is the
/// real controller of Second Life. Exiting when the client disconnects is the
/// point: only people who already run FenraLin use it, so nothing is
/// logged in just to serve an agent.
/// </summary>
/// <remarks>
/// MCP framing over stdio is newline-delimited UTF-8 JSON-RPC 2.0. Reads may be
/// batched, and requests may overlap; calls that change state are serialised
/// server-side anyway (<see cref="ApiServer.WithAvatar"/>).
/// </remarks>
public static partial class McpRelay
{
    /// <summary>Your API token, handed over in the environment so it never has to be pasted into a config file.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // An empty variable falls through to the --token argument, and an empty token from either
        // stops the relay before any stdin is read.
        string token = Environment.GetEnvironmentVariable("MC_API_TOKEN") ?? "";
        int t = Array.IndexOf(args, "--token");
        if (t >= 0 && t + 1 < args.Length)
        {
            // The command-line value wins over the environment; a trailing --token with nothing
            // after it is ignored.
            token = args[t + 1];
        }

        if (token.Length == 0)
        {
            await Console.Error.WriteLineAsync(
                "FenraLin --mcp: set MC_API_TOKEN to the avatar's token (Preferences → API, or FenraLin --grant).");
            // Exit code 2 tells the launching agent the relay was never started, unlike the 0
            // returned once stdin ends.
            return 2;
        }

        // UTF-8 without a byte-order mark, so the first line is not prefixed with a BOM that would
        // break JSON parsing.
        StreamReader stdin = new(Console.OpenStandardInput(), new UTF8Encoding(false));
        Stream stdout = Console.OpenStandardOutput();
        await RelayAsync(stdin, stdout, token, Port, host: Host);
        return 0;
    }

    /// <summary>How long a tool call waits for FenraLin to start before giving up — an agent's first question may be asked before the user's app is up.</summary>
    public static readonly TimeSpan WaitForMc = TimeSpan.FromSeconds(45);

    /// <summary>True while FenraLin itself is still coming up: nothing is listening on the port.</summary>
    private static bool Refused(HttpRequestException e) =>
        e.InnerException is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused };

    /// <summary>
    /// One message relayed to FenraLin's <c>POST /mcp</c>: its JSON-RPC reply, or null when FenraLin answers
    /// with none (202). While nothing listens on the port yet, it tries again until <paramref name="wait"/> is over.
    /// </summary>
    private static async Task<JsonObject?> HandleRpcAsync(HttpClient http, Func<int> port, TimeSpan wait, Func<string>? host,
        string method, JsonNode message)
    {
        DateTime giveUp = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                using StringContent body = new(message.ToJsonString(ApiServer.Compact), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await http.PostAsync($"http://{host?.Invoke() ?? "127.0.0.1"}:{port()}/mcp", body);
                string text = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == System.Net.HttpStatusCode.Accepted || text.Trim().Length == 0) return null;
                JsonNode? reply;
                try { reply = JsonNode.Parse(text); }
                catch (System.Text.Json.JsonException) { reply = null; }
                int status = (int)response.StatusCode;
                // The API's own refusals (no token, a wrong one, a web page) come as {"ok":false,"error":"…"};
                // JSON-RPC errors come as replies and go back as they are.
                if (!response.IsSuccessStatusCode && reply?["error"] is JsonValue error)
                    throw new ApiException(status, status switch { 401 => "unauthorized", 403 => "forbidden", _ => "failed" },
                        "FenraLin MCP: " + error.ToString());
                return reply as JsonObject
                    ?? throw new ApiException(status, "bad_reply", $"FenraLin MCP: FenraLin answered {method} with {status} and no JSON.");
            }
            catch (HttpRequestException e) when (Refused(e) && DateTime.UtcNow < giveUp)
            {
                // FenraLin may still be starting: ask again shortly.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }

    /// <summary>
    /// The transport proper, reading requests off <paramref name="stdin"/> until
    /// it ends. <paramref name="port"/> is resolved per call, so an agent's tool
    /// calls keep working if FenraLin is stopped and started again on
    /// another port.
    /// </summary>
    public static async Task RelayAsync(TextReader stdin, Stream stdout, string token, Func<int> port,
        TimeSpan? waitForMc = null, Func<string>? host = null)
    {
        // Only Refused exceptions name this wait in the reply; any other failure is reported with
        // its own message.
        TimeSpan wait = waitForMc ?? WaitForMc;
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(3) };
        // The bearer header is set once and sent with every relayed call, whatever port the call
        // resolves to.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Handlers run concurrently, so every write to stdout takes this lock to keep each JSON
        // line whole and unmixed with another reply.
        SemaphoreSlim writeLock = new(1);

        async Task WriteAsync(JsonNode message)
        {
            // The message is serialised and given its newline outside the lock, so the lock covers
            // only the write and flush.
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString(ApiServer.Compact) + "\n");
            await writeLock.WaitAsync();
            try
            {
                await stdout.WriteAsync(bytes);
                // Flush each line at once; a reader waiting on a buffered reply would stall.
                await stdout.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        async Task HandleAsync(string line)
        {
            // Declared outside the try so the catch blocks can still answer with the request's id
            // once it has been read.
            JsonNode? id = null;
            try
            {
                JsonNode message = JsonNode.Parse(line)
                    ?? throw new ApiException(400, "bad_request", "Empty message.");
                // Cloned because the node belongs to the parsed message, and a JsonNode cannot
                // have two parents in a reply.
                id = message["id"]?.DeepClone();
                string method = message["method"]?.GetValue<string>()
                    ?? throw new ApiException(400, "bad_request", "MCP message without a method.");
                // A message with no id is a notification: nothing is relayed and nothing is
                // written, even on success.
                if (id == null)
                {
                    return; // notifications carry no id and want no reply
                }

                // A null result means the call wants no reply, so nothing is written.
                JsonObject? result = await HandleRpcAsync(http, port, wait, host, method, message);
                if (result != null)
                {
                    await WriteAsync(result);
                }
            }
            catch (System.Text.Json.JsonException) { await WriteAsync(Error(null, "FenraLin MCP: a message was not JSON.")); }
            catch (ApiException e) { await WriteAsync(Error(id, e.Message)); }
            catch (HttpRequestException e) when (Refused(e))
            {
                // With nothing listening on the port, the reply asks whether the app is running
                // rather than passing on a socket error.
                await WriteAsync(Error(id, "FenraLin MCP: the FenraLin app did not answer within " +
                    $"{wait.TotalSeconds:0}s - is it running?"));
            }
            catch (HttpRequestException e) { await WriteAsync(Error(id, "FenraLin MCP: " + e.Message)); }
            catch (Exception e) { await WriteAsync(Error(id, "FenraLin MCP: " + e.Message)); }
        }

        // Overlap calls so a sit and a reply can both be waiting.
        List<Task> running = [];
        string? line;
        while ((line = await stdin.ReadLineAsync()) != null)
        {
            // Blank lines between messages are skipped, so they never produce a parse-error reply.
            if (line.Trim().Length == 0)
            {
                continue;
            }
            // Finished tasks are pruned on each line, so the list holds only calls still in
            // flight.
            running.RemoveAll(t => t.IsCompleted);
            // Not awaited here, so a slow call does not hold up reading the next request.
            running.Add(HandleAsync(line));
        }
        // At end of input, replies still pending are finished before the relay returns.
        await Task.WhenAll(running);
    }

    /// <summary>A JSON-RPC error reply for <paramref name="id"/>.</summary>
    private static JsonObject Error(JsonNode? id, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["code"] = -32000, ["message"] = message },
    };

    /// <summary>Where FenraLin is listening: the environment, its point file, or the constant.</summary>
    private static int Port()
    {
        // An MC_API_PORT that does not parse as an integer is ignored, as if it were unset.
        if (int.TryParse(Environment.GetEnvironmentVariable("MC_API_PORT"), out int fromEnvironment))
        {
            return fromEnvironment;
        }
        try
        {
            string file = Path.Combine(AppInfo.DataDir, "api.json");
            // A missing file, unreadable JSON or a non-integer port all fall through to the
            // default port.
            if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["port"]?.GetValue<int>() is { } p)
            {
                return p;
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // fall through
        }
        return ApiServer.DefaultPort;
    }

    /// <summary>Where FenraLin is listening: the environment, its point file, or loopback.</summary>
    private static string Host()
    {
        string? fromEnvironment = Environment.GetEnvironmentVariable("MC_API_HOST");
        // Whitespace-only values count as unset.
        if (fromEnvironment is { } viaEnv && viaEnv.Trim().Length > 0)
        {
            string host = viaEnv.Trim();
            // A bare IPv6 address such as ::1 becomes [::1] so it can stand in a URL;
            // already-bracketed values and host names pass unchanged.
            return host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
        }
        try
        {
            string file = Path.Combine(AppInfo.DataDir, "api.json");
            // Unlike the environment value, a host from the file is used as written, with no
            // trimming or bracketing.
            if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["host"]?.GetValue<string>() is { Length: > 0 } h)
            {
                return h;
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // fall through
        }
        return "127.0.0.1";
    }
}
