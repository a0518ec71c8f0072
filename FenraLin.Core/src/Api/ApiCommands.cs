using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Net;

namespace FenraLin.Api;

/// <summary>
/// The commands the API offers.
/// </summary>
public static partial class ApiCommands
{
    /// <summary>
    /// set_script_running: set a script in an object's contents running, or stop it.
    /// </summary>
    static async Task<JsonObject> SetScriptRunning(ApiContext ctx, ApiArgs a)
    {
        // The first value from BoxArgAsync isn't needed here.
        var (_, s,o) = await BoxArgAsync(ctx, a);
        var s1 = Inside(await ContentsOfAsync(s, o, ctx.Ct), o, a.Need("script"));
        // running is required. A missing or non-boolean value is refused rather than defaulting.
        var want = a.Bool("running") ?? throw new ApiError("running: true or false.");
        // A non-null result is the reason it failed, and it is put into the error.
        if (s.SetScriptRunning(o, s1, want) is { } e)
            throw new ApiError($"Can't {(want ? "set it running" : "stop it")}: {e}.");
        return new JsonObject
        {
            ["said"] = $"{(want ? "Setting" : "Stopping")} {s1.Item.Name} in {o.Name}{(want ? " running" : "")}.",
        };
    }

    /// <summary>
    /// object_contents: what's inside a nearby object, each item with its type and, for scripts, whether it runs.
    /// </summary>
    static async Task<JsonObject> ObjectContents(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await BoxArgAsync(ctx, a);
        var items = await ContentsOfAsync(s, o, ctx.Ct);
        return new JsonObject
        {
            ["object"] = o.Name,
            ["id"] = o.Id.ToString(),
            ["contents"] = new JsonArray(items.Select(c => (JsonNode)new JsonObject
            {
                ["name"] = c.Item.Name, ["id"] = c.Item.Id.ToString(), ["type"] = TypeName(c.Item),
                ["running"] = c.Running,
            }).ToArray()),
        };
    }

    static Task<JsonObject> Done(JsonObject o) => Task.FromResult(o);

    /// <summary>
    /// status: who and where the avatar is, with the unread counts and the open prompts.
    /// </summary>
    static Task<JsonObject> Status(ApiContext ctx, ApiArgs a)
    {
        var o = new JsonObject
        {
            ["avatar"] = ctx.Grant.Avatar,
            ["grid"] = AppInfo.GridName,
            ["last_event"] = ctx.Events.Last,
            ["run"] = EventLog.Run,
            ["mc"] = SelfUpdate.Describe(),
        };
        var h = ctx.Host;
        // Offline, only the base fields and online=false are returned.
        if (h is null) { o["online"] = false; return Done(o); }
        var s = h.Session;
        o["online"] = true;
        o["name"] = s.AvatarName;
        o["id"] = s.AgentId.ToString();
        // While RLV hides location, region is replaced with a note, and parcel, position and slurl
        // are left out. Facing and the rest are still reported.
        if (s.Rlv.HidesLocation)
        {
            o["region"] = "(hidden by RLV)";
        }
        else
        {
            o["region"] = s.RegionName;
            // An empty or missing parcel name is reported as null.
            o["parcel"] = s.CurrentParcel?.Name is { Length: > 0 } p ? p : null;
            var pos = s.Position;
            o["position"] = new JsonObject
            {
                ["x"] = Math.Round((double)pos.X, 1),
                ["y"] = Math.Round((double)pos.Y, 1),
                ["z"] = Math.Round((double)pos.Z, 1),
            };
            o["slurl"] = new Slurl(s.RegionName, pos.X, pos.Y, pos.Z).ToString();
        }
        o["facing"] = Facing.Describe(s.FacingDegrees);
        o["sitting"] = s.Sitting;
        // Null until the balance has been received.
        o["balance"] = s.BalanceKnown ? s.Balance : null;
        o["unread"] = new JsonObject { ["ims"] = h.Chat.TotalUnread, ["groups"] = h.Chat.GroupUnread };
        o["pending_prompts"] = h.Prompts.Open.Count;
        o["rlv"] = s.Rlv.Enabled;
        return Done(o);
    }

