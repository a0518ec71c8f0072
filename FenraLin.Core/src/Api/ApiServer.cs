using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenraLin.Hosting;

namespace FenraLin.Api;

/// <summary>
/// MC's HTTP API: one listener per running MC, serving MCP and JSON. Nothing runs
/// without an avatar's bearer token (Preferences → API, or `--grant`/`--revoke`).
/// Bodies are framed by Content-Length alone.
/// </summary>
public sealed partial class ApiServer : IDisposable
{
    /// <summary>
    /// The header limit is checked only while no blank line has been found, so a header block can
    /// run past it by one read of up to 8192 bytes; MaxBody caps Content-Length at 1,048,576 bytes.
    /// </summary>
    private const int MaxHeader = 32768, MaxBody = 1 << 20, MaxRecent = 50;

    /// <summary>
    /// The first request on a connection must finish its header within this; later requests on the
    /// same connection get IdleTime.
    /// </summary>
    private static readonly TimeSpan FirstRequestTime = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IdleTime = TimeSpan.FromSeconds(120);
    /// <summary>
    /// The whole body must arrive within this, counted from the end of the gate, not per read.
    /// </summary>
    private static readonly TimeSpan BodyTime = TimeSpan.FromSeconds(60);

    private readonly IAvatarHosts _hosts;
    private readonly IReadOnlyList<ApiCommand> _commands;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Swapped whole by SetGrants and read without a lock by GateAsync, so a request sees either
    /// the old list or the new one, never a mix.
    /// </summary>
    private volatile IReadOnlyList<ApiGrant> _grants = Array.Empty<ApiGrant>();

    public ApiServer(IAvatarHosts hosts, IReadOnlyList<ApiCommand>? commands = null)
    {
        _hosts = hosts;
        _commands = commands ?? ApiCommands.All;
    }

    public int Port { get; private set; }
    /// <summary>The address the listening socket is bound to: loopback until someone asks otherwise.</summary>
    public IPAddress Address { get; private set; } = IPAddress.Loopback;
    /// <summary>Loopback only: nothing outside this computer gets even an answer.</summary>
    public bool LocalOnly => IPAddress.IsLoopback(Address);
    /// <summary>The address and port, as Preferences → API shows them.</summary>
    public string Where => $"{Shown(Address)}:{Port}";
    public bool Running => _listener is not null;
    public IReadOnlyList<ApiCommand> Commands => _commands;

    /// <summary>The port offered when none is chosen: 47174, or 47184 for the beta grid.</summary>
    public static int DefaultPort => AppInfo.BetaGrid ? 47184 : 47174;

    public List<ApiActivity> Recent()
    {
        // The snapshot is taken under the lock so a Record on another connection can't change the
        // list mid-copy.
        lock (_recent) return [.. _recent.AsEnumerable().Reverse()];
    }

    /// <summary>The grants whose tokens are accepted; only well-formed hashes are kept, as copies.</summary>
    public void SetGrants(IEnumerable<ApiGrant> grants) =>
        _grants = grants.Where(g => g.TokenHash.Length == 64).Select(g => g.Copy()).ToList();

    // Oldest first, at most MaxRecent; Recent() hands them out newest first.
    private readonly List<ApiActivity> _recent = [];

    /// <summary>Raised for each call that changed something or failed: who, what, and what it said.</summary>
    public event Action<ApiActivity>? Activity;

    private void Record(ApiGrant grant, string name, JsonObject args, bool ok, string said, bool changed)
    {
        // Only failures and changing commands are kept; a changing command that worked and a
        // failed read both get through.
        if (!changed && ok) return;     // a read that worked is no event
        var a = new ApiActivity(DateTime.Now, grant.Avatar, name, ok, said);
        lock (_recent)
        {
            _recent.Add(a);
            // Dropping index 0 keeps the oldest-first order, so the list never holds more than
            // MaxRecent entries.
            if (_recent.Count > MaxRecent) _recent.RemoveAt(0);
        }
        ApiLog.Write(grant.Avatar, name, args, ok, said);
        // Raised outside the lock and on the connection's own thread; a handler that throws ends
        // that connection's serving loop.
        Activity?.Invoke(a);
    }

