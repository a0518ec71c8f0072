/*
 * Implements the API handlers for wearing and outfit commands, plus two helpers that work without
 * a live session. `Wearing` reads the cached inventory model. `Outfit` reads another avatar's
 * attachments from the grid. `Wear` and `TakeOff` parse and check their arguments and hand the
 * work to `WearAsync`. `ReorderLayer` computes a new top-first order for one clothing layer and
 * sends it while holding the avatar's wear gate. `QueueIm` parks an IM in the Outbox while logged
 * out, and `Earlier` reads earlier region chat from log files. `SocialCommands` binds each command
 * name, its permission category, its help text and its parameters to these handlers and to others.
 */
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.Api;

public static partial class ApiCommands
{
/// <summary>
/// What the avatar is wearing (1.4.4): clothing by layer, attachments by point, both with their items' paths,
/// and the RLV mark on the locked ones. Read from the inventory cache, so no login.
/// </summary>
private static async Task<JsonObject> Wearing(ApiContext ctx, ApiArgs a)
{
	(AvatarHost host, InventoryModel model, _) = await InventoryAsync(ctx);
	// `Worn.Lines` runs before the lock, but the JSON is built under the model's lock because
	// `InvRules.FullPath` is given the model to build each item's path. Optional fields are set to
	// null, and `JsonObject` writes those as JSON null rather than leaving them out.
	List<WornTag> tags = Worn.Lines(model, host.Session);
	lock (model)
		return new JsonObject
		{
			["worn"] = new JsonArray(tags.Select(t => (JsonNode)new JsonObject
			{
				// A kind of "temp" in any case becomes "temporary", and other kinds are only
				// lowercased. `locked` is either true or null, never false. `layer` and `layers`
				// are filled only when several items share the layer: `Layers` of 3 gives both,
				// `Layers` of 1 gives null for both.
				["where"] = t.Where,
				["kind"] = t.Kind.ToLowerInvariant() is "temp" ? "temporary" : t.Kind.ToLowerInvariant(),
				["name"] = t.Item?.Name,
				["id"] = t.Item?.Id.ToString(),
				["path"] = t.Item is { } it ? InvRules.FullPath(model, it) : null,
				["locked"] = t.Locked ? true : null,
				["layer"] = t.Layers > 1 ? t.Layer : null,
				["layers"] = t.Layers > 1 ? t.Layers : null,
				["note"] = t.Note.Length > 0 ? t.Note : null,
			}).ToArray()),
		};
}

/// <summary>
/// Looks up someone in the region by UUID or name and returns the attachments the grid shows for
/// them. It needs an online session, refuses when RLV hides nearby avatars or names, and fetches
/// any unknown names before matching and before reporting creators.
/// </summary>
private static async Task<JsonObject> Outfit(ApiContext ctx, ApiArgs a)
{
	AvatarHost host = await ctx.OnlineAsync();
	SlSession s = host.Session;
	if (s.Rlv.HidesNearby || s.Rlv.HidesNames) throw new ApiError("Seeing who's nearby is blocked by RLV.");
	string who = a.Need("who");
	// Nearby avatars whose names aren't known yet have them requested first, before
	// `host.Chat.InRegion` matches `who` against the region.
	List<UUID> pending = s.NearbyAvatars().Where(n => s.KnownName(n.Id) == null).Select(n => n.Id).ToList();
	if (pending.Count > 0) await s.NamesAsync(pending, ctx.Ct);
	// `who` is turned away as this avatar only when `InRegion` finds no one for it. If `InRegion`
	// does match someone, that match wins.
	if (host.Chat.IsMe(who) && host.Chat.InRegion(who) == null)
		throw new ApiError("That's this avatar: wearing lists what it has on.");
	(UUID id, string display) hit = host.Chat.InRegion(who) is { } found ? found
		: throw new ApiError($"No one called \"{who.Trim()}\" in this region (nearby lists who is).");
	OutfitOf outfit = await s.OutfitAsync(hit.id, ctx.Ct);
	// Creator ids are deduplicated and `UUID.Zero` is dropped, then all are named in one batch, so
	// that `KnownName` below can fill in `creator`.
	List<UUID> creators = outfit.Things.Select(t => t.CreatorId).Where(c => c != UUID.Zero).Distinct().ToList();
	if (creators.Count > 0) await s.NamesAsync(creators, ctx.Ct);
	return new JsonObject
	{
		["id"] = hit.id.ToString(),
		["display"] = hit.display,
		["name"] = s.KnownName(hit.id),
		["attachments"] = new JsonArray(outfit.Things.Select(t => (JsonNode)new JsonObject
		{
			["point"] = t.PointName,
			["name"] = t.Facts?.Name,
			["description"] = t.Description.Length > 0 ? t.Description : null,
			["creator_id"] = t.CreatorId == UUID.Zero ? null : t.CreatorId.ToString(),
			["creator"] = t.CreatorId == UUID.Zero ? null : s.KnownName(t.CreatorId),
			["object_id"] = t.Id.ToString(),
			["touchable"] = t.Touchable,
		}).ToArray()),
		// Clothing shows to nobody else and there were none: saying why instead of a bare empty list.
		["note"] = outfit.Things.Count == 0 ? await s.DescribeOutfitAsync(outfit, hit.display, ctx.Ct)
			: outfit.AllNamed ? null : "The grid didn't answer for some of them yet (name null): asking again may fill them in.",
	};
}

private static Task<JsonObject> Wear(ApiContext ctx, ApiArgs a)
{
	// A missing `mode` defaults to "add", and an empty or blank one also means add. "replace
	// outfit" with a space is accepted as well as the underscore form.
	string mode = (a.Str("mode") ?? "add").Trim().ToLowerInvariant();
	WearAction how = mode switch
	{
		"" or "add" => WearAction.Add,
		"wear" => WearAction.Wear,
		"replace_outfit" or "replace outfit" => WearAction.ReplaceOutfit,
		_ => throw new ApiError($"mode \"{mode}\": add, wear or replace_outfit."),
	};
	// A point of 0 stands for "no point given", which is also what `TakeOff` passes.
	int point = 0;
	string? named = a.Str("point");
	if (named is { Length: > 0 })
	{
		int? number = PointOf(named);
		if (number == null)
			throw new ApiError($"No attachment point \"{named}\". The points: {string.Join(", ", RlvCommands.Points.Skip(1))} (or their numbers, 1 to {RlvCommands.Points.Length - 1}).");
		point = number.Value;
		// The point name is validated before this check. With `replace_outfit` and an unknown
		// point, the unknown-point error is the one reported.
		if (how == WearAction.ReplaceOutfit) throw new ApiError("point goes with add or wear, not replace_outfit.");
	}
	return WearAsync(ctx, a, how, point);
}

/// <summary>
/// Attachment point by name or number: "chest", "Left Hand", "31"… A leading "hud " is dropped, and underscores
/// read as spaces. Null when there's no such point.
/// </summary>
public static int? PointOf(string named)
{
	// Numeric text never reaches the name lookup. For example, "31" is returned as 31 only if
	// `Points` has more than 31 entries, and "0" or "-2" give null.
	string words = named.Trim();
	if (int.TryParse(words, out int number)) return number > 0 && number < RlvCommands.Points.Length ? number : null;
	// Only one leading "hud " (case-insensitive) is removed, so " HUD top left" is looked up as
	// "top left". After that, "left_hand" is looked up as "left hand".
	if (words.StartsWith("hud ", StringComparison.OrdinalIgnoreCase)) words = words[4..];
	int point = RlvCommands.PointNumber(words.Replace('_', ' '));
	return point > 0 ? point : null;
}

private static Task<JsonObject> TakeOff(ApiContext ctx, ApiArgs a) =>
	WearAsync(ctx, a, WearAction.TakeOff, 0);

/// <summary>
/// Bakes on Mesh: moves a worn piece of clothing among what's worn on its layer, the rest keeping their order, as
/// the window's layer order dialog does.
/// </summary>
private static async Task<JsonObject> ReorderLayer(ApiContext ctx, ApiArgs a)
{
	// The item must be an inventory item rather than a folder. Its layer type comes from the low
	// byte of its flags.
	var (h, m, _) = await InventoryAsync(ctx);
	if (EntryAt(m, a.Need("item")) is not InvItem item) throw new ApiError("item is a worn piece of clothing, not a folder.");
	// The low 8 bits of the item flags pick the clothing layer type.
	int type = (int)item.Flags & 0xFF;
	List<InvItem> topFirst;
	// The layer's worn items are reversed and copied under the model's lock. Index 0 is the place
	// the command calls top (place 1).
	lock (m) topFirst = WornLayers.Of(m, type).Select(l => l.Item).Reverse().ToList();
	int at = topFirst.FindIndex(i => i.Id == item.Id);
	if (at < 0) throw new ApiError($"{item.Name} isn't worn on a layer (wearing lists what is).");
	string move = a.Need("move").Trim().ToLowerInvariant();
	// With four worn and the item at index 2 (place 3): "up" gives 1, "down" gives 3, "top" gives
	// 0, "bottom" gives 3 and "1" gives 0. "0" and negative numbers fall through to the error.
	int to = move switch
	{
		"up" => at - 1,
		"down" => at + 1,
		"top" => 0,
		"bottom" => topFirst.Count - 1,
		_ => int.TryParse(move, out int place) && place >= 1 ? place - 1
			: throw new ApiError("move: up, down, top, bottom, or a place counted from the top (1 = top)."),
	};
	// Out-of-range targets are clamped. "up" from the top gives −1, which becomes 0, so it equals
	// `at` and nothing is sent to the grid. Likewise "9" with four layers becomes 3.
	to = Math.Clamp(to, 0, topFirst.Count - 1);
	if (to == at) return new JsonObject { ["said"] = $"{item.Name} stays at place {at + 1} of {topFirst.Count}." };
	// Removing and then inserting keeps the others in order. For example, [A,B,C,D] with C moved
	// to the top becomes [C,A,B,D].
	topFirst.RemoveAt(at);
	topFirst.Insert(to, item);
	// The same gate as wear, so a re-order never runs alongside a wear on the same avatar.
	var gate = AvatarHost.WearGate(h.AgentId);
	// The gate is released in the `finally` block even when `ApiError` is thrown because the grid
	// refused.
	await gate.WaitAsync(ctx.Ct);
	try
	{
		// The whole new top-first id list goes out with the layer type. The returned text `done`
		// appears in both the failure and the success answer.
		var (ok, done) = await h.Session.ReorderLayerAsync(m, type, topFirst.Select(i => i.Id).ToList(), ctx.Ct);
		if (!ok) throw new ApiError("Not re-ordered: " + done);
		// `place` is 1-based, matching the places that `move` accepts.
		return new JsonObject { ["said"] = string.Join(" over ", topFirst.Select(i => i.Name)) + "; " + done + ".", ["place"] = to + 1 };
	}
	finally { gate.Release(); }
}

/// <summary>The IM as it looks when the avatar is logged out: into its Outbox, for the next login.</summary>
private static JsonObject QueueIm(ApiContext ctx, string to, string text)
{
	// Without an agent id on the context there is no Outbox owner, and the method returns null.
	if (ctx.AgentId is not { } self) return null!;
	to = to.Trim();
	// Offline, the only names known are those in the avatar's cached friend list.
	List<FriendCache.Friend> known = FriendCache.Load(self).Friends;
	string? label;
	// A non-zero UUID is accepted even if it isn't a friend, and then its label is the id string.
	// `UUID.Zero`, or text that isn't a UUID, goes through the name match instead.
	if (UUID.TryParse(to, out UUID id) && id != UUID.Zero)
		label = known.FirstOrDefault(f => f.Id == id.ToString())?.Name ?? id.ToString();
	else
	{
		// Names are compared with `OtherViewers.SameAvatar`, and exactly one friend must match:
		// none and several give different errors.
		List<FriendCache.Friend> by = known.Where(f => OtherViewers.SameAvatar(f.Name, to)).ToList();
		if (by.Count != 1)
			throw new ApiError(by.Count == 0
				? $"Offline, \"{to}\" can only be found among the avatar's friends, and no friend is called that: use their UUID, or log in first."
				: $"Several friends match \"{to}\": use a UUID.");
		// The friend cache stores ids as strings, so the one chosen is parsed back into a UUID.
		UUID friendId = UUID.Parse(by[0].Id);
		label = by[0].Name;
		id = friendId;
	}
	// The check runs after either path has resolved `id`, so this avatar is refused whether given
	// by UUID or by name.
	if (id == self) throw new ApiError("That's this avatar.");
	OutgoingIm parked = Outbox.Add(self, id, label, text);
	return new JsonObject
	{
		["said"] = $"The avatar is logged out: the IM to {label} is in the Outbox, and goes at its next login.",
		["queued"] = true, ["outbox_id"] = parked.Id.ToString(), ["to_id"] = id.ToString(), ["to_name"] = label,
	};
}

/// <summary>
/// The readable region chat from before this session (1.5.1): the avatar's chat log (local-chat-logs),
/// this session's own part excluded, most recent <paramref name="n"/> at the end.
/// Read off the files: no session needed. Lines with an unparseable timestamp are skipped.
/// </summary>
private static JsonArray Earlier(AvatarHost h, string? logName, IEnumerable<ChatLine> thisSession, int n)
{
	DateTime epoch = h.Chat.Started;
	// The session start is cut down to the whole second, to match the logs' second-precision
	// stamps. For example, 12:00:05.730 becomes 12:00:05.000.
	DateTime since = epoch.AddTicks(-(epoch.Ticks % TimeSpan.TicksPerSecond));
	// The time check below can't catch session lines stamped before `since`. Those are rendered in
	// the log's own "[yyyy-MM-dd HH:mm:ss] text" form and skipped when the text matches exactly.
	HashSet<string> current = thisSession.Where(l => l.Time < since).Select(l => $"[{l.Time:yyyy-MM-dd HH:mm:ss}] {ChatLog.Format(l)}").ToHashSet();
	List<JsonNode> result = [];
	// Reads past n by the number of this session's lines, which will be skipped, plus MaxWait spare.
	// With n = 20, 3 session lines and MaxWait extra, the skips still leave up to 20 earlier lines.
	foreach (string raw in ChatLog.Tail(h.Name, logName, n + thisSession.Count() + MaxWait))
	{
		// "[yyyy-MM-dd HH:mm:ss] from: text", local time; a timestamped line that can't be parsed, or that's the
		// current session's own part, is skipped.
		if (raw.Length < 22 || raw[0] != '[' || current.Contains(raw)) continue;
		// Characters 1 to 19 hold the timestamp. The text starts at index 22, after the "]" and a
		// space.
		if (!DateTime.TryParseExact(raw.Substring(1, 19), "yyyy-MM-dd HH:mm:ss",
				System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime when))
			continue;
		// A line stamped at or after the truncated start belongs to this session.
		if (when >= since) continue;
		// The local-time stamp is converted to UTC and written in the round-trip "o" format.
		result.Add(new JsonObject { ["time"] = when.ToUniversalTime().ToString("o"), ["text"] = raw[22..] });
	}
	// Only the newest n are kept. For example, 25 collected with n of 20 skips the first 5, and
	// fewer than n are all kept.
	return new JsonArray(result.Skip(Math.Max(0, result.Count - n)).ToArray());
}

/// <summary>
/// Each `ApiCommand` gives a name, a permission category, help text, its parameters, a flag and a
/// handler. The flag is false for wearing, outfit, find_group and group_info and true for the rest.
/// An `ApiParam`'s fourth argument marks it required, and a fifth lists its allowed values.
/// </summary>
private static IEnumerable<ApiCommand> SocialCommands() =>
[
	// Wearables (1.4.4), inventory reads, so no login.
	new ApiCommand("wearing", "inventory_read",
		"What the avatar is wearing: body parts, clothing by layer, attachments by point, HUDs and temporary attachments, each with its item's path, and whether RLV holds it on.", [],
		false, Wearing),
	new ApiCommand("outfit", "read",
		"What someone in the region is wearing (1.5.3), as the region shows it to everyone: each attachment's point, name, description and creator. HUDs and clothing layers show to nobody else, so they aren't listed. Only for people within view (128 m). The first time, the details are fetched (a few seconds); then they're kept 15 minutes.",
		[
			new ApiParam("who", "string", "Someone in the region: their UUID, or the start of their name (display or account name).", true),
		], false, Outfit),
	new ApiCommand("wear",
		"inventory",
		"Put on an item (clothing, a body part, an object, or a link to one) or everything in a folder. add (the default) puts things on alongside what's worn, taking nothing off; wear also replaces what's on the same clothing layer or attachment point; replace_outfit (folders) first takes off the other clothing and attachments (body parts and HUDs stay). Body parts always replace their kind. The answer says what came off. RLV's limits apply.",
		[
			new ApiParam("item", "string", ItemHelp, true),
			new ApiParam("mode", "string", "add (the default), wear, or replace_outfit.", false, ["add", "wear", "replace_outfit"]),
			new ApiParam("point", "string", "Objects only: the attachment point to put it on instead of its own, as Ctrl+W → Attach to… does: its name (chest, left hand, skull; a HUD's: top left, center 2…) or number. With add it goes on beside what's there; with wear what's there comes off.", false),
		], true, Wear),
	new ApiCommand("take_off",
		"inventory",
		"Take off a worn item (clothing or an attachment, HUDs too), or everything worn from a folder. Body parts can't be taken off (only replaced); what RLV holds on stays on.",
		[new ApiParam("item", "string", ItemHelp, true)], true, TakeOff),
	new ApiCommand("reorder_layer",
		"inventory",
		"Bakes on Mesh: move a worn piece of clothing (a tattoo, a universal, a shirt…) up or down among what's worn on the same layer; the one on top is drawn over the others. wearing gives each one's place (layer 1 is the top, layers how many there are). The grid rebakes afterwards, as after wear. RLV's limits on the layer apply.",
		[
			new ApiParam("item", "string", ItemHelp, true),
			new ApiParam("move", "string", "up, down, top or bottom, or its new place counted from the top (1 = top).", true),
		], true, ReorderLayer),

	new ApiCommand("give", "social",
		"Offer an item or folder to someone: they accept or decline in their viewer. Copyable things are copied; no-copy ones leave the inventory (and come back if declined).",
		[new ApiParam("item", "string", ItemHelp, true), new ApiParam("to", "string", "Their UUID, or exact name.", true)], true, Give),
	new ApiCommand("offer_teleport", "social", "Offer someone a teleport to where the avatar is.", [
		new ApiParam("to", "string", "Their UUID, or exact name.", true),
		new ApiParam("message", "string", "The offer's message (default \"Join me in <region>!\").")], true, OfferTeleportCmd),
	new ApiCommand("request_teleport", "social", "Ask someone to send the avatar a teleport offer to where they are (it arrives as an offer to answer).", [
		new ApiParam("from", "string", "Their UUID, or exact name.", true),
		new ApiParam("message", "string", "The request's message (default \"May I come to you?\").")], true, RequestTeleportCmd),
	new ApiCommand("offer_friendship", "social", "Offer someone friendship; they answer in their viewer (a friend event says when they're online).", [
		new ApiParam("who", "string", "Their UUID, or exact name.", true),
		new ApiParam("message", "string", "The offer's message (default \"Would you be my friend?\").")], true, OfferFriendshipCmd),
	new ApiCommand("end_friendship", "social", "End a friendship. They're told, and both lose what it allowed.", [
		new ApiParam("who", "string", "The friend's UUID, or exact name.", true)], true, EndFriendshipCmd),
	new ApiCommand("friend_rights", "social", "Change what a friend may do: see the avatar online, find it on the map, edit its objects. Leave one out to keep it.", [
		new ApiParam("who", "string", "The friend's UUID, or exact name.", true),
		new ApiParam("online", "boolean", "May see the avatar online."),
		new ApiParam("map", "boolean", "May find the avatar on the map."),
		new ApiParam("modify", "boolean", "May edit the avatar's objects.")], true, FriendRightsCmd),
	new ApiCommand("find_group", "read", "Look groups up on the grid by name, as the Search window does.", [
		new ApiParam("name", "string", "Words in the group's name.", true),
		new ApiParam("max", "integer", "At most this many (default 20, at most 100).")], false, FindGroup),
	new ApiCommand("group_info", "read", "A group's profile: charter, whether anyone may join and for how much, members, and whether the avatar is in it.", [
		new ApiParam("group", "string", "The group's UUID, or the name of one of the avatar's groups.", true)], false, GroupInfo),
	new ApiCommand("join_group", "social", "Join a group that's open to anyone and free to join (programs don't pay joining fees).", [
		new ApiParam("group", "string", "The group's UUID (from find_group).", true)], true, doJoinGroupAsync),
	new ApiCommand("leave_group", "social", "Leave one of the avatar's groups. Coming back may need a new invitation or a fee.", [
		new ApiParam("group", "string", "The group's UUID, or (part of) its name.", true)], true, LeaveGroup),
	new ApiCommand("set_group_tag", "social", "Wear a group's tag (make it the active group), with one of the avatar's titles there if given; \"none\" wears no tag.", [
		new ApiParam("group", "string", "The group's UUID, (part of) its name, or \"none\".", true),
		new ApiParam("title", "string", "One of the avatar's titles in that group (default: the one it has now).")], true, SetGroupTag),
	new ApiCommand("invite_to_group", "social", "Invite someone to one of the avatar's groups, if its roles there allow inviting.", [
		new ApiParam("group", "string", "The group's UUID, or (part of) its name.", true),
		new ApiParam("who", "string", "Their UUID, or exact name.", true),
		new ApiParam("role", "string", "The role to invite them to, by name (default: Everyone).")], true, InviteToGroup),
	new ApiCommand("pay", "money",
		"Pay someone L$, within the limits set in Preferences → API (at most so much at a time and so much a day; with either at 0, programs can't pay). Never more than the balance. RLV's limits apply.",
		[
			new ApiParam("to", "string", "Their UUID, or exact name.", true),
			new ApiParam("amount", "integer", "How many L$.", true),
			new ApiParam("reason", "string", "What it's for (shown to them)."),
		], true, Pay),
];
}
