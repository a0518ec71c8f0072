using System.Net;
using System.Reflection;
using System.Text;
using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

/// <summary>
/// Retries a seed capability request that fails or answers with something other than a
/// capability map, within a budget a little under the caps client's timeout. When the
/// budget is spent, or the grid answers 404, the request is answered with 503 and an
/// empty LLSD body, and the reporter is told why and whether a retry may help.
/// </summary>
public sealed class SeedGuard : DelegatingHandler
{
    /// <summary>
    /// With these waits and a 55 s budget, the tries stop after about 55 s, or after ten tries,
    /// whichever comes first.
    /// </summary>
    private static readonly TimeSpan[] DefaultWaits = new[] { 1, 2, 4, 8, 8, 8, 8, 8, 8 }
        .Select(s => TimeSpan.FromSeconds(s)).ToArray();

    /// <summary>
    /// An LLSD undefined value, served with every 503 this guard makes.
    /// </summary>
    internal static readonly byte[] Nothing = Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><llsd><undef /></llsd>");

    private readonly TimeSpan[] _waits;
    private readonly TimeSpan _budget;
    private readonly TimeSpan _perTry;
    private readonly Action<Uri, string, bool>? _gaveUp;

    private SeedGuard(HttpMessageHandler inner, TimeSpan budget, TimeSpan[] waits,
                      Action<Uri, string, bool>? gaveUp)
        : base(inner)
    {
        _budget = budget;
        // Each try is capped at 20 s so that one stalled try cannot eat the whole budget.
        _perTry = budget < TimeSpan.FromSeconds(20) ? budget : TimeSpan.FromSeconds(20);
        _waits = waits;
        _gaveUp = gaveUp;
    }

    /// <summary>
    /// Put this handler under the client's caps requester. False when its inner handler
    /// cannot be found or anything fails; the client is then left as it was.
    /// </summary>
    public static bool Install(GridClient client, Action<Uri, string, bool>? gaveUp, TimeSpan[]? waits = null)
    {
        try
        {
            var caps = client.HttpCapsClient;
            // HttpMessageInvoker keeps its handler in a private field; if the field is renamed or
            // missing, this reads null and install gives up.
            var inner = typeof(HttpMessageInvoker)
                .GetField("_handler", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(caps) as HttpMessageHandler;
            if (inner is null) return false;

            // An infinite timeout is treated as 60 s. The budget keeps 5 s in hand, e.g. a 30 s
            // timeout gives 25 s; below a 10 s timeout it is half, e.g. 8 s gives 4 s.
            var timeout = caps.Timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromSeconds(60) : caps.Timeout;
            var budget = timeout - TimeSpan.FromSeconds(5);
            if (budget < TimeSpan.FromSeconds(5)) budget = timeout / 2;

            // Carry over the old client's timeout and default headers.
            var replacement = new HttpCapsClient(new SeedGuard(inner, budget, waits ?? DefaultWaits, gaveUp)) { Timeout = caps.Timeout };
            foreach (var header in caps.DefaultRequestHeaders)
                replacement.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);

            client.HttpCapsClient = replacement;
            return true;
        }
        catch (Exception) { return false; }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Anything that is not a seed request is the library's own.
        if (!await IsSeedRequest(request).ConfigureAwait(false))
            return await base.SendAsync(request, ct).ConfigureAwait(false);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        var why = "no answer";
        bool again = true;
        for (int attempt = 0; ; attempt++)
        {
            var left = _budget - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            try
            {
                using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each try gets whichever is less, the per-try cap or the budget that is left.
                bound.CancelAfter(left < _perTry ? left : _perTry);

                using var response = await base.SendAsync(request, bound.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(bound.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode && IsCapabilityList(body))
                    return Answer(request, response.StatusCode, body);

                why = response.IsSuccessStatusCode
                    ? "an answer that isn't a list of capabilities"
                    : $"HTTP {(int)response.StatusCode}";

                // A 404 will not change on retry.
                if (response.StatusCode == HttpStatusCode.NotFound) { again = false; break; }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            { return Answer(request, HttpStatusCode.ServiceUnavailable, Nothing); }
            catch (OperationCanceledException) { why = "no answer in time"; }
            catch (Exception e) { why = e.GetBaseException().Message; }

            // Stops once the waits are used up or the next wait would outlast the budget, so there
            // is no sleep whose result could not be used.
            if (attempt >= _waits.Length || _waits[attempt] >= _budget - clock.Elapsed) break;
            try { await Task.Delay(_waits[attempt], ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Answer(request, HttpStatusCode.ServiceUnavailable, Nothing); }
        }

        var told = _gaveUp;
        // The reporter runs on the thread pool and its exceptions are swallowed, so a slow or
        // throwing reporter neither delays nor breaks the answer.
        if (told != null && request.RequestUri is Uri uri)
            ThreadPool.QueueUserWorkItem(_ => { try { told(uri, why, again); } catch (Exception) { } });
        return Answer(request, HttpStatusCode.ServiceUnavailable, Nothing);
    }

    /// <summary>A POST of an LLSD array of capability names that includes EventQueueGet.</summary>
    internal static async Task<bool> IsSeedRequest(HttpRequestMessage request)
    {
        if (request.Method != HttpMethod.Post || request.Content is not { } content) return false;
        // Larger declared bodies are skipped before being read into memory.
        if (content.Headers.ContentLength is > 64 * 1024) return false; // a seed request is small

        try
        {
            // The body is read here and then sent again on every try, so the content must be
            // readable more than once.
            var body = await content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // A cheap byte search rules out most requests before any LLSD parsing.
            if (body.Length == 0 || body.AsSpan().IndexOf("EventQueueGet"u8) < 0) return false;
            return OSDParser.Deserialize(body) is OSDArray names
                   && names.Count > 0
                   && names.All(n => n.Type == OSDType.String)
                   && names.Any(n => n.AsString() == "EventQueueGet");
        }
        catch (Exception) { return false; }
    }

    internal static bool IsCapabilityList(byte[] body)
    {
        try { return body.Length > 0 && OSDParser.Deserialize(body) is OSDMap; }
        catch (Exception) { return false; }
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, byte[] body) =>
        new(status) { RequestMessage = request, Content = new FixedContent(body) { Headers = { ContentType = new("application/llsd+xml") } } };

    /// <summary>
    /// A body already in hand, whose read stream ignores cancellation.
    /// </summary>
    private sealed class FixedContent : HttpContent
    {
        private readonly byte[] _body;
        public FixedContent(byte[] body) => _body = body;

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            stream.WriteAsync(_body, 0, _body.Length);

        protected override bool TryComputeLength(out long length)
        {
            length = _body.Length;
            return true;
        }

        protected override Task<Stream> CreateContentReadStreamAsync() =>
            Task.FromResult<Stream>(new Uncancelable(_body));
    }

    /// <summary>
    /// A cancelled token has no effect on reading these bytes, since they are already in memory.
    /// </summary>
    private sealed class Uncancelable : MemoryStream
    {
        public Uncancelable(byte[] body) : base(body, false) { }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Task.FromResult(Read(buffer, offset, count));
        public override System.Threading.Tasks.ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) =>
            System.Threading.Tasks.ValueTask.FromResult(Read(buffer.Span));
    }
}
