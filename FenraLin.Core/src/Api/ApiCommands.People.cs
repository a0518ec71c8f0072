/*
 * Handles API commands about people: sending group chat, polling the host's event log, finding
 * people, listing nearby avatars and friends, and reading or changing the agent's own profile and
 * picks. Each command takes an ApiContext and ApiArgs, reads its arguments, calls the session and
 * returns a JsonObject, and any failure is thrown as an ApiError. Most commands first await
 * ctx.OnlineAsync for a host, but Events and RadarBorders do not. Events keeps no state between
 * calls; the caller's cursor and run id let it resume a stream. Profile edits fetch the current
 * profile first and keep every field the caller leaves out.
 */
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    /// <summary>
    /// Resolves the group argument to an id and name, opens that group's conversation, sends the
    /// text and returns the conversation key so the caller can follow replies.
    /// </summary>
    static async Task<JsonObject> SendGroup(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var text = a.Need("text");
        var (group, name) = await GroupAsync(h, a.Need("group"));
        var c = h.Chat.Group(group, name);
        // A non-null result is the reason the grid refused the message, and null means it was
        // sent.
        var reason = await h.Chat.SendPlainAsync(c, text, 0, ChatType.Normal);
        if (reason is not null) throw new ApiError(reason);
        return new JsonObject { ["said"] = $"Sent to {name}: {text}", ["conversation"] = c.Key };
    }

    static async Task<JsonObject> Events(ApiContext ctx, ApiArgs a)
    {
        var after = a.Int("after") ?? 0;
        // The wait is in seconds and clamped to 0–50, so a wait of 120 becomes 50 and a negative
        // one becomes 0.
        var wait = Math.Clamp(a.Num("wait") ?? 0, 0, 50);
        const int Cap = 1000;
        var max = a.Max(100, Cap);
        HashSet<string>? types = null;
        var raw = a.Str("types");
        // Types are comma-separated, trimmed and matched without regard to case, and an empty
        // string means no filter.
        if (raw is { Length: > 0 })
            types = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every named type must be one of EventTypes; otherwise the error lists both the unknown
        // names and the valid ones.
        var unknown = types?.Where(x => !EventTypes.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
        if (unknown is { Count: > 0 })
            throw new ApiError($"No event type {string.Join(", ", unknown.Select(x => $"\"{x}\""))}. "
                               + $"The types: {string.Join(", ", EventTypes)}.");
        var log = ctx.Events;
        // A cursor past the end of the log, or from another run, belongs to a
        // different stream, so reading starts again from the beginning.
        var restarted = after > log.Last
                        || (a.Str("run") is { Length: > 0 } r && r != EventLog.Run);
        if (restarted) after = 0;
        // With a wait of 0 the deadline has already passed by the time the loop checks it, so
        // there is a single non-blocking read.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(wait);
        var found = new List<HostEvent>();
        var cursor = after;
        // Each pass reads up to 1000 events after the cursor, blocking while time remains. When
        // none of them match the filter, it keeps scanning from the last one read until something
        // matches or the deadline passes. An empty read ends the loop.
        for (;;)
        {
            var left = deadline - DateTime.UtcNow;
            var got = left > TimeSpan.Zero
                ? await log.WaitAfterAsync(cursor, left, max: 1000, ctx.Ct)
                : log.After(cursor, max: 1000);
            if (got.Count == 0) break;
            cursor = got[^1].Seq;   // the scan ends where the events do, not where the matches do
            found.AddRange(types is null ? got : got.Where(e => types.Contains(e.Type)));
            if (found.Count > 0 || left <= TimeSpan.Zero) break;
        }
        if (found.Count > max)
        {
            // These are the first of the new ones, so what comes next is what
            // followed them, and a poll loop reads the page and asks again from there.
            found = found.Take(max).ToList();
            // If 250 events matched and max is 100, next_after becomes the seq of the 100th, so
            // the next poll returns the other 150.
            cursor = found[^1].Seq;
        }
        // This is the seq of the oldest event still in the log, or 0 when the log is empty. With
        // after 40 and first 55, events 41–54 were dropped, so missed is true.
        var first = log.After(0, 1).FirstOrDefault()?.Seq ?? 0;
        ProgramReading(ctx.Host, ctx.Grant, found);
        return new JsonObject
        {
            ["events"] = new JsonArray(found.Select(e => (JsonNode)e.ToJson()).ToArray()),
            // Where to ask from next.
            ["next_after"] = cursor,
            ["missed"] = after > 0 && first > after + 1,   // the ring wrapped between two polls
            ["restarted"] = restarted ? true : null,        // the cursor was from another run: the stream is from the start again
            ["run"] = EventLog.Run,                         // send back with "after", and "restarted" says when they stop matching
            ["online"] = ctx.Host is not null,
        };
    }

    /// <summary>
    /// Merges a name lookup with up to three directory pages, removes duplicate ids, and ranks
    /// exact matches before prefix matches before the rest.
    /// </summary>
    static async Task<JsonObject> FindPerson(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var typed = a.Need("name").Trim();
        var max = a.Max(100, cap: 300);

        // Dots become spaces, so "jane.doe" is looked up as "jane doe", and a bare "jane" becomes
        // "jane Resident".
        var words = typed.Replace('.', ' ');
        // The lookup asks for a "First Last", and a bare word finds nothing, so widen it.
        var query = words.Contains(' ') ? words : words + " Resident";
        var found = (await h.Session.FindPeopleAsync(query, CancellationToken.None))
            .Select(kv => (Id: kv.Key, Name: kv.Value)).ToList();
        var more = false;
        // Up to three pages of 100 from the directory, more as long as one comes back full.
        for (var page = 0; page < 3 && found.Count < max + 1; page++)
        {
            // The directory is searched with the trimmed text as typed, dots kept, at offset 0,
            // 100 or 200.
            var hits = await h.Session.SearchDirectoryAsync(DirKind.People, typed, ctx.Ct, page * 100);
            found.AddRange(hits.Select(d => (d.Id, d.Name)));
            more = hits.Count >= 100;
            if (!more) break;
        }
        // DistinctBy keeps the first entry for each id. For "jane doe", "Jane Doe" ranks 0, "Jane
        // Doeling" ranks 1 and "Mary Jane" ranks 2, and names within each rank are sorted
        // alphabetically.
        var people = found.DistinctBy(p => p.Id)
            .OrderBy(p => p.Name.Equals(words, StringComparison.OrdinalIgnoreCase) ? 0
                : p.Name.StartsWith(words, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // "more" is true when the list holds more than max or the last directory page came back
        // full, and null rather than false otherwise.
        return new JsonObject
        {
            ["people"] = new JsonArray(people.Take(max).Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id.ToString(), ["name"] = p.Name, ["display"] = h.Session.Shown(p.Id, p.Name),
            }).ToArray()),
            ["more"] = (people.Count > max || more) ? true : null,
        };
    }

    /// <summary>
    /// Lists avatars the session currently sees, holding back what the RLV restrictions hide.
    /// </summary>
    static async Task<JsonObject> Nearby(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var s = h.Session;
        // This RLV restriction refuses the whole command, not just parts of the reply.
        if (s.Rlv.HidesNearby)
            throw new ApiError("Seeing who's nearby is blocked by RLV.");
        var hideNames = s.Rlv.HidesNames;
        var near = s.NearbyAvatars();
        var unknown = near.Where(n => s.KnownName(n.Id) is null).Select(n => n.Id).ToList();
        // Names are fetched only for avatars not yet known, and not at all when names will be
        // hidden.
        if (!hideNames && unknown.Count > 0) await s.NamesAsync(unknown);
        return new JsonObject
        {
            ["region"] = s.Rlv.HidesLocation ? null : s.RegionName,
            ["borders"] = SlSession.RadarBorders,
            ["neighbor_regions"] = SlSession.RadarBorders && !s.Rlv.HidesLocation
                ? new JsonArray(s.NeighborRegions().Select(r => (JsonNode?)JsonValue.Create(r)).ToArray())
                : null,
            ["people"] = new JsonArray(near.Select(n =>
            {
                // When names are hidden, the id and display name are left null too, so no entry
                // can be traced to a person.
                JsonObject o = new()
                {
                    ["id"] = hideNames ? null : n.Id.ToString(),
                    ["name"] = hideNames ? "(hidden by RLV)" : s.KnownName(n.Id),
                    ["display"] = hideNames ? null : s.Shown(n.Id, s.KnownName(n.Id) ?? ""),
                };
                o["distance"] = Math.Round(n.Distance, 1);
                o["height_known"] = n.HeightKnown;
                // The reach value is lowercased, and a reach of "region" is reported as "no" in
                // hears.
                var how = n.Reach.ToString().ToLowerInvariant();
                o["hears"] = how == "region" ? "no" : how;
                // An avatar's region is given only when it has one and the location isn't hidden.
                o["region"] = n.Region is { } r && !s.Rlv.HidesLocation ? r : null;
                return (JsonNode)o;
            }).ToArray()),
        };
    }

    /// <summary>
    /// With "on" given, sends "borders on" or "borders off" through ChatHub.Radar and reports the
    /// setting afterwards along with the reply. Without it, only reads the setting. No online host
    /// is needed.
    /// </summary>
    static Task<JsonObject> RadarBorders(ApiContext ctx, ApiArgs a)
    {
        if (a.Bool("on") is { } on)
        {
            var said = ChatHub.Radar(on ? "borders on" : "borders off");
            return Task.FromResult(new JsonObject { ["on"] = SlSession.RadarBorders, ["said"] = said });
        }
        return Task.FromResult(new JsonObject { ["on"] = SlSession.RadarBorders });
    }

    /// <summary>
    /// Online friends come first, then names sorted without regard to case. An empty friend name
    /// falls back to the session's known name.
    /// </summary>
    static async Task<JsonObject> Friends(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var s = h.Session;
        return new JsonObject
        {
            ["friends"] = new JsonArray(s.Friends.OrderByDescending(f => f.IsOnline)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => (JsonNode)new JsonObject
                {
                    ["id"] = f.UUID.ToString(), ["name"] = f.Name is { Length: > 0 } nm ? nm : s.KnownName(f.UUID),
                    ["display"] = s.Shown(f.UUID, f.Name ?? ""),
                    ["online"] = f.IsOnline,
                }).ToArray()),
        };
    }

    // ---- profiles -------------------------------------------------------

    static async Task<JsonObject> Profile(ApiContext ctx, ApiArgs a)
    {
        // The "who" argument is resolved to an avatar id, and the grid's profile for it is
        // fetched. A null result becomes an error.
        var h = await ctx.OnlineAsync();
        var who = (await PersonAsync(h, a.Need("who"))).Id;
        var p = await h.Session.ProfileAsync(who, CancellationToken.None)
                ?? throw new ApiError("The grid didn't send the profile.");
        return new JsonObject
        {
            ["id"] = p.Id.ToString(), ["name"] = p.Name, ["display"] = h.Session.Shown(p.Id, p.Name),
            ["born"] = p.BornOn, ["partner"] = p.Partner,
            ["about"] = p.About, ["first_life"] = p.FirstLife,
            ["image"] = p.Image == UUID.Zero ? null : p.Image.ToString(),
            ["first_life_image"] = p.FirstLifeImage == UUID.Zero ? null : p.FirstLifeImage.ToString(),
            ["interests"] = new JsonObject
            {
                ["want_to"] = new JsonArray(ProfileInterests.Named(p.Interests.WantTo, ProfileInterests.WantToNames)
                    .Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
                ["want_to_text"] = p.Interests.WantToText,
                ["skills"] = new JsonArray(ProfileInterests.Named(p.Interests.Skills, ProfileInterests.SkillNames)
                    .Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
                ["skills_text"] = p.Interests.SkillsText,
                ["languages"] = p.Interests.Languages,
            },
            ["groups"] = new JsonArray(p.Groups.Select(g => (JsonNode?)JsonValue.Create(g)).ToArray()),
            ["picks"] = new JsonArray(p.Picks.Select(k => (JsonNode?)JsonValue.Create(k.Name)).ToArray()),
        };
    }

    /// <summary>
    /// Finds one of the agent's own picks by id string or by name, ignoring case.
    /// </summary>
    static async Task<(UUID Id, string Name)> OwnPickAsync(AvatarHost h, string what)
    {
        var p = await h.Session.ProfileAsync(h.Session.AgentId, CancellationToken.None)
                ?? throw new ApiError("The grid didn't send the profile.");
        var pick = p.Picks.FirstOrDefault(k =>
            k.Id.ToString() == what || k.Name.Equals(what, StringComparison.OrdinalIgnoreCase));
        // A pick is a value tuple, so when nothing matches FirstOrDefault yields a zero id, and
        // the error then lists the pick names or "none".
        if (pick.Id == UUID.Zero)
            throw new ApiError($"No pick \"{what}\". The picks: {(p.Picks.Count > 0 ? string.Join(", ", p.Picks.Select(k => k.Name)) : "none")}.");
        return pick;
    }

    /// <summary>
    /// The picture behind the texture or snapshot the argument names in the
    /// inventory, zero for an empty value or "none", and null when the
    /// argument isn't given.
    /// </summary>
    static UUID? PictureArg(AvatarHost h, ApiArgs a, string arg)
    {
        var s = a.Str(arg);
        if (s is null) return null;
        // A blank value or "none" gives UUID.Zero, which clears the picture.
        if (s.Trim().Length == 0 || s.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return UUID.Zero;
        var m = h.Model() ?? throw new ApiError("The inventory isn't loaded yet.");
        // The inventory model stays locked while the entry is looked up and read.
        lock (m)
        {
            // The path must name an item, not a folder, of type texture or snapshot.
            if (EntryAt(m, s, foldersOnly: false) is not InvItem { Type: "texture" or "snapshot" } it)
                throw new ApiError(arg + ": \"" + s + "\" isn't a texture or snapshot.");
            if (it.AssetId == UUID.Zero)
                throw new ApiError(arg + ": the grid only gives out the picture behind full-permission textures, and \"" + it.Name + "\" isn't one.");
            return it.AssetId;
        }
    }

    /// <summary>
    /// The pick is looked up in the agent's own profile first, so an unknown pick is rejected and
    /// the deleted pick can be named.
    /// </summary>
    static async Task<JsonObject> DeletePick(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var (id, name) = await OwnPickAsync(h, a.Need("pick"));
        var err = await h.Session.DeletePickAsync(id, ctx.Ct);
        if (err is not null) throw new ApiError("Pick: " + err + ".");
        return new JsonObject { ["said"] = "Deleted the pick \"" + name + "\"." };
    }

    /// <summary>
    /// Starts from the profile as the grid sent it and replaces only the fields given. Interests
    /// pass through Pick together with the name list and the current value.
    /// </summary>
    static async Task<JsonObject> UpdateProfile(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var s = h.Session;
        var cur = await s.ProfileAsync(s.AgentId, CancellationToken.None) ?? throw new ApiError("The grid didn't send the profile to change.");
        var i0 = cur.Interests;
        var edit = new ProfileEdit(
            a.Str("about") ?? cur.About,
            a.Str("first_life") ?? cur.FirstLife,
            PictureArg(h, a, "image") ?? cur.Image, PictureArg(h, a, "first_life_image") ?? cur.FirstLifeImage,
            a.Bool("in_search") ?? cur.InSearch,
            new ProfileInterests(
                Pick(a.Str("want_to"), ProfileInterests.WantToNames, i0.WantTo),
                a.Str("want_to_text") ?? i0.WantToText,
                Pick(a.Str("skills"), ProfileInterests.SkillNames, i0.Skills),
                a.Str("skills_text") ?? i0.SkillsText,
                a.Str("languages") ?? i0.Languages));
        // A non-null result is the grid's reason for refusing, and it is returned in the error
        // message.
        var err = await s.UpdateProfileAsync(edit, ctx.Ct);
        if (err is not null) throw new ApiError("Profile: " + err + ".");
        return new JsonObject { ["said"] = "Profile saved, and read back as saved." };
    }
}
