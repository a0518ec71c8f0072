using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    /// <summary>
    /// Asks the region for a parcel's info and waits up to eight seconds for the reply; null when none came.
    /// </summary>
    public async Task<ParcelInfo?> PlaceInfoAsync(UUID parcel, CancellationToken ct = default)
    {
        // Continuations run asynchronously so completing the result from the network event thread
        // doesn't run the awaiting code inline on that thread.
        var tcs = new TaskCompletionSource<ParcelInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ParcelInfoReplyEventArgs> handler = (_, e) =>
        {
            // Replies for other parcels can arrive on the same event, so only the one asked for
            // completes the wait.
            if (e.Parcel.ID == parcel)
                tcs.TrySetResult(e.Parcel);
        };
        // Subscribed before the request is sent so a fast reply can't be missed.
        Client.Parcels.ParcelInfoReply += handler;
        try
        {
            Client.Parcels.RequestParcelInfo(parcel);
            // If ct is cancelled, the delay task ends first and the method returns null rather
            // than throwing.
            if (await Task.WhenAny(tcs.Task, Task.Delay(8000, ct)).ConfigureAwait(false) != tcs.Task)
                return null;
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Always unsubscribed, including on timeout, so the handler doesn't outlive the call.
            Client.Parcels.ParcelInfoReply -= handler;
        }
    }

    /// <summary>
    /// Asks the region to bake the current outfit. Returns whether it did, the outfit version the region
    /// expected when it refused, and a short text for the log.
    /// </summary>
    private async Task<(bool Baked, int? Expected, string Note)> RequestBakeAsync(int cofVersion, CancellationToken ct)
    {
        var cap = Client.Network.CurrentSim?.Caps?.CapabilityURI("UpdateAvatarAppearance");
        if (cap == null || Client.HttpCapsClient is not { } http)
            return (false, null, "this region can't bake");

        // A negative version is sent as 0.
        var body = new OSDMap { ["cof_version"] = OSD.FromInteger(Math.Max(cofVersion, 0)) };
        var (response, data) = await http.PostAsync(cap, OSDFormat.Xml, body, ct, null).ConfigureAwait(false);
        // A missing body or a reply that isn't a map counts as no reply; the status code, if any,
        // goes into the note.
        if (data == null || OSDParser.Deserialize(data) is not OSDMap reply)
            return (false, null, $"no reply ({(int?)response?.StatusCode})");

        if (reply.ContainsKey("success") && reply["success"].AsBoolean())
            return (true, null, "baked");

        // When the region refuses over a stale outfit it reports the version it wanted, which the
        // caller can retry with.
        int? expected = reply.ContainsKey("expected") ? reply["expected"].AsInteger() : null;
        string error = reply.ContainsKey("error") ? reply["error"].AsString() : "";
        return (false, expected, expected is int version
            ? $"expected v{version}"
            : error.Length > 0 ? error : "refused");
    }
}
