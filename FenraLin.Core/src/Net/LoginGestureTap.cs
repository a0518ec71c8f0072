using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

/// <summary>
/// Picks the active gestures (item → asset) out of the login answer, which
/// LibreMetaverse doesn't hand on.
/// </summary>
/// <remarks>
/// MC swaps in an HttpCapsClient wrapping the original client's handler,
/// with the original's timeout and default headers. Only POSTs to a path
/// containing "login" are looked at.
/// </remarks>
internal sealed class LoginGestureTap : DelegatingHandler
{
    private readonly Action<Dictionary<UUID, UUID>> _found;

    private LoginGestureTap(HttpMessageHandler inner, Action<Dictionary<UUID, UUID>> found)
        : base(inner) => _found = found;

    public static void Install(GridClient client, Action<Dictionary<UUID, UUID>> found)
    {
        try
        {
            var original = client.HttpCapsClient;
            // The handler is read by reflection from HttpMessageInvoker's private field; if
            // absent, the client is left untouched.
            if (typeof(HttpMessageInvoker)
                .GetField("_handler", System.Reflection.BindingFlags.NonPublic
                                    | System.Reflection.BindingFlags.Instance)
                ?.GetValue(original) is not HttpMessageHandler inner) return;
            // The new client shares the original's handler, so connections and cookies carry over;
            // only timeout and default headers are copied.
            var replacement = new HttpCapsClient(new LoginGestureTap(inner, found)) { Timeout = original.Timeout };
            foreach (var h in original.DefaultRequestHeaders)
                replacement.DefaultRequestHeaders.TryAddWithoutValidation(h.Key, h.Value);
            // Must run before login, since only requests sent through the replacement are seen.
            client.HttpCapsClient = replacement;
        }
        catch (Exception) { } // a library rename just leaves this quiet
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        if (request.Method == HttpMethod.Post
            && request.RequestUri?.AbsolutePath.Contains("login", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                // Buffering lets this read the body while the library can still read it afterward.
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                var found = Read(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
                // Called on the HTTP thread, only for login answers carrying agent_id, and even
                // with an empty map when no gestures came.
                if (found != null) _found(found);
            }
            catch (Exception) { }
        }
        return response;
    }

    /// <summary>The item→asset pairs of the active gestures in a login
    /// answer; null when <paramref name="llsd"/> isn't one</summary>
    internal static Dictionary<UUID, UUID>? Read(byte[] llsd)
    {
        // A login answer is an LLSD document that carries an agent_id
        if (llsd.Length == 0
            || !System.Text.Encoding.UTF8.GetString(llsd, 0, System.Math.Min(llsd.Length, 4096))
                .Contains("<llsd", StringComparison.Ordinal)) return null;
        if (OSDParser.Deserialize(llsd) is not OSDMap response
            || !response.ContainsKey("agent_id")) return null;
        var found = new Dictionary<UUID, UUID>();
        if (response["gestures"] is OSDArray a)
            foreach (var item in a.OfType<OSDMap>())
            {
                var iid = item["item_id"].AsUUID();
                // Entries without an item id are skipped; a repeated item id keeps the last asset.
                if (iid != UUID.Zero) found[iid] = item["asset_id"].AsUUID();
            }
        return found;
    }
}
