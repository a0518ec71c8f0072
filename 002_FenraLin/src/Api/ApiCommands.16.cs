using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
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
    private static async Task<(AvatarHost host, ContactBook book)> OnlineAsync(ApiContext ctx)
    {
        AvatarHost host = await ctx.OnlineAsync();
        return (host, ContactBook.For(host.Session.AgentId));
    }

    /// <summary>Resolve a group from <c>group:Name</c>'s value (a UUID, a full name,
    /// or a unique part of one) to (id, name), or a clear refusal.</summary>
    private static async Task<(UUID id, string name)> LearnedGroupAsync(AvatarHost host, string which)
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
    private static async Task<(SlSession session, HudOf hud)> WornHudAsync(ApiContext ctx, ApiArgs a)
    {
        AvatarHost host = await ctx.OnlineAsync();
        SlSession s = host.Session;
        string raw = a.Need("hud").Trim();
        UUID objectId = UUID.Zero;
        UUID itemId = UUID.Zero;
        string label;

        // A UUID counts as an object UUID only when it is currently attached; any other value,
        // including other UUIDs, is looked up as an inventory entry.
        if (UUID.TryParse(raw, out UUID id) && s.Attachments().Any(att => att.Id == id))
        {
            objectId = id;
            label = "the temporary HUD";
            UUID item = s.Attachments().First(att => att.Id == id).Item;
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
}
