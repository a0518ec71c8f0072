using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using LibreMetaverse;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    // -----------------------------------------------------------------------
    // Small shared steps
    // -----------------------------------------------------------------------
    /// <summary>The avatar's host and the contact book programs address people by.</summary>
    private static async Task<(AvatarHost host, ContactBook book)> BookAsync(ApiContext ctx)
    {
        AvatarHost host = await ctx.OnlineAsync();
        return (host, ContactBook.For(host.Session.AgentId));
    }

    /// <summary>Resolve a group from <c>group:Name</c>'s value (a UUID, a full name,
    /// or a unique part of one) to (id, name), or a clear refusal.</summary>
    private static async Task<(UUID id, string name)> GroupAsync(AvatarHost host, string which)
    {
        // This passes default rather than a request token, so the group lookup isn't cancelled
        // with the request.
        List<Group> groups = await host.Session.LearnGroupsAsync(default);

        which = which.Trim();
        // Group is compared by ID after FirstOrDefault, so a missing match comes back with a zero
        // ID; the null UUID is refused here so it can't be mistaken for a found group.
        if (UUID.TryParse(which, out UUID goal) && goal == UUID.Zero)
            throw new ApiError("The null UUID (all zeros) isn't a group.");

        if (UUID.TryParse(which, out goal))
        {
            Group exact = groups.FirstOrDefault(g => g.ID == goal);
            // A zero ID here means FirstOrDefault found no group with this UUID.
            if (exact.ID == UUID.Zero)
                throw new ApiError("The avatar isn't in a group with that UUID.");
            return (exact.ID, exact.Name);
        }

        // An exact name (ignoring case) wins before partial matching, so a name that is also part
        // of longer names still resolves to one group.
        Group byName = groups.FirstOrDefault(g =>
            string.Equals(g.Name, which, StringComparison.OrdinalIgnoreCase));
        if (byName.ID != UUID.Zero) return (byName.ID, byName.Name);

        List<Group> partial = groups.Where(g =>
            g.Name.Contains(which, StringComparison.OrdinalIgnoreCase)).ToList();
        if (partial.Count == 1) return (partial[0].ID, partial[0].Name);

        // Reached with no matches or with two or more; the list names at most ten of them.
        throw new ApiError(partial.Count == 0
            ? $"The avatar isn't in a group matching \"{which}\"."
            : $"Several groups match: {string.Join(", ", partial.Take(10).Select(g => g.Name))}.");
    }

    /// <summary>The session and the parts of a worn HUD, given as the attachment's
    /// object UUID or as the inventory item it was worn from.</summary>
    private static async Task<(SlSession session, HudOf hud)> HudArgAsync(ApiContext ctx, ApiArgs a)
    {
        AvatarHost host = await ctx.OnlineAsync();
        SlSession s = host.Session;
        string raw = a.Need("hud").Trim();
        UUID objectId = UUID.Zero;
        UUID itemId = UUID.Zero;
        string label;

        // A UUID counts as an object UUID only when it is currently attached; any other value,
        // including other UUIDs, is looked up as an inventory entry.
        if (UUID.TryParse(raw, out UUID id) && s.Attachments().Any(att => att.Object == id))
        {
            objectId = id;
            label = "the temporary HUD";
            UUID item = s.Attachments().First(att => att.Object == id).Item;
            // The label falls back to "the temporary HUD" and the item stays zero when the
            // attachment has no item or the loaded inventory doesn't know it.
            if (item != UUID.Zero && host.Model.Invoke() is { } model)
            {
                // The inventory model is locked while its items are read.
                lock (model)
                {
                    if (model.Items.TryGetValue(item, out InvItem? known))
                    {
                        label = known.Name;
                        itemId = item;
                    }
                }
            }
        }
        else
        {
            InvItem entry = EntryAt(host.Model.Invoke() ?? throw new ApiError("The inventory isn't loaded yet."), raw, false) as InvItem
                ?? throw new ApiError("hud has to be a worn HUD's item (wearing lists them).");
            label = entry.Name;
            itemId = entry.Id;
            // A worn item that isn't attached in this region has no object, so the zero UUID
            // becomes a refusal.
            objectId = s.AttachmentObject(entry.Id, entry.Name)?.Id ?? UUID.Zero;
            if (objectId == UUID.Zero)
                throw new ApiError($"{entry.Name} isn't attached in this region (wearing lists what is).");
        }

        HudOf hud = await s.HudPartsAsync(objectId, label, false, ctx.Ct)
            ?? throw new ApiError($"{label} isn't attached in this region.");
        if (!RlvWear.IsHudPoint(hud.Point))
            throw new ApiError($"{label} isn't worn as a HUD (object_contents and touch_object are for other things).");
        // The returned HUD's Item is the inventory item found here, or zero when none was found.
        return (s, hud with { Item = itemId });
    }

    // -----------------------------------------------------------------------
    // join_group — join an open, free group by its UUID.
    // -----------------------------------------------------------------------
    private static async Task<JsonObject> doJoinGroupAsync(ApiContext ctx, ApiArgs a)
    {
        AvatarHost host = await ctx.OnlineAsync();
        if (!UUID.TryParse(a.Need("group").Trim(), out UUID id) || id == UUID.Zero)
            throw new ApiError("\"group\" is the group's UUID (find_group gives it).");

        SlSession s = host.Session;
        // Membership is checked first, so joining a group the avatar is already in is answered
        // without an error.
        if ((await s.LearnGroupsAsync(ctx.Ct)).Any(g => g.ID == id))
            return new JsonObject { ["said"] = "Already in that group." };

        Group group = await s.GroupProfileAsync(id, ctx.Ct)
            ?? throw new ApiError("The grid didn't send that group's profile.");
        if (!group.OpenEnrollment)
            throw new ApiError($"{group.Name} is by invitation only.");
        // Any fee above zero is refused, so programs never spend money joining.
        if (group.MembershipFee > 0)
            throw new ApiError($"Joining {group.Name} costs L${group.MembershipFee:N0}: programs only join free groups (join it in MC's window).");

        if (!await s.JoinGroupAsync(id, ctx.Ct))
            throw new ApiError($"The grid didn't let the avatar join {group.Name} (it may be in too many groups, or the group closed).");

        // Listeners are told about the change only after the grid accepted the join.
        host.NotifyChanged();
        return new JsonObject
        {
            ["said"] = $"Joined {group.Name}.",
            ["chat"] = $"group:{id}",
        };
    }

    /// <summary>The object whose contents "object" names: one near the avatar, by UUID or by name.</summary>
    private static async Task<(AvatarHost, SlSession, ContentsOf)> BoxArgAsync(ApiContext ctx, ApiArgs a)
    {
        var (h, s, o) = await ObjectArgAsync(ctx, a);
        return (h, s, new ContentsOf(o.Id, o.LocalId, o.Name, o.Flags, false));
    }

    /// <summary>An object's contents, or a clear refusal.</summary>
    private static async Task<List<ContentItem>> ContentsOfAsync(SlSession s, ContentsOf o, CancellationToken ct)
    {
        var (items, why) = await s.ObjectContentsAsync(o, ct);
        return items ?? throw new ApiError($"Can't read {o.Name}'s contents: {why}.");
    }

    /// <summary>The content item "what" names (its UUID or its whole name), or a clear refusal.</summary>
    private static ContentItem Inside(List<ContentItem> items, ContentsOf o, string what)
        => FindContent(items, UUID.TryParse(what.Trim(), out var id) ? id : UUID.Zero, what)
            ?? throw new ApiError($"Nothing called \"{what.Trim()}\" in {o.Name} (object_contents lists what's there).");

    /// <summary>wear and take_off: what "item" names, planned as the window plans a wear (RLV's limits
    /// included) and carried out, one outfit change at a time per avatar.</summary>
    private static async Task<JsonObject> WearAsync(ApiContext ctx, ApiArgs a, WearAction how, int point)
    {
        var (h, m, _) = await InventoryAsync(ctx);
        var s = h.Session;
        var picked = EntryAt(m, a.Need("item"));
        var gate = AvatarHost.WearGate(h.AgentId);
        await gate.WaitAsync(ctx.Ct);
        try
        {
            var rlv = new RlvContext(s.Attachments(), null);
            WearPlan plan;
            lock (m) plan = RlvWear.PlanPicked(m, s.Rlv, rlv, [picked], how, point);
            string done = plan.IsEmpty ? "nothing to change" : await s.ApplyWearAsync(plan, m, ctx.Ct);
            if (!plan.IsEmpty)
            {
                // The grid is given a moment before Current Outfit is read back, as in the window.
                await Task.Delay(1500, ctx.Ct);
                await new OpRunner(s).RefreshTreeAsync(m, SlSession.CofOf(m), ctx.Ct);
            }
            var o = new JsonObject { ["said"] = $"{picked.Name}: {done}." };
            if (plan.Refused.Count > 0)
                o["held_back"] = new JsonArray(plan.Refused.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
            return o;
        }
        finally { gate.Release(); }
    }

    /// <summary>An experience for the parcel's lists: they take experiences by UUID only.</summary>
    private static Task<(UUID, string)> ResolveExperienceAsync(AvatarHost h, string what)
        => UUID.TryParse(what.Trim(), out var id) && id != UUID.Zero
            ? Task.FromResult((id, $"the experience {id}"))
            : throw new ApiError("An experience is given by its UUID.");

    /// <summary>Whether a name matches what was asked for, as the window's name searches match.</summary>
    private static bool Matches(string name, string what) => NameMatcher.Build(what)(name);

    /// <summary>The bits of a profile's interest mask the comma-separated names pick; the mask as it
    /// was when none are given.</summary>
    private static uint Pick(string? words, string[] names, uint current)
    {
        if (words is null) return current;
        uint mask = 0;
        foreach (var w in words.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int i = Array.FindIndex(names, n => n.Equals(w, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new ApiError($"No \"{w}\": {string.Join(", ", names)}.");
            mask |= 1u << i;
        }
        return mask;
    }

    /// <summary>A parcel's access or ban list: each person with their name, and when a timed entry ends.</summary>
    private static async Task<JsonNode> AccessListJsonAsync(SlSession s, IReadOnlyList<LandEntry> list)
    {
        var unknown = list.Select(e => e.Id).Where(id => s.KnownName(id) is null).ToList();
        if (unknown.Count > 0) await s.NamesAsync(unknown);
        return new JsonArray(list.Select(e => (JsonNode)new JsonObject
        {
            ["id"] = e.Id.ToString(), ["name"] = s.KnownName(e.Id),
            // 0 means no end.
            ["until"] = e.Until > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.Until).ToString("o") : null,
        }).ToArray());
    }

    /// <summary>A parcel's experience list: the experiences' UUIDs.</summary>
    private static JsonNode ExperienceListJson(IReadOnlyList<LandEntry> list)
        => new JsonArray(list.Select(e => (JsonNode?)JsonValue.Create(e.Id.ToString())).ToArray());

    /// <summary>An item type's label, as the inventory panels show it.</summary>
    private static string TypeLabel(string type) => TypeNames.Label(type);
}