    /// <summary>
    /// login: bring the avatar onto the grid, at start ("last" unless given).
    /// </summary>
    static async Task<JsonObject> Login(ApiContext ctx, ApiArgs a)
    {
        // A second login is answered without error and without touching the session.
        if (ctx.Host is not null)
            return new JsonObject { ["said"] = "Already online.", ["online"] = true };
        // A missing or empty start means "last".
        var how = a.Str("start") is { Length: > 0 } st ? st : "last";
        var message = await ctx.Hosts.LoginAsync(ctx.Grant.Avatar, how, a.Bool("force") ?? false);
        if (message is not null) throw new ApiError(message);
        // The login can report success while no host remains, so this is checked again.
        var h = ctx.Host ?? throw new ApiError("The login didn't stay up.");
        return new JsonObject { ["said"] = $"Logged in, in {h.Session.RegionName}.", ["online"] = true, ["region"] = h.Session.RegionName };
    }

    /// <summary>logout: end the session.</summary>
    static async Task<JsonObject> Logout(ApiContext ctx, ApiArgs a)
    {
        // Logging out while offline is not an error.
        if (ctx.Host is null)
            return new JsonObject { ["said"] = "Already offline." };
        var message = await ctx.Hosts.LogoutAsync(ctx.Grant.Key);
        if (message is not null) throw new ApiError(message);
        return new JsonObject { ["said"] = "Logged out." };
    }

    /// <summary>
    /// conversations: every open chat and IM, or one with unread lines (keys like "local",
    /// "im:&lt;id&gt;", "group:…"), with its unread count, line count and who is typing in it.
    /// </summary>
    static async Task<JsonObject> Conversations(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        return new JsonObject
        {
            ["conversations"] = new JsonArray(h.Chat.Conversations
                .Where(c => c.Open || c.Unread > 0)
                .Select(c => (JsonNode)new JsonObject
                {
                    ["key"] = c.Key,
                    ["kind"] = c.Kind.ToString().ToLowerInvariant(),
                    ["title"] = c.Kind == ConversationKind.Im ? h.Session.Shown(c.Id, c.Title) : c.Title,
                    ["unread"] = c.Unread,
                    ["silenced"] = h.Chat.IsSilenced(c),
                    ["lines"] = c.Lines.Count,
                    ["typing"] = h.Chat.TypingIn(c) is { Count: > 0 } typing
                        ? new JsonArray(typing.Select(n => (JsonNode)JsonValue.Create(n)).ToArray()) : null,
                })
                .ToArray()),
        };
    }

    /// <summary>
    /// While a program reads chat, it is shown typing in the IMs others sent in the last two minutes.
    /// </summary>
    public static void ProgramReading(AvatarHost? h, ApiGrant grant, IEnumerable<HostEvent> events)
    {
        // Does nothing while offline or when the grant doesn't allow chat.
        if (h is null || !grant.Allows("chat")) return;
        // only IM lines from others, and only recent ones, get the cue.
        var recent = DateTime.Now - TimeSpan.FromMinutes(2);
        // Distinct keeps one typing cue per conversation, even when several recent lines came from
        // it.
        var keys = events
            .Where(e => e.Type == "chat" && e.Time > recent
                && e.Data["conversation_kind"]?.GetValue<string>() == "im"
                && e.Data["own"]?.GetValue<bool>() != true && e.Data["object"]?.GetValue<bool>() != true)
            .Select(e => e.Data["conversation"]?.GetValue<string>()).OfType<string>()
            .Distinct().ToList();
        if (keys.Count > 0)
            h.Thread.Post(() => { foreach (var key in keys) h.Chat.ProgramTyping(key, true, null); });
    }

    static Conversation FindConversation(AvatarHost h, string key)
        => h.Chat.Find(key.Trim()) ?? throw new ApiError($"No conversation \"{key}\". The conversations command lists them (keys like \"local\", \"im:<id>\").");

    /// <summary>One chat line as JSON.</summary>
    static JsonObject Line(AvatarHost h, ChatLine l) => new()
    {
        ["time"] = l.Time.ToUniversalTime().ToString("o"),
        ["from_id"] = l.FromId.ToString(),
        ["from_name"] = l.FromName,
        // the name this avatar shows for the sender; none for an object.
        ["from_display"] = l.IsObject ? null : l.IsNotice && l.FromId == UUID.Zero ? l.FromName : h.Session.Shown(l.FromId, l.FromName),
        ["text"] = l.Text,
        ["own"] = l.IsOwn,
        ["object"] = l.IsObject ? true : null,
        ["owner_id"] = l.IsObject && l.OwnerId != UUID.Zero ? l.OwnerId.ToString() : null,
        ["volume"] = l.Volume == default ? null : l.Volume.ToString().ToLowerInvariant(),
        ["notice"] = l.IsNotice ? true : null,
    };

