using System.Runtime.InteropServices;
using System.Threading;
using LibreMetaverse;
using LibreMetaverse.Packets;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    /// <summary>Every attachment of this avatar's whose root the region has shown us, each with its
    /// facts if any arrived, sorted by attachment point and name.</summary>
    public OutfitOf WornBy(UUID avatar)
    {
        List<WornThing> things;
        bool nearby;
        lock (_wornGate)
        {
            var locals = _avatarLocals.Where(kv => kv.Value == avatar).Select(kv => kv.Key).ToHashSet();
            nearby = locals.Count > 0;      // in range isn't worn: what's in range with nothing of them's worn comes out empty, which is the truth
            things = _wornRoots.Where(kv => locals.Contains(kv.Value.Local))
                .Select(kv => new WornThing(kv.Value.Root, kv.Key, kv.Value.Point, null, TouchTarget(kv.Key, kv.Value.RootTouches))).ToList();
        }
        // Facts are joined in under _objGate after _wornGate is released, so the two locks are
        // never held together in this method.
        lock (_objGate) things = things.Select(t => t with { Facts = _facts.GetValueOrDefault(t.Id) }).ToList();
        things = things.OrderBy(t => t.PointName, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // An avatar the region lists as here counts as nearby even when no local ID for them has
        // been tracked yet.
        nearby |= NearbyAvatars().Any(n => n.Id == avatar && n.Here);   // in sim but not yet the tracker's
        // An empty outfit counts as fully known, because All holds for no items; callers look at
        // Things.Count as well.
        return new OutfitOf(avatar, things, nearby, things.All(t => t.Facts is { Full: true }));
    }

    /// <summary>The prim a touch on a worn root goes to: the root itself when it answers touches,
    /// otherwise the lowest-numbered linked piece that stands for it (<see cref="_touchPrims"/>), so
    /// the answer doesn't change as pieces arrive.</summary>
    uint TouchTarget(uint root, bool rootTouches) => rootTouches ? root
        : _touchPrims.Where(kv => kv.Value == root).Select(kv => kv.Key).OrderBy(k => k).FirstOrDefault();

    /// <summary>Whose outfit a worn thing is part of, and the thing; null when nobody MC knows of
    /// is wearing it.</summary>
    public (UUID Avatar, WornThing Thing)? WornObject(UUID id)
    {
        UUID avatar;
        WornThing? thing;
        lock (_wornGate)
        {
            var r = _wornRoots.FirstOrDefault(kv => kv.Value.Root == id);
            // A key of zero means no worn root has this ID, because FirstOrDefault returns a
            // default pair when nothing matches.
            if (r.Key == 0 || !_avatarLocals.TryGetValue(r.Value.Local, out avatar)) return null;
        }
        // The lookup goes through WornBy again, outside _wornGate, so the thing returned carries
        // its facts and touch target the same way the outfit listing does.
        thing = WornBy(avatar).Things.FirstOrDefault(t => t.Id == id);
        return thing is null ? null : (avatar, thing);
    }

    /// <summary>Why RLV would refuse a touch on this worn prim, or null when nothing stands in
    /// the way.</summary>
    public string? WhyNoTouchWorn(UUID avatar, WornThing t)
    {
        if (!Rlv.Enabled) return null;
        if (Rlv.Blocks("touchall", t.Id)) return $"touching is blocked by {Rlv.Holder("touchall")} (RLV)";
        // touchthis is checked as a rule for this one prim's ID, not as a general restriction.
        if (Rlv.HasRule($"touchthis:{t.Id}")) return $"touching this is blocked by {Rlv.Holder("touchthis")} (RLV)";
        if (Rlv.Has("touchattach")) return $"touching attachments is blocked by {Rlv.Holder("touchattach")} (RLV)";
        if (Rlv.Has("touchattachother") || Rlv.HasRule($"touchattachother:{avatar}"))
            return $"touching what others wear is blocked by {Rlv.Holder("touchattachother")} (RLV)";
        if (Rlv.Has("interact")) return $"interacting with the world is blocked by {Rlv.Holder("interact")} (RLV)";
        // Distance limits are checked last and only when both the limit and the avatar's position
        // are known; when either is missing the touch isn't held back on range.
        if (RlvRange("fartouch", "touchfar") is { } d && PositionOf(avatar) is { } p && Vector3.Distance(p, MyPosition()) is var dt && dt > d)
            return $"they're {dt:0.#} m away, and RLV allows touching within {d:0.#} m";
        return null;
    }

    /// <summary>Touch a worn prim, or say why not; null once the touch has gone out.</summary>
    public string? TouchWorn(UUID avatar, WornThing t)
    {
        // A worn thing with no touch target is refused here before any RLV check or packet is
        // sent.
        if (!t.Touchable) return "it doesn't answer touches";
        if (WhyNoTouchWorn(avatar, t) is { } why) return why;
        Client.Self.Touch(t.TouchLocal);
        return null;
    }

    /// <summary>What this avatar is wearing, with the facts of each piece asked of the region, fifty
    /// at a time, for whatever is missing or stale. <paramref name="again"/> asks about all of them
    /// anew.</summary>
    public async Task<OutfitOf> OutfitAsync(UUID avatar, CancellationToken ct = default, bool again = false)
    {
        var sim = Client.Network.CurrentSim;
        if (sim is null) return new(avatar, [], false, false);
        var have = WornBy(avatar);
        // Not asked to refetch, and every piece's facts are at hand and fresh: answer from them.
        if (!again && have.Things.Count > 0 && have.Things.All(t => t.Facts is { Full: true } f && DateTime.UtcNow - f.Fetched <= WornFactsKept))
            return have;
        // Follow objects for a while, so attachments the region hasn't sent yet come in: a pass each
        // half second, done once the count has held still three times or after six seconds.
        using (FollowObjects())
        {
            var seen = -1; var still = 0;
            // At most 12 passes at 500 ms make six seconds. A count only holds still when it is
            // above zero, so an avatar showing nothing gets the full six seconds to show
            // something.
            for (var i = 0; i < 12 && still < 3; i++)
            {
                var n = WornBy(avatar).Things.Count;
                still = n == seen && n > 0 ? still + 1 : 0;
                seen = n;
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
        // A refresh asks about the lot; otherwise only what's missing or gone stale goes to the region.
        var now = DateTime.UtcNow;
        var ask = WornBy(avatar).Things.Where(t => again || !(t.Facts is { Full: true } f) || now - f.Fetched > WornFactsKept).ToList();
        // Facts are asked for fifty prims at a time; each chunk waits up to six seconds for the
        // first answer about any of its own prims, then deselects before the next chunk goes out.
        foreach (var chunk in ask.Skip(0).Chunk(50))
        {
            var want = chunk.Select(t => t.Id).ToHashSet();
            var got = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // One answer for any prim of this chunk ends the wait; facts that come later still
            // land in _facts through the usual handler, and the final WornBy picks them up.
            void Done(ObjectFacts f) { if (want.Contains(f.Id)) got.TrySetResult(); }
            FactsLearned += Done;
            var locals = chunk.Select(t => t.LocalId).ToArray();
            try
            {
                Client.Objects.SelectObjects(sim, locals, false);
                // A timeout isn't treated as a failure: pieces with no facts simply come back
                // without them, and AllNamed shows that. A cancel from ct throws out of here,
                // after finally has deselected.
                await Task.WhenAny(got.Task, Task.Delay(6000, ct)).ConfigureAwait(false);
            }
            finally
            {
                FactsLearned -= Done;
                Client.Objects.DeselectObjects(sim, locals);
            }
        }
        return WornBy(avatar);
    }

    /// <summary>A creator's name as far as it's known, or their UUID until it comes.</summary>
    public string CreatorName(UUID id)
    {
        var n = KnownName(id);
        return n is null ? id.ToString() : Shown(id, n);
    }

    /// <summary>The outfit as plain text, grouped by attachment point, with the creators' names
    /// asked for first: the dialog prints it, a screen reader reads it line by line.</summary>
    public async Task<string> DescribeOutfitAsync(OutfitOf o, string who, CancellationToken ct = default)
    {
        // An empty outfit reads differently depending on whether the avatar is in the region at
        // all.
        if (o.Things.Count == 0)
            return o.InRegion
                ? $"Nothing {who} wears has reached MC: they may be more than 128 m away (the region shows attachments within view), or wear only HUDs, which show to nobody else."
                : $"{who} isn't in this region.";
        // Creator names are all fetched in one batch before the text is built, so CreatorName
        // below can use names already known rather than UUIDs.
        var creators = o.Things.Select(t => t.CreatorId).Where(c => c != UUID.Zero).Distinct().ToList();
        if (creators.Count > 0) await NamesAsync(creators, ct).ConfigureAwait(false);
        var L = new List<string> { $"What {who} is wearing: {o.Things.Count} {(o.Things.Count == 1 ? "attachment" : "attachments")}, as the region shows them (HUDs and clothing layers show to nobody else)." };
        foreach (var g in o.Things.GroupBy(t => t.PointName))
        {
            L.Add("");
            L.Add(g.Key);
            foreach (var t in g)
            {
                var bits = new List<string> { t.Name };
                if (t.CreatorId != UUID.Zero) bits.Add($"by {CreatorName(t.CreatorId)}");
                if (t.Description.Length > 0) bits.Add($"\"{t.Description}\"");
                if (t.Touchable) bits.Add("answers touches");
                L.Add("  " + string.Join(" · ", bits));
            }
        }
        if (!o.AllNamed)
        {
            L.Add("");
            L.Add("The grid didn't answer for some of them yet: asking again may fill them in.");
        }
        return string.Join("\n", L);
    }

    /// <summary>A category and what it's called, as the abuse report form would have it.</summary>
    public async Task<List<(int Category, string Name)>> AbuseCategoriesAsync(CancellationToken ct = default)
    {
        var o = new List<(int, string)>();
        // With no region, no AbuseCategories cap or no HTTP client, the list comes back empty
        // rather than null.
        if (Client.Network.CurrentSim?.Caps?.CapabilityURI("AbuseCategories") is not { } c || Client.HttpCapsClient is not { } http) return o;
        try
        {
            var (_, body) = await http.GetAsync(c, ct).ConfigureAwait(false);
            if (body is not null && OSDParser.Deserialize(body) is OSDMap m && m["categories"] is OSDArray a)
                foreach (var e in a.OfType<OSDMap>()) o.Add((e["category"].AsInteger(), e["description_localized"].AsString()));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
        return o;
    }

    /// <summary>File an abuse report through the region's SendUserReport capability, or as a
    /// UserReport packet when that isn't there or doesn't succeed. null once sent, otherwise why not.</summary>
    public async Task<string?> ReportAbuseAsync(AbuseSubject about, int category, string categoryName, string summary, string details,
        CancellationToken ct = default)
    {
        if (!Online || Client.Network.CurrentSim is not { } sim) return "log in first";
        if (summary.Trim().Length == 0 || details.Trim().Length == 0) return "a report needs a summary and details";
        var pos = about.Position;
        // Where it happened: the region and the spot in it.
        var town = $"{sim.Name} ({pos.X:0}, {pos.Y:0}, {pos.Z:0})";
        var os = OperatingSystem.IsWindows() ? "Win" : OperatingSystem.IsMacOS() ? "Mac" : OperatingSystem.IsLinux() ? "Lnx" : "???";
        // The summary leads with region, place, category and who, then the filer's own words.
        var fullSummary = $" |{sim.Name}| ({town}) [{categoryName}]  {{{about.AbuserName}}}  \"{summary.Trim()}\"";
        var body = $"V{AppInfo.Version}\n\n"
            // Object and owner head the details when both are known.
            + (about.ObjectName.Length == 0 || about.AbuserName.Length == 0 ? ""
               : $"Object: {about.ObjectName}\nOwner: {about.AbuserName}\n")
            + $"Abuser name: {about.AbuserName} \nAbuser location: {town} \n{details.Trim()}";
        var version = $"{AppInfo.Version} {os} {RuntimeInformation.OSArchitecture} FenraLin";
        var message = new OSDMap
        {
            ["report-type"] = OSD.FromInteger(3),
            ["category"] = OSD.FromInteger(category),
            ["position"] = OSD.FromVector3(pos),
            ["check-flags"] = OSD.FromInteger(0),
            ["screenshot-id"] = OSD.FromUUID(UUID.Zero),
            ["object-id"] = OSD.FromUUID(about.ObjectId),
            ["abuser-id"] = OSD.FromUUID(about.AbuserId),
            ["abuse-region-name"] = OSD.FromString(""),
            ["abuse-region-id"] = OSD.FromUUID(UUID.Zero),
            ["summary"] = OSD.FromString(fullSummary),
            ["version-string"] = OSD.FromString(version),
            ["details"] = OSD.FromString(body),
        };
        // A failed status or a network error falls through to the packet below; ct cancelling the
        // post is caught as well, so the report still goes out.
        if (sim.Caps?.CapabilityURI("SendUserReport") is { } c && Client.HttpCapsClient is { } http)
            try
            {
                // Item1 is the HTTP response; only a success status counts as filed.
                if ((await http.PostAsync(c, OSDFormat.Xml, message, ct).ConfigureAwait(false)).Item1 is { IsSuccessStatusCode: true })
                    return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        // With no cap, or no success through it, the same report goes out as a packet.
        Client.Network.SendPacket(new UserReportPacket
        {
            AgentData = { AgentID = Client.Self.AgentID, SessionID = Client.Self.SessionID },
            ReportData =
            {
                ReportType = 3, Category = (byte)category, Position = pos, CheckFlags = 0,
                ScreenshotID = UUID.Zero, ObjectID = about.ObjectId, AbuserID = about.AbuserId,
                AbuseRegionName = Utils.StringToBytes(""), AbuseRegionID = UUID.Zero,
                Summary = Utils.StringToBytes(fullSummary), VersionString = Utils.StringToBytes(version), Details = Utils.StringToBytes(body),
            },
        }, sim);
        return null;
    }

    /// <summary>Someone started typing at us, nearby or by IM; and someone stopped.</summary>
    public event Action<UUID, string, bool, bool>? Typing;

    bool OnTypingIm(InstantMessage im)
    {
        var dialog = im.Dialog;
        // Returning true tells the caller this IM was a typing notice and has been handled, even
        // when it came from us or was hidden by RLV.
        if (dialog is not (InstantMessageDialog.StartTyping or InstantMessageDialog.StopTyping)) return false;
        if (im.FromAgentID != AgentId && !Rlv.HidesImFrom(im.FromAgentID))
            Typing?.Invoke(im.FromAgentID, Clean(im.FromAgentName), false, im.Dialog == InstantMessageDialog.StartTyping);
        return true;
    }

    void OnTypingLocal(ChatEventArgs e)
    {
        if (e.SourceType != ChatSourceType.Agent || e.SourceID == AgentId || IsBlocked(e.SourceID)) return;
        if (Rlv.Blocks("recvchat", e.SourceID) || Rlv.HidesNearby) return;
        Typing?.Invoke(e.SourceID, Clean(e.FromName), true, e.Type == ChatType.StartTyping);
    }

    /// <summary>Tell someone by IM that we started or stopped typing to them; nothing when RLV
    /// wouldn't let us IM them.</summary>
    public void SendImTyping(UUID to, bool on)
    {
        if (!Online || to == UUID.Zero || to == AgentId) return;
        // Only starting to type is checked against RLV, so a stop can always be sent to clear a
        // typing notice that was shown earlier.
        if (on && Rlv.CheckIm(to, false) is not null) return;
        // The session ID is the XOR of both agent IDs, so each side of a conversation arrives at
        // the same one.
        Client.Self.InstantMessage(Client.Self.Name, to, "typing", AgentId ^ to, on ? InstantMessageDialog.StartTyping : InstantMessageDialog.StopTyping, InstantMessageOnline.Online, Client.Self.SimPosition, UUID.Zero, []);
    }

    /// <summary>Tell those nearby that we started or stopped typing: an empty chat of the typing
    /// kind, which is the official viewer's own way, along with the typing animation.</summary>
    public void SendLocalTyping(bool on)
    {
        // As with IMs, only the start is held back by RLV chat restrictions; a stop always goes
        // out.
        if (!Online || (on && (Rlv.Has("sendchat") || Rlv.Has("chatnormal")))) return;
        Client.Self.Chat("", 0, (ChatType)(on ? ChatType.StartTyping : ChatType.StopTyping), true);
        if (on) Client.Self.AnimationStart(Animations.TYPE, false); else Client.Self.AnimationStop(Animations.TYPE, false);
    }

    public bool Walking => _walk is not null;

    /// <summary>Stop the walk under way; false when there was none.</summary>
    public bool StopWalking()
    {
        if (Interlocked.Exchange(ref _walk, null) is not { } w) return false;
        w.Cancel();
        return true;
    }

    /// <summary>
    /// Walk to a point in this region by holding the forward key while facing it, and let the
    /// server's physics and collision do the walking. One walk at a time; a new one stops the last.
    /// Z is left to the ground. Stops within <paramref name="stopAt"/> of the target (measured flat),
    /// on a cancel, when the distance hasn't shrunk for a while (something's in the way), on sitting
    /// down or logging out, or when it takes too long.
    /// </summary>
    public async Task<WalkResult> WalkToAsync(Vector3 target, double stopAt, CancellationToken ct = default)
    {
        if (!Online) return new(false, 0, 0, "not online");
        if (Sitting) return new(false, 0, 0, "sitting (stand up first)");
        // Region coordinates run from 0 to 256 on each axis; anything outside lies in another
        // region and can't be walked to by holding a key here.
        if (target.X < 0 || target.X > 256 || target.Y < 0 || target.Y > 256)
            return new(false, 0, 0, "that isn't in this region (0 to 256 each way)");
        var mine = new CancellationTokenSource();
        // Swapping in this walk's own source first and then cancelling whatever was there means
        // two walks never hold the forward key at once; the older loop sees its token fire and
        // lets go in its finally.
        Interlocked.Exchange(ref _walk, mine)?.Cancel();    // a second hand for the key: last one wins
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, mine.Token);
        var start = Position;
        var best = Dist(start, target);
        var lastProgress = DateTime.UtcNow;
        // The time allowed grows with the flat distance at start and is capped at two minutes: 30
        // m gives 10 + 30 / 1.5 = 30 s, while anything from 165 m on gets the full 120 s.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Min(120, 10 + best / 1.5));
        var mv = Client.Self.Movement;
        string? why = null;
        try
        {
            for (; ;)
            {
                var pos = Position;
                var d = Dist(pos, target);
                // Reaching the target is checked before cancellation, so a walk that arrives on
                // the same pass it is stopped still reports success.
                if (d <= stopAt) break;
                if (both.IsCancellationRequested) { why = ct.IsCancellationRequested ? "canceled" : "stopped (/walk stop, or another walk)"; break; }
                if (!Online) { why = "logged out"; break; }
                if (Sitting) { why = "sat down"; break; }
                // Only a gain of more than 0.2 m counts as progress, so jitter in the reported
                // position doesn't keep resetting the stall timer while the avatar is stuck
                // against something.
                if (d < best - 0.2) { best = d; lastProgress = DateTime.UtcNow; }
                else if (DateTime.UtcNow - lastProgress > NoProgress) { why = "something's in the way"; break; }
                if (DateTime.UtcNow > until) { why = "it was taking too long"; break; }
                mv.TurnToward(new Vector3(target.X, target.Y, pos.Z), false);    // face it flat: Z follows the height, not the pitch
                mv.AtPos = true;
                mv.SendUpdate(false);
                // A cancel during the wait only cuts the wait short; the next pass sees the token
                // and sets why before leaving, so the exception is swallowed here.
                try { await Task.Delay(150, both.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
        finally
        {
            // The forward key is released on every way out, including an exception, so the avatar
            // never keeps walking after the loop has gone.
            mv.AtPos = false;
            if (Online) mv.SendUpdate(true);     // let go of any turn and stand still
            // Only our own tokensource comes out, and only while it's still the one held:
            Interlocked.CompareExchange(ref _walk, null, mine);
            mine.Dispose();
        }
        var end = Position;
        var res = Dist(end, target);
        return new(why is null, res, Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y)), why);
    }

    /// <summary>Text with Windows line ends made plain and trailing blanks cut.</summary>
    internal static string Tidy(string s) => s.Replace("\r\n", "\n").TrimEnd();

    /// <summary>One of a parcel's land lists as last received: empty when others have come for this
    /// parcel but not this one, null when none have come for it yet.</summary>
    IReadOnlyList<LandEntry>? LandListAt(uint which, int parcel)
    {
        // Lists held for a different parcel are treated as not received yet. For this parcel, an
        // empty list means others arrived but this one didn't.
        if (_landListsFor != parcel || !_landLists.TryGetValue(which, out var d)) return _landListsFor == parcel && _landLists.Count > 0 ? [] : null;
        return d.Values.ToList();
    }

    /// <summary>
    /// Distance here is flat, in X and Y only, because Z is left to the ground; a target set at the
    /// wrong height would otherwise never come within stopAt.
    /// </summary>
    static double Dist(Vector3 a, Vector3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>An offer <see cref="ExpectOffer"/> waits for, and the task its accepted id ends.</summary>
    private sealed partial record ExpectedOffer(UUID From, string Name, bool IsFolder, UUID Folder, TaskCompletionSource<UUID> Accepted);
}
