using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Net;

/// <summary>
/// What a listing hands over when the user picks a row.
/// </summary>
/// <param name="Detail">
/// The line the row shows.
/// </param>
public sealed record DirHit(
    DirKind Kind, UUID Id, string Name, string Detail, float Dwell = 0,
    int Members = 0, bool ForSale = false)
{
    /// <summary>
    /// Candidates ordered by how well they match what was typed. Exact name
    /// first, then names that contain it, then names that contain every word
    /// of it, then the rest. Within each rank the original order is kept.
    /// </summary>
    public static List<DirHit> Ranked(IEnumerable<DirHit> hits, string query)
    {
        // Surrounding spaces would otherwise stop an exact or contained match, since names are
        // compared whole.
        var q = query.Trim();
        // Repeated spaces give no empty words; an empty empty query gives no words, so every name
        // then passes the rank-two test.
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // An empty query is contained in every name, so every hit ranks one and the original order
        // stands.
        int Rank(DirHit h) =>
            string.Equals(h.Name, q, StringComparison.OrdinalIgnoreCase) ? 0 :
            h.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ? 1 :
            words.All(w => h.Name.Contains(w, StringComparison.OrdinalIgnoreCase)) ? 2 : 3;

        // Each hit carries its position so the tie-break on it keeps the input order within a
        // rank; "Alice" for "alice" ranks 0, "Alice Smith" ranks 1, "Smith, Alice" for "alice
        // smith" ranks 2.
        return hits.Select((h, i) => (h, i))
                   .OrderBy(x => Rank(x.h))
                   .ThenBy(x => x.i)
                   .Select(x => x.h)
                   .ToList();
    }
}

/// <summary>
/// Sits between an <see cref="HttpCapsClient"/> and its handler. Each
/// successful POST response is looked at on its way past, and every event in
/// it whose name is one of those asked for is handed up with its body, raw.
/// </summary>
internal sealed class EventTap : DelegatingHandler
{
    private readonly string[] _names;
    private readonly byte[][] _needles;
    private readonly Action<Uri, string, OSDMap> _event;

    private EventTap(HttpMessageHandler inner, string[] names, Action<Uri, string, OSDMap> onEvent) : base(inner)
    {
        _names = names;
        // Names are turned to UTF-8 once here so each response is searched as raw bytes without
        // decoding.
        _needles = names.Select(n => System.Text.Encoding.UTF8.GetBytes(n)).ToArray();
        _event = onEvent;
    }

    /// <summary>
    /// Reads the client's handler, which is kept in a private field, and builds
    /// a client over the same one with the tap in front of it. The new client
    /// then replaces the old one.
    /// </summary>
    public static void Install(GridClient client, string[] names, Action<Uri, string, OSDMap> onEvent)
    {
        try
        {
            var inner = client.HttpCapsClient;
            var field = typeof(HttpMessageInvoker)
                .GetField("_handler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Where the field is missing or not a handler, the client is left untouched rather
            // than half replaced.
            if (field?.GetValue(inner) is not HttpMessageHandler handler) return;

            var tapped = new HttpCapsClient(new EventTap(handler, names, onEvent))
            {
                Timeout = inner.Timeout
            };
            // The default headers of the old client go with it.
            foreach (var h in inner.DefaultRequestHeaders)
                tapped.DefaultRequestHeaders.TryAddWithoutValidation(h.Key, h.Value);
            // Only after the new client is fully built and has the headers does it replace the old
            // one.
            client.HttpCapsClient = tapped;
        }
        catch (Exception)
        {
            // Without the tap the client stays as it was.
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        // Only successful POSTs to a known address are looked at; everything else goes back as it
        // came.
        if (request.Method != HttpMethod.Post || request.RequestUri is not { } uri || !response.IsSuccessStatusCode)
            return response;

        // A tap that raised here would break the requests rather than watch
        // them, so every failure is swallowed and the response passes on.
        byte[] body;
        try
        {
            // Buffering lets the body be read here and again by the caller; an unbuffered stream
            // could be read only once.
            await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
            body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            // The cheap look first, there in bytes, so a response that carries
            // none of the names asked for is never decoded.
            if (!_needles.Any(n => body.AsSpan().IndexOf(n) >= 0)) return response;

            // Only events whose name matches one asked for exactly are reported; a throwing
            // callback does not stop the rest.
            foreach (var (name, val) in Events(body))
                if (Array.IndexOf(_names, name) >= 0)
                    try { _event(uri, name, val); } catch (Exception) { }
        }
        catch (Exception)
        {
        }

        // The same response object always goes back, whether or not the tap succeeded.
        return response;
    }

    /// <summary>The named messages in one LLSD event-queue poll, with their bodies.</summary>
    internal static IEnumerable<(string Name, OSDMap Body)> Events(byte[] llsd)
    {
        // Anything that is not a map holding an array under "events" gives no events at all.
        if (OSDParser.Deserialize(llsd) is not OSDMap whole
            || !whole.TryGetValue("events", out var evs)
            || evs is not OSDArray list) yield break;

        foreach (var ev in list)
        {
            if (ev is not OSDMap e) continue;
            var name = e["message"].AsString();
            // Events without a name or with a body that is not a map are skipped rather than
            // reported empty.
            if (string.IsNullOrEmpty(name) || e["body"] is not OSDMap body) continue;
            yield return (name, body);
        }
    }
}
