using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.Api;

/// <summary>The commands the API answers: inventory, RLV, people, groups and HUDs.</summary>
public static partial class ApiCommands
{
    static string Display(SlSession s, string rule)
    {
        // Splits at the first colon only, so a rule like "sendim:<uuid>" shows as "sendim:
        // <name>"; anything without a known id after the colon is shown as it came.
        var sep = rule.Split(':', 2);
        return sep.Length == 2 && UUID.TryParse(sep[1], out var who)
            && s.KnownName(who) is { } name
            ? $"{sep[0]}: {name}" : rule;
    }

    static JsonObject OnSink(SlSession s, RlvSource x) => new()
    {
        ["id"] = x.Id.ToString(),
        ["name"] = x.Name.Length > 0 ? x.Name : null,
        ["rules"] = new JsonArray(x.Rules.Select(r => (JsonNode?)JsonValue.Create(Display(s, r))).ToArray())
    };

    /// <summary>The RLV source that is on and goes by this id or name.</summary>
    static RlvSource? OnSource(SlSession s, string which)
        => s.Rlv.Sources.Where(x => UUID.TryParse(which, out var id) ? x.Id == id : x.Name.Equals(which, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();

    /// <summary>People by id, with the name and the shown name where the names know them.</summary>
    static JsonArray Ids(AvatarHost h, Dictionary<UUID, string> names, IEnumerable<UUID> ids) => new(ids.Select(id => (JsonNode)new JsonObject
    {
        // An unknown id stands in as its own name, but its display is null, since there is no
        // known name to derive one from.
        ["id"] = id.ToString(), ["name"] = names.GetValueOrDefault(id, id.ToString()),
        ["display"] = names.TryGetValue(id, out var known) ? h.Session.Shown(id, known) : null
    }).ToArray());

    /// <summary>Those of the ids that are not among the ones here.</summary>
    static IEnumerable<UUID> NotHere(IReadOnlyList<UUID> here, IEnumerable<UUID> ids) => ids.Where(id => !here.Contains(id));

    /// <summary>Attachments by their object: whether there are any, and taken off the list.</summary>
    static int DropAttachment(List<RlvAttachment> attachments, UUID id)
        => attachments.Any(x => x.Object == id) ? attachments.RemoveAll(x => x.Object == id) : 0;

    // ---- Content and HUDs -------------------------------------------------------------------------

    /// <summary>An object's content item: by id, else by its whole name.</summary>
    static ContentItem? FindContent(IEnumerable<ContentItem> items, UUID id, string what)
        => items.FirstOrDefault(c => c.Item.Id == id)
            ?? items.FirstOrDefault(c => c.Item.Name.Equals(what.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>How many content items are named like the inventory item, or start so.</summary>
    static int CopiesOf(InvItem it, List<ContentItem> items)
        => items.Count(c => c.Item.Name.StartsWith(it.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A HUD's part: by id, else by its name.</summary>
    static HudPart? FindPart(IEnumerable<HudPart> parts, UUID id, string what)
        => parts.FirstOrDefault(p => p.Id == id)
            ?? parts.FirstOrDefault(p => p.Name.Equals(what, StringComparison.OrdinalIgnoreCase));

    /// <summary>A HUD's saved spots and its parts, as the API shows them.</summary>
    static (JsonNode[] Spots, JsonNode[] Parts) DescribeHud(SlSession s, HudOf hud, IEnumerable<HudSpot> spots, IEnumerable<HudPart> parts, bool hoverHidden)
    {
        JsonNode Spot(HudSpot x)
        {
            var part = x.Find(hud);
            return new JsonObject
            {
                ["label"] = x.Label,
                ["part"] = part?.Id.ToString(),
                ["part_missing"] = part == null ? (JsonNode)true : null,
                ["face"] = x.Whole ? null : (JsonNode)x.Face,
                ["s"] = x.Whole ? null : (JsonNode)Math.Round((double)x.S, 3),
                ["t"] = x.Whole ? null : (JsonNode)Math.Round((double)x.T, 3)
            };
        }
        JsonNode Part(HudPart p)
        {
            var faces = s.HudFacesSet(p);
            return new JsonObject
            {
                ["part"] = p.Id.ToString(),
                ["name"] = p.Name,
                ["root"] = p.Root ? (JsonNode)true : null,
                ["where"] = p.Where,
                ["across"] = Math.Round(p.Across, 3),
                ["down"] = Math.Round(p.Down, 3),
                ["width"] = Math.Round(p.Width / (16.0 / 9), 3),
                ["height"] = Math.Round(p.Height, 3),
                ["touchable"] = p.Touchable,
                ["hidden"] = p.Hidden,
                ["clear"] = p.Clear ? (JsonNode)true : null,
                ["hover_text"] = !hoverHidden && p.HoverText.Trim().Length > 0 ? p.HoverText.Trim() : null,
                ["description"] = p.Description.Length > 0 && p.Description != "(No Description)" ? p.Description : null,
                ["faces_set"] = faces.Count > 0 ? new JsonArray(faces.Select(f => (JsonNode)f).ToArray()) : null
            };
        }
        return (spots.Select(Spot).ToArray(), parts.Select(Part).ToArray());
    }

    // ---- People -----------------------------------------------------------------------------------

    /// <summary>Mutes a group's chat for good, or blocks an object or a person.</summary>
    static async Task<JsonObject> MuteGroupChatAsync(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var s = host.Session;
        if (a.Str("group_chat") is { Length: > 0 } gname)
        {
            var (gid, name) = await GroupAsync(host, gname);
            // Asking again for a group already muted changes nothing and sends no change notice.
            if (host.Chat.GroupMode(gid) == "always") return new() { ["said"] = $"{name}'s chat is already muted." };
            host.Chat.SetGroupMode(gid, name, "always");
            host.NotifyChanged();
            return new() { ["said"] = $"{name}'s chat is muted for good (still logged).", ["group_id"] = gid.ToString() };
        }
        if (a.Str("object") is { Length: > 0 } objArg)
        {
            // The zero UUID is refused along with text that doesn't parse.
            if (!UUID.TryParse(objArg.Trim(), out var oid) || oid == UUID.Zero) throw new ApiError("\"object\" is an object's UUID.");
            // A name given by the caller wins, then the name chat has seen for this object, then
            // "Object".
            string objName = a.Str("name")?.Trim() is { Length: > 0 } n ? n : (host.Chat.ObjectName(oid) ?? "Object");
            if (s.IsBlocked(oid)) return new() { ["said"] = $"{objName} is already blocked.", ["id"] = oid.ToString() };
            s.Block(oid, objName, byName: true);
            return new() { ["said"] = $"The object {objName} is blocked: nothing from it shows.", ["id"] = oid.ToString() };
        }
        // The three targets are tried in order: group chat, then object, then person, and only the
        // first one given is acted on.
        var (id, name2) = await PersonAsync(host, a.Str("who") ?? throw new ApiError("\"who\", \"object\" or \"group_chat\" is needed."));
        // Checked before the block state, so blocking oneself is always an error, even if somehow
        // already listed.
        if (id == host.AgentId) throw new ApiError("The avatar can't block itself.");
        if (s.IsBlocked(id)) return new() { ["said"] = $"{name2} is already blocked.", ["id"] = id.ToString() };
        s.Block(id, name2);
        return new() { ["said"] = $"{name2} is blocked.", ["id"] = id.ToString() };
    }

    /// <summary>The groups that go by this id, else by this whole name, else by a part of the name.</summary>
    static List<Group> MatchGroups(IEnumerable<Group> groups, UUID id, string which)
    {
        // Each step runs only if the one before found nothing, so an id match hides any name
        // matches and a whole-name match hides partial ones; several groups can still come back
        // from one step.
        var found = groups.Where(g => g.ID == id).ToList();
        // Partial matching can return more than one group, which the caller has to settle.
        if (found.Count == 0) found = groups.Where(g => g.Name.Equals(which, StringComparison.OrdinalIgnoreCase)).ToList();
        if (found.Count == 0) found = groups.Where(g => g.Name.Contains(which, StringComparison.OrdinalIgnoreCase)).ToList();
        return found;
    }

    /// <summary>A group's roles that go by this id or name; "Everyone" is the role with the zero id.</summary>
    static IEnumerable<GroupRole> MatchRoles(IEnumerable<GroupRole> roles, string role)
        => roles.Where(x => UUID.TryParse(role, out var id) ? x.ID == id
            : role.Equals("Everyone", StringComparison.OrdinalIgnoreCase) ? x.ID == UUID.Zero
            : (x.Name ?? "").Equals(role, StringComparison.OrdinalIgnoreCase));

    static async Task<List<(UUID Id, string Name)>> PeopleAsync(AvatarHost h, string? list)
    {
        var got = new List<(UUID, string)>();
        // Empty and blank entries between commas are dropped; a null list gives an empty result.
        // People are looked up one at a time, and the first one that fails stops the whole list.
        foreach (var w in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            got.Add(await PersonAsync(h, w));
        return got;
    }
}