    /// <summary>
    /// chat_members: who is in a group chat or a conference now, and for a group chat, who
    /// else of the group is online.
    /// </summary>
    static async Task<JsonObject> ChatMembers(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var c = FindConversation(h, a.Need("conversation"));
        if (c.Kind is not (ConversationKind.Group or ConversationKind.Conference))
            throw new ApiError("Member lists are for group chats and conferences (local chat: nearby).");
        var max = a.Max(100, 1000);
        var here = h.Session.ChatMembers(c.Id);
        // for a group chat: the group's members online now, from the grid, less those already
        // in the chat; null when the grid doesn't say.
        List<UUID>? more = null;
        if (c.Kind == ConversationKind.Group)
            more = (await h.Session.OnlineGroupMembersAsync(c.Id, ctx.Ct))?.Where(u => !here.Contains(u)).ToList();
        // Names are fetched for everyone in the chat, but only for the first max of the other
        // online members.
        var names = await h.Session.NamesAsync(here.Concat(more?.Take(max) ?? []), ctx.Ct);

        JsonArray Members(IEnumerable<UUID> ids) => new(ids.Select(id => (JsonNode)new JsonObject
        {
            ["id"] = id.ToString(),
            ["name"] = names.TryGetValue(id, out var n) ? h.Session.Shown(id, n) : null,
        }).ToArray());

        var result = new JsonObject
        {
            ["conversation"] = c.Key,
            ["title"] = c.Title,
            ["in_chat"] = Members(here),
        };
        if (more is not null)
        {
            result["online_in_group"] = Members(more.Take(max));
            // For example, 130 other online members with max 100 list 100 and report 30 more.
            if (more.Count > max) result["more"] = more.Count - max;
        }
        else if (c.Kind == ConversationKind.Group)
        {
            result["online_in_group_unknown"] = "the grid didn't send the group's member list";
        }
        return result;
    }

