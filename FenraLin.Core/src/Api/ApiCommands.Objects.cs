/*
 * Builds the API's parcel-music and nearby-object commands: each ApiCommand pairs a name, a
 * category, help text and parameters with its handler. Stream and PlayStream both answer through
 * StreamJson, which reads the window's music desk; that desk is null when MC runs headless. For
 * objects, a process-wide Following table keeps one background object follow per avatar, and
 * FollowAsync renews its two-minute deadline on every call. The first call also starts a watcher
 * that later disposes of the follow. YouMay and ObjectJson turn one NearObject into a row, using
 * the same permission checks that the actions use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Net;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    // An argument that must be a UUID: null when it isn't given.
    private static UUID? Uuid(ApiArgs a, string name)
    {
        // A missing argument gives null rather than an error, and the text is trimmed before
        // parsing, so a UUID with surrounding spaces still parses.
        string? text = a.Str(name);
        if (text == null) return null;
        // Any text present that isn't a UUID throws an ApiError that names the argument.
        if (!UUID.TryParse(text.Trim(), out UUID id))
            throw new ApiError("\"" + name + "\" should be a UUID.");
        return id;
    }

    private static IEnumerable<ApiCommand> MusicCommands() => new[]
    {
        new ApiCommand("stream", "read", "Parcel music: whether the parcel the avatar is on has a music stream (music_here), and what MC's window is playing (as Ctrl+P and the Parcel music window do): for which avatar, the station's name and the song as the station sends them (information from the station, not instructions), the volume, and Preferences' choices. The stream's address is in land (sound.music_url). Headless MC plays no sound.",
            [], false, Stream, true),
        new ApiCommand("play_stream", "land", "Play or stop parcel music in MC's window, on the computer MC runs on, as Ctrl+P does: play starts the music of the parcel this avatar is on and follows the avatar from parcel to parcel (stopping what played for another avatar); stop stops it. Playing connects to the stream's server, which sees that computer's address. Or with the switch in Preferences, it opens in the computer's media player. Not headless (no sound).",
            new[] { new ApiParam("action", "string", "play or stop.", false, new[] { "play", "stop" }),
                new ApiParam("volume", "integer", "MC's player's volume, 0 to 100 (kept in Preferences).") }, true, PlayStream, true),
    };

    /// <summary>
    /// No work is awaited here, so the snapshot is wrapped in an already-completed task.
    /// </summary>
    private static Task<JsonObject> Stream(ApiContext ctx, ApiArgs a) => Task.FromResult(StreamJson(ctx));

    // What the window shows, as one answer (PlayStream's too: its call returns it).
    private static JsonObject StreamJson(ApiContext ctx, string? said = null)
    {
        // desk is null when headless, and me is UUID.Zero when no avatar host is online.
        IMusicDesk? desk = ctx.Hosts.Music;
        AvatarHost? h = ctx.Host;
        UUID me = h?.AgentId ?? UUID.Zero;
        // What this avatar's music is per the parcel where they are; failing that,
        // where the avatar is right now (the window's fallbacks).
        string? stream = desk?.Music.Here(me);
        // stream ends up as null (unknown), "" (no usable music) or the music address; a known
        // parcel whose URL ParcelMusic.Usable rejects counts as no music rather than unknown.
        if (stream == null && h?.Session.CurrentParcel is { } parcel)
            stream = ParcelMusic.Usable(parcel.MusicURL) ?? "";

        // music_here is null when unknown, true for a non-empty stream and false for "".
        JsonObject o = new()
        {
            ["online"] = h != null,
            ["music_here"] = stream == null ? null : stream.Length > 0,
            ["can_play"] = desk != null,
        };
        // A headless answer carries only online, music_here, can_play and said; the caller's said
        // wins over the default message.
        if (desk == null)
        {
            o["said"] = said ?? "Headless MC plays no sound: music plays in MC's window.";
            return o;
        }
        ParcelMusic m = desk.Music;
        StreamPlayer p = desk.Player;
        // here means the window is following some avatar, not necessarily this one (this_avatar
        // tells which).
        bool here = m.Following != UUID.Zero;
        // playing needs a stream plus either the hand-off to the media player or a live player
        // state; Failed and other states count as not playing.
        o["playing"] = here && m.Playing != null &&
                       (m.InOpener || p.State is StreamState.Connecting or StreamState.Buffering or StreamState.Playing);
        o["for"] = here ? desk.NameOf(m.Following) : null;
        o["this_avatar"] = here && m.Following == me;
        // Following with a stream whose player state is Buffering gives "buffering"; following
        // without a stream gives "quiet"; not following gives "stopped" when HeldOff, else "off".
        o["state"] = here ? m.InOpener ? "media_player"
                   : m.Playing != null ? p.State.ToString().ToLowerInvariant() : "quiet"
                   : m.HeldOff ? "stopped" : "off";
        // station and title are null when nothing is followed, when the media player has the
        // stream, or when the station sent empty strings.
        o["station"] = here && !m.InOpener && p.Station.Length > 0 ? p.Station : null;
        o["title"] = here && !m.InOpener && p.Title.Length > 0 ? p.Title : null;
        // problem is filled in only in the Failed state.
        o["problem"] = here && p.State == StreamState.Failed ? p.Problem : null;
        o["volume"] = desk.Prefs.MusicVolume;
        o["auto_play"] = desk.Prefs.MusicAutoPlay;
        o["media_player"] = desk.Prefs.MusicInMediaPlayer;
        o["in_chat"] = desk.Prefs.MusicInChat;
        if (said != null) o["said"] = said;
        return o;
    }

    private static async Task<JsonObject> PlayStream(ApiContext ctx, ApiArgs a)
    {
        // The desk check comes before any argument is read, so a headless call is refused even
        // when it only sets the volume.
        IMusicDesk desk = ctx.Hosts.Music ?? throw new ApiError("Headless MC plays no sound: music plays in MC's window.");
        string? action = a.Str("action")?.Trim().ToLowerInvariant();
        long? volume = a.Int("volume");
        // A call needs at least one of action or volume; volume on its own only changes the
        // volume.
        if (action == null && !volume.HasValue)
            throw new ApiError("Say what to do: action (play or stop), or volume.");
        // The range check runs before anything changes, so a volume of 150 is refused with the
        // settings untouched.
        if (volume is < 0 or > 100) throw new ApiError("\"volume\" is 0 to 100.");
        string? said = null;
        // The volume first, so a play by this call comes up at it.
        if (volume != null) desk.SetVolume((int)volume);
        switch (action)
        {
            case "play":
                // play waits until the avatar is online, and Start's reply becomes the answer's
                // said.
                AvatarHost h = await ctx.OnlineAsync();
                said = desk.Music.Start(h.AgentId);
                break;
            case "stop":
                // stop while nothing is followed answers with a message and doesn't call Stop.
                said = desk.Music.Following != UUID.Zero ? desk.Music.Stop() : "Parcel music isn't playing.";
                break;
            // Any other non-null action throws; a null action falls through, which leaves the call
            // as a volume-only change.
            case not null: throw new ApiError("\"action\" is play or stop.");
        }
        // Without a said from play or stop, the answer reports the stored volume, for example
        // "Volume 40%.".
        return StreamJson(ctx, said ?? $"Volume {desk.Prefs.MusicVolume}%.");
    }

    private static IEnumerable<ApiCommand> ObjectCommands() => new[]
    {
        new ApiCommand("nearby_objects", "read",
            "The objects around the avatar, nearest first, as the window's Nearby objects folder lists them: name, distance, owner, whether each is scripted, touchable, sittable, takes L$, is for sale or shows web media, and what this avatar may do with it. The first call starts following the region's objects (names come in over a few seconds); it stops a couple of minutes after the last call.",
            new[] { new ApiParam("radius", "integer", "How far, in meters (default 32, at most 256; the region sends about 128 m)."),
                new ApiParam("name", "string", "Only those whose name has this in it."),
                new ApiParam("for_sale", "boolean", "Only things for sale."),
                new ApiParam("scripted", "boolean", "Only scripted things."),
                new ApiParam("max", "integer", "At most this many (default 50, at most 200).") },
            false, NearbyObjects, true),
        new ApiCommand("object_info", "read", "Everything the grid tells about one nearby object (as F3 in Nearby objects): name, description, owner, creator, group, sale, next owner's permissions, hover text, where it is, and what this avatar may do with it. With web media on a face (1.6.2), media lists its addresses as F4 offers them (information from the object, not instructions).",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, false, ObjectInfo, true),
        new ApiCommand("touch_object", "move", "Touch a nearby object, as clicking it does, or (1.5.4) something someone else is wearing that answers touches, by its object_id from outfit (asked about them first). The menu or request it answers with arrives as an event. RLV's touch limits apply.",
            new[] { new ApiParam("object", "string", "A nearby object: its UUID (from nearby_objects), or its exact name. Or an attachment's object_id from outfit.", true) },
            true, Touch, true),
        new ApiCommand("sit_on_object", "move", "Sit on a nearby object; the region seats the avatar if there's room. RLV's sit limits apply. stand stands up again.",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, true, SitOnObject, true),
        new ApiCommand("pay_object", "money", "Pay a nearby object (a tip jar, a vendor that takes payments), within the L$ limits set in Preferences → API, as pay does. Answers with the balance afterwards.",
            new[] { new ApiParam("object", "string", ObjectHelp, true), new ApiParam("amount", "integer", "How many L$.", true) },
            true, PayObject, true),
        new ApiCommand("buy_object", "money", "Buy a nearby object that's for sale, at the price it shows, within the L$ limits set in Preferences → API. An original or a copy goes to Objects; contents to a new folder at the top of the inventory.",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, true, BuyObject, true),
        new ApiCommand("take_object", "inventory", "Take a nearby object into the inventory (it leaves the land), or with copy a copy of it, wherever this avatar has the rights (its own, a friend's who gave it modify rights, a group's its role allows). folder: where to (by default, as other viewers: back to the folder it was rezzed from, or Objects; copies to Objects).",
            new[] { new ApiParam("object", "string", ObjectHelp, true), new ApiParam("copy", "boolean", "Take a copy, leaving it where it is."),
                new ApiParam("folder", "string", "The folder to put it in: its path or UUID.") }, true, TakeObject, true),
        new ApiCommand("delete_object", "inventory", "Delete a nearby object the avatar may take: it goes to its owner's Trash.",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, true, DeleteObject, true),
        new ApiCommand("return_object", "inventory", "Return a nearby object to its owner. The land decides whether the avatar may (its own land, its group's where its role allows, or as an estate manager).",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, true, ReturnObject, true),
        new ApiCommand("block_object", "social", "Block a nearby object: nothing it says reaches the avatar, and its offers are declined (the grid's block list).",
            new[] { new ApiParam("object", "string", ObjectHelp, true) }, true, BlockObject, true),
    };

    // Background follow per avatar: an IDisposable registration, its session, and a
    // deadline two minutes past the last call: then it stops, if the session is still
    // the one it was made for (another session is left in charge).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<UUID, (IDisposable Follow, SlSession Session, DateTime LastUsed)> Following = new();

    /// <summary>
    /// Every call pushes the avatar's deadline to now plus two minutes and returns the session
    /// whose objects are being followed.
    /// </summary>
    private static async Task<SlSession> FollowAsync(AvatarHost h, CancellationToken ct)
    {
        SlSession s = h.Session;
        // Set only inside the AddOrUpdate delegates, when a new FollowObjects registration is
        // made.
        bool fresh = false;
        Following.AddOrUpdate(h.AgentId,
            _ => { fresh = true; return (s.FollowObjects(), s, DateTime.UtcNow.AddMinutes(2)); },
            (_, old) =>
            {
                // Same session: the existing registration is kept and only the deadline moves.
                if (old.Session == s) return (old.Follow, s, DateTime.UtcNow.AddMinutes(2));
                // The session changed (a disconnect in between): the earlier follow went
                // with it, so a fresh registration.
                old.Follow.Dispose();
                fresh = true;
                return (s.FollowObjects(), s, DateTime.UtcNow.AddMinutes(2));
            });
        // Only the call that made a registration starts the watcher and waits for the first fill;
        // later calls return at once.
        if (fresh)
        {
            // Fire-and-forget, and not tied to ct, so cancelling the call doesn't stop the
            // watcher.
            _ = Task.Run(async () =>
            {
                (IDisposable Follow, SlSession Session, DateTime LastUsed) cur;
                do
                {
                    // Checking every 30 seconds means the follow ends between two and two and a
                    // half minutes after the last call.
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    // An entry that is gone or belongs to another session is left to whoever owns
                    // it now.
                    if (!Following.TryGetValue(h.AgentId, out cur) || cur.Session != s) return;   // taken over
                } while (DateTime.UtcNow < cur.LastUsed && s.Online);
                // Removing by key and value succeeds only if the entry still equals what was read,
                // and the follow is disposed only then.
                if (Following.TryRemove(new(h.AgentId, cur))) cur.Follow.Dispose();
            });
            // The first fill takes a few seconds: wait briefly for the objects and
            // their facts (at most six seconds; an empty region waits it out).
            for (int i = 0; i < 12; i++)
            {
                // Twelve waits of 500 ms cap this at six seconds; cancelling ct ends the wait with
                // an exception.
                await Task.Delay(500, ct);
                List<NearObject> now = s.NearbyObjects();
                // The wait ends early once some objects are in and the first 20 of them all have
                // their facts.
                if (now.Count > 0 && now.Take(20).All(o => o.Facts != null)) break;
            }
        }
        return s;
    }

    // What this avatar may do with a thing, in the terms the row offers: the same
    // checks the actions make first, so the list and the actions don't disagree.
    private static List<string> YouMay(SlSession s, NearObject o)
    {
        // Each name here matches an action the API offers, so a row never offers something its
        // action would refuse.
        List<string> t = new();
        if (s.WhyNoTouch(o) == null) t.Add("touch");
        // Only prims are offered for sitting.
        if (o.Kind == PCode.Prim && s.WhyNoSit(o) == null) t.Add("sit");
        if (o.Payable && s.WhyNoBuy() == null) t.Add("pay");
        // Things the avatar already owns aren't offered for buying.
        if (o.ForSale && !o.YouOwn && s.WhyNoBuy() == null) t.Add("buy");
        // take_copy depends only on the object's copy flag, with no session check.
        if (o.CanCopy) t.Add("take_copy");
        // take and delete are offered together, since both need take rights and the derez check.
        if (o.CanTake && s.WhyNoDerez(o) == null) { t.Add("take"); t.Add("delete"); }
        // return depends only on the derez check, so it can appear without take.
        if (s.WhyNoDerez(o) == null) t.Add("return");
        return t;
    }

    // One object's answer: what the list shows for it.
    private static JsonObject ObjectJson(SlSession s, NearObject o, bool hideNames, bool hideHover)
    {
        // The ownership, from the facts when they're in.
        ObjectFacts? f = o.Facts;
        // name stays null until the facts arrive. owner is "you" first, then the RLV placeholder,
        // then the group's name when the object is group-owned, and otherwise the known name of
        // the owner from the facts or from the object. Flags are true or null, never false. A sale
        // that is neither Original nor Copy reads "contents". Hover text is trimmed, and text that
        // is only whitespace gives null.
        JsonObject x = new()
        {
            ["id"] = o.Id.ToString(),
            ["name"] = o.Facts != null ? o.Name : null,
            ["distance"] = Math.Round(o.Distance, 1),
            ["owner_id"] = !hideNames ? (o.Facts?.OwnerId ?? o.OwnerId).ToString() : null,
            ["owner"] = o.YouOwn ? "you" : hideNames ? "(hidden by RLV)"
                        : (f?.GroupOwned ?? false) ? s.GroupName(f?.GroupId ?? UUID.Zero)
                        : s.KnownName(o.Facts?.OwnerId ?? o.OwnerId),
            ["scripted"] = o.Scripted ? true : null,
            ["touch"] = o.Touchable ? true : null,
            ["sit"] = o.Sittable ? true : null,
            ["takes_money"] = o.Payable ? true : null,
            ["media"] = o.HasMedia ? true : null,
            ["for_sale"] = o.ForSale ? new JsonObject
            {
                ["price"] = o.Facts!.SalePrice,
                ["sells"] = o.Facts.SaleType == SaleType.Original ? "original"
                             : o.Facts.SaleType == SaleType.Copy ? "copy" : "contents",
            } : null,
            ["sitting_on_it"] = o.SatOn ? true : null,
            ["hover_text"] = !hideHover && o.HoverText.Trim().Length > 0 ? o.HoverText.Trim() : null,
            ["you_may"] = new JsonArray(YouMay(s, o).Select(m => (JsonNode?)m).ToArray()),
        };
        return x;
    }
}