    /// <summary>
    /// Which address MC hears the API on, as Preferences → API asks for it:
    /// empty or "localhost" for this computer only, or an IP address (0.0.0.0 for every
    /// network, or one of this computer's own). Anything else is not an address, and
    /// `why` says so.
    /// </summary>
    public static IPAddress? ParseAddress(string? text, out string? why)
    {
        why = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return IPAddress.Loopback;
        // "[::1]" comes in as the URL writes it and is parsed as "::1".
        if (t.StartsWith('[') && t.EndsWith(']')) t = t[1..^1];     // a bare one, like the URL's
        // Requiring three dots or a colon keeps IPAddress.TryParse from accepting short forms such
        // as "1" or "10.1" as IPv4 addresses.
        if (t.Count(c => c == '.') == 3 || t.Contains(':'))
            if (IPAddress.TryParse(t, out var a)) return a;
        why = $"\"{text?.Trim()}\" isn't an IP address: 127.0.0.1 for this computer only, 0.0.0.0 for every network, or one of this computer's own addresses";
        return null;
    }

    /// <summary>An address the way a URL writes it: IPv6 in brackets.</summary>
    public static string Shown(IPAddress a) =>
        a.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{a}]" : a.ToString();

    /// <summary>The host a program on this computer connects to: 127.0.0.1 for loopback
    /// and the any-addresses, otherwise the address itself.</summary>
    public static string ConnectHost(IPAddress a) =>
        a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any) || a.Equals(IPAddress.Loopback)
            ? "127.0.0.1" : Shown(a);

    /// <summary>
    /// Start listening. Returns null on success, else why not, in words a window can say.
    /// </summary>
    public string? Start(int port, IPAddress? address = null)
    {
        // Any earlier listener is closed first, so a failed Start leaves the server not running
        // rather than on the old port.
        Stop();
        var addr = address ?? IPAddress.Loopback;
        var listener = new TcpListener(addr, port);
        try
        {
            // A socket bound to :: takes IPv4 connections too.
            if (addr.Equals(IPAddress.IPv6Any)) listener.Server.DualMode = true;
            // On Windows, no other socket may bind the same port beside this one.
            if (OperatingSystem.IsWindows()) listener.ExclusiveAddressUse = true;
            listener.Start();
        }
        catch (SocketException e)
        {
            // AccessDenied is reported as the port being in use, since the exclusive binding set
            // above can fail that way when another socket holds it.
            return e.SocketErrorCode switch
            {
                SocketError.AddressAlreadyInUse or SocketError.AccessDenied =>
                    $"port {port} is in use by another program (choose another in Preferences → API)",
                SocketError.AddressNotAvailable =>
                    $"{Shown(addr)} isn't an address of this computer (choose another in Preferences → API)",
                _ => e.Message,
            };
        }
        _listener = listener;
        _stop = new CancellationTokenSource();
        Port = port;
        Address = addr;
        // The accept loop runs unawaited; it ends when the token is cancelled or the listener is
        // stopped.
        _ = AcceptAsync(listener, _stop.Token);
        return null;
    }

    public void Stop()
    {
        // The token is cancelled before the listener stops, so the accept loop sees the
        // cancellation rather than just a socket error and open connections wind down too.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose() => Stop();

    // =====================================================================
    // Reading the request
    // =====================================================================

    private sealed class Request
    {
        public string Method = "";
        public string Path = "";
        public string Version = "";
        public Dictionary<string, string> Query = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public int Length;
        public byte[] Body = [];

        public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

        /// <summary>HTTP/1.1 unless the program asks to close; 1.0 only when it asks to keep one.</summary>
        public bool KeepAlive => Version == "HTTP/1.1"
            ? !string.Equals(Header("connection"), "close", StringComparison.OrdinalIgnoreCase)
            : string.Equals(Header("connection"), "keep-alive", StringComparison.OrdinalIgnoreCase);
    }

    // =====================================================================
    // The accept loop and one connection
    // =====================================================================

    /// <summary>Connections served at once; past this a new one is closed unread.</summary>
    internal const int MaxConnections = 64;
    /// <summary>
    /// Changed only through Interlocked, since every connection runs on its own task.
    /// </summary>
    private int _open;

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false); }
            catch { break; }    // the listener went away, or we did
            // Each connection is served on the thread pool so a slow client never holds up the
            // next accept.
            _ = Task.Run(() => ServeAsync(client, stop), stop);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        // The count is raised before the check, so the 65th connection at once sees 65, puts it
        // back and is closed unread.
        if (Interlocked.Increment(ref _open) > MaxConnections) { Interlocked.Decrement(ref _open); return; }
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            // Bytes read past one request stay here for the next, so pipelined requests on a
            // connection are never lost.
            var buffer = new List<byte>();
            var known = false;
            while (!stop.IsCancellationRequested)
            {
                Request? req;
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    // A first request gets a short while to arrive; a known client may pause longer between requests.
                    idle.CancelAfter(known ? IdleTime : FirstRequestTime);
                    req = await ReadAsync(stream, buffer, idle.Token).ConfigureAwait(false);
                }
                // A timeout throws instead of returning null; the catch below ends the connection
                // the same way.
                if (req is null) return;                        // closed, or not this

                // Nothing reads past this line without a valid token.
                var grant = await GateAsync(req, stream, stop).ConfigureAwait(false);
                if (grant is null)
                {
                    // A refused request's body is skipped for a few seconds at most, then the connection closes.
                    using var skip = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    skip.CancelAfter(TimeSpan.FromSeconds(5));
                    await SkipBodyAsync(stream, buffer, req.Length, skip.Token).ConfigureAwait(false);
                    return;
                }

                // Once a token has been accepted, the connection gets the longer idle time between
                // requests.
                known = true;
                using (var reading = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    reading.CancelAfter(BodyTime);
                    // A body that stops short closes the connection, since the next request's
                    // start can't be found.
                    if (!await ReadBodyAsync(stream, buffer, req, reading.Token).ConfigureAwait(false)) return;
                }
                if (!await HandleAsync(req, grant, stream, stop).ConfigureAwait(false)) return;
                // Only after the answer is written does Connection: close end the connection.
                if (!req.KeepAlive) return;
            }
        }
        catch { /* the connection is over, or MC is closing; the program asks again */ }
        finally { Interlocked.Decrement(ref _open); }
    }

    /// <summary>Reads the rest of a body, keeping what pipelining brought along past it.</summary>
    private static async Task<bool> ReadBodyAsync(Stream stream, List<byte> buffer, Request req, CancellationToken ct)
    {
        var chunk = new byte[8192];
        while (buffer.Count < req.Length)
        {
            var n = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            if (n == 0) return false;
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
        }
        // Only the first Length bytes are the body; anything after belongs to the next pipelined
        // request.
        req.Body = [.. buffer.GetRange(0, req.Length)];
        buffer.RemoveRange(0, req.Length);
        return true;
    }

    /// <summary>
    /// Reads and drops what is left of a refused request's body, up to its own length.
    /// </summary>
    private static async Task SkipBodyAsync(Stream stream, List<byte> buffer, int length, CancellationToken ct)
    {
        try
        {
            // Part of the body may already be in the buffer; only the remainder is read from the
            // socket.
            var left = length - Math.Min(length, buffer.Count);
            buffer.Clear();
            var chunk = new byte[8192];
            while (left > 0)
            {
                // Reads never ask for more than is left, so nothing from the next request is
                // swallowed.
                var n = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, left)), ct).ConfigureAwait(false);
                if (n == 0) return;
                left -= n;
            }
        }
        catch { /* it was turned away already */ }
    }

    /// <summary>Reads one request, keeping whatever belongs to the next one that pipelining brought in with it.</summary>
    private static async Task<Request?> ReadAsync(Stream stream, List<byte> buffer, CancellationToken ct)
    {
        var chunk = new byte[8192];
        int headerEnd;
        while ((headerEnd = HeaderEnd(buffer)) < 0)
        {
            // Checked before each read, so a header that never ends can't grow the buffer without
            // limit.
            if (buffer.Count > MaxHeader) return null;          // a request MC has no use for
            var n = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            if (n == 0) return null;
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
        }

        var text = Encoding.ASCII.GetString(buffer.GetRange(0, headerEnd).ToArray());
        // The extra 4 drops the blank line that ends the header.
        buffer.RemoveRange(0, headerEnd + 4);

        var lines = text.Split("\r\n");
        var parts = lines[0].Split(' ');
        // A request line without exactly method, target and version returns null, and the
        // connection closes without an answer.
        if (parts.Length != 3) return null;
        var req = new Request { Method = parts[0].ToUpperInvariant(), Version = parts[2] };

        var target = parts[1];
        var q = target.IndexOf('?');
        req.Path = q < 0 ? target : target[..q];
        if (q >= 0)
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // A later repeat of a query key replaces the earlier one; '+' is read as a space
                // only in values.
                req.Query[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] =
                    eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }

        foreach (var line in lines.Skip(1))
        {
            var i = line.IndexOf(':');
            // A repeated header keeps its last value; a line without a colon, or starting with
            // one, is ignored.
            if (i > 0) req.Headers[line[..i].Trim()] = line[(i + 1)..].Trim();
        }

        // MC reads Content-Length and nothing else: any other transfer coding is refused,
        // since skipping it would leave its chunks to be read as the next request.
        var te = req.Header("transfer-encoding");
        if (te is not null && !te.Equals("identity", StringComparison.OrdinalIgnoreCase)) return null;

        // No header at all is a request without a body; one that doesn't parse is refused.
        var cl = req.Header("content-length");
        // A negative or unparseable Content-Length becomes -1 and is refused below.
        var length = cl is null ? 0 : int.TryParse(cl, out var parsed) ? parsed : -1;
        if (length < 0 || length > MaxBody) return null;        // nothing of ours to say has that
        req.Length = length;
        return req;
    }

    private static int HeaderEnd(List<byte> b)
    {
        // Scans from the start each time, so a header arriving in many small pieces is searched
        // again on every read.
        for (var i = 0; i + 3 < b.Count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    // =====================================================================
    // Writing an answer
    // =====================================================================

    /// <summary>
    /// Drops every property whose value is null, all the way down.
    /// </summary>
    internal static JsonNode Prune(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                // The properties are listed first, because removing them while iterating the
                // object itself would throw.
                foreach (var (key, child) in o.ToList())
                    if (child is null) o.Remove(key);
                    else Prune(child);
                break;
            case JsonArray a:
                // Nulls inside arrays stay where they are, so the positions don't shift; only
                // objects lose null properties.
                foreach (var child in a) Prune(child);
                break;
        }
        return node;
    }

    /// <summary><c>api.json</c> in MC's data folder: where the running API can be reached.
    /// Deleted when there is no port.</summary>
    public static void WriteInfoFile(int? port, bool headless = false, IPAddress? address = null)
    {
        var file = Path.Combine(AppInfo.DataDir, "api.json");
        try
        {
            if (port is not { } p)
            {
                // File.Delete does nothing when the file is already gone, so stopping twice is
                // harmless.
                File.Delete(file);
                return;
            }
            var addr = address ?? IPAddress.Loopback;
            // A listener bound to any address is still reached by local programs through
            // 127.0.0.1.
            var host = ConnectHost(addr);
            var info = new JsonObject
            {
                ["port"] = p,
                ["address"] = Shown(addr),      // what MC is actually bound to
                ["host"] = host,                // connect here; `address` is where MC listens
                ["mcp"] = $"http://{host}:{p}/mcp",
                ["api"] = $"http://{host}:{p}/api",
            };
            // Running without a window (`--headless`).
            if (headless) info["headless"] = true;
            File.WriteAllText(file, info.ToJsonString());
        }
        // Written again on every launch, so a file that can't be written now is left alone.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string Reason(int code) => code switch
    {
        200 => "OK",
        202 => "Accepted",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        422 => "Unprocessable Content",
        _ => "Error",
    };

    private static async Task WriteAsync(Stream s, int code, string? contentType, byte[] body,
        CancellationToken ct, params (string Name, string Value)[] extra)
    {
        var head = new StringBuilder();
        head.Append($"HTTP/1.1 {code} {Reason(code)}\r\n");
        if (contentType is not null) head.Append($"Content-Type: {contentType}\r\n");
        // Every answer carries a length, even an empty one, so a keep-alive client knows where it
        // ends without the connection closing.
        head.Append($"Content-Length: {body.Length}\r\nCache-Control: no-store\r\n");
        foreach (var (name, value) in extra) head.Append($"{name}: {value}\r\n");
        head.Append("\r\n");
        // The head is ASCII; header values come only from server code, never straight from the
        // request.
        await s.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct).ConfigureAwait(false);
        if (body.Length > 0) await s.WriteAsync(body, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    private static Task WriteJsonAsync(Stream s, int code, JsonNode body, CancellationToken ct,
        params (string Name, string Value)[] extra) =>
        WriteAsync(s, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Prune(body).ToJsonString(Indented)), ct, extra);

    /// <summary>A body tool code can be told by its key; the prose is for the holder's owner and model to read.</summary>
    private static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };
}