    /// <summary>
    /// read_chat: a conversation's latest lines, oldest first. since gives only the lines after
    /// that time; earlier adds that many lines from the conversation's log.
    /// </summary>
    static async Task<JsonObject> ReadChat(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var key = a.Need("conversation").Trim();
        // a conversation not open this session can still be read from its log.
        var earlier = (int)Math.Clamp(a.Int("earlier") ?? 0, 0, 200);
        // Applies only while the session hasn't created this built-in chat yet. It returns an
        // empty result instead of the "No conversation" error, and still reads the log if earlier
        // is given.
        if (h.Chat.Find(key) is null && key is "local" or "objects" or "rlv")
        {
            // one of the session's own chats with nothing in it yet: no lines, but its log.
            var kindName = key switch { "local" => "Local chat", "objects" => "Object messages", _ => "RLV" };
            var nothing = new JsonObject
            {
                ["conversation"] = key, ["title"] = kindName, ["unread"] = 0,
                ["more_before"] = false, ["lines"] = new JsonArray(),
            };
            if (earlier > 0)
                nothing["earlier"] = Earlier(h, kindName, [], earlier);
            return nothing;
        }
        // A conversation that isn't open is served from its log only when earlier asks for lines.
        // The title is the part of the log name after " - ".
        if (h.Chat.Find(key) is null && earlier > 0 && await LogNameOf(h, key) is { } logName)
        {
            return new JsonObject
            {
                ["conversation"] = key,
                ["title"] = logName[(logName.IndexOf(" - ", StringComparison.Ordinal) + 3)..],
                ["unread"] = 0, ["more_before"] = false, ["lines"] = new JsonArray(),
                ["earlier"] = Earlier(h, logName, [], earlier),
            };
        }
        // With earlier at 0, an IM or group key that isn't open gets an error telling the caller
        // about earlier. Any other unknown key falls through to FindConversation's error.
        if (h.Chat.Find(key) is null && earlier == 0 && (key.StartsWith("im:", StringComparison.Ordinal) || key.StartsWith("group:", StringComparison.Ordinal)))
            throw new ApiError($"\"{key}\" isn't open this session. earlier (a number of lines) reads its earlier sessions from the log.");
        var c = FindConversation(h, key);
        // Defaults to 30 lines and is kept within 1 to 200.
        var max = (int)Math.Clamp(a.Int("lines") ?? 30, 1, 200);
        IEnumerable<ChatLine> all = c.Lines;
        if (a.Str("since") is { Length: > 0 } s)
        {
            if (!DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var since))
                throw new ApiError("\"since\" should be a time like 2026-10-11T18:00:00Z.");
            // A time without an offset is taken as UTC. It is compared in local time, and only
            // lines strictly after it are kept.
            all = all.Where(l => l.Time > since.LocalDateTime);
        }
        var all2 = all.ToList();
        // Keeps the newest max lines. For example, 45 matching lines with max 30 skip 15, and
        // more_before becomes true.
        var shown = all2.Skip(Math.Max(0, all2.Count - max)).ToList();
        // This runs before the result is built, so the unread count returned already reflects the
        // marking.
        if (a.Bool("mark_read") == true)
            h.Chat.MarkRead(c);
        var result = new JsonObject
        {
            ["conversation"] = c.Key,
            ["title"] = c.Kind == ConversationKind.Im ? h.Session.Shown(c.Id, c.Title) : c.Title,
            ["unread"] = c.Unread,
            ["more_before"] = all2.Count > shown.Count,
            ["lines"] = new JsonArray(shown.Select(l => (JsonNode)Line(h, l)).ToArray()),
        };
        if (earlier > 0)
            result["earlier"] = Earlier(h, c.LogName, c.Lines, earlier);
        return result;
    }

    /// <summary>
    /// say: text in local chat. typed sends it as the avatar's chat box does (the app's own
    /// commands are refused); otherwise it goes as plain text on channel (0 unless given), at
    /// volume normal, whisper or shout.
    /// </summary>
    static async Task<JsonObject> Say(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var text = a.Need("text");
        var chat = h.Chat.Local;
        if (a.Bool("typed") == true)
        {
            // A line the app would treat as one of its own commands is refused, so that a program
            // can't run them through chat.
            if (h.Chat.CommandNotChat(text.Trim()) is not null)
                throw new ApiError($"{text.Trim().Split(' ')[0].ToLowerInvariant()} is one of MC's commands, not chat; programs have commands of their own (face, play_animation, teleport, send_im, profile…).");
            // through the avatar's own chat box.
            var note = await h.Chat.SendAsync(chat, text);
            // Only notes starting with "Not sent" are failures. Any other note is passed back with
            // the success.
            if (note is not null && note.StartsWith("Not sent", StringComparison.Ordinal))
                throw new ApiError(note);
            return new JsonObject { ["said"] = note ?? $"Said (as typed): {text}", ["note"] = note };
        }
        var channel = (int)(a.Int("channel") ?? 0);
        // An empty volume counts as normal, and the match ignores case.
        var volume = (a.Str("volume") ?? "normal").ToLowerInvariant() switch
        {
            "normal" or "" => ChatType.Normal,
            "whisper" => ChatType.Whisper,
            "shout" => ChatType.Shout,
            var v => throw new ApiError($"volume \"{v}\": normal, whisper or shout."),
        };
        var note2 = await h.Chat.SendPlainAsync(chat, text, channel, volume);
        if (note2 is not null) throw new ApiError(note2);
        return new JsonObject { ["said"] = channel == 0 ? $"Said in local chat: {text}" : $"Said on channel {channel}: {text}" };
    }

    /// <summary>
    /// send: plain text in a conversation this avatar is in, by its key (what conversations lists).
    /// </summary>
    static async Task<JsonObject> Send(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var chat = FindConversation(h, a.Need("conversation"));
        var text = a.Need("text");
        var note = await h.Chat.SendPlainAsync(chat, text, 0, ChatType.Normal);
        if (note is not null) throw new ApiError(note);
        return new JsonObject { ["said"] = $"Sent to {chat.Title}: {text}", ["conversation"] = chat.Key };
    }

    /// <summary>
    /// send_im: an instant message to an avatar. While offline, with a grant that may not log in
    /// when needed, the message is queued instead.
    /// </summary>
    static async Task<JsonObject> SendIm(ApiContext ctx, ApiArgs a)
    {
        var text = a.Need("text");
        // A message is queued only while offline and when the grant can't log in on its own. If
        // QueueIm gives null, sending goes on and needs the avatar online.
        if (ctx.Host is null && !(ctx.Grant.LoginWhenNeeded && ctx.Grant.Allows("login")))
        {
            if (QueueIm(ctx, a.Need("to"), text) is { } queued) return queued;
        }
        var h = await ctx.OnlineAsync();
        var (id, name) = await PersonAsync(h, a.Need("to"));
        // Sending an IM to this avatar itself is refused.
        if (id == h.AgentId) throw new ApiError("That's this avatar.");
        // Gets or opens the IM conversation with that person, so the reply can name its key.
        var sent = h.Chat.Im(id, name);
        var note = await h.Chat.SendPlainAsync(sent, text, 0, ChatType.Normal);
        if (note is not null) throw new ApiError(note);
        return new JsonObject { ["said"] = $"IM to {name}: {text}", ["conversation"] = sent.Key, ["to_id"] = id.ToString(), ["to_name"] = name };
    }
}
