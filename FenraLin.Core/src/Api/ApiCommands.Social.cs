using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.Api;

/// <summary>
/// The CLI verbs for groups, paying and the cleanup list.
/// Each takes an <see cref="ApiContext"/> and the <see cref="ApiArgs"/>, and returns the JSON to print.
/// </summary>
public static partial class ApiCommands
{
    /// <summary>One group: the grid's fresh profile, and whether the avatar is in it.</summary>
    static async Task<JsonObject> GroupInfo(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var key = await AnyGroupAsync(host, a.Need("group"));
        var g = await host.Session.GroupProfileAsync(key, ctx.Ct)
                ?? throw new ApiError("The grid didn't send that group's profile.");
        // Membership comes from the avatar's own group list, not from the profile.
        var member = (await host.Session.LearnGroupsAsync(ctx.Ct)).Any(x => x.ID == key);
        return new JsonObject
        {
            ["id"]           = key.ToString(),
            ["name"]         = g.Name,
            ["charter"]      = g.Charter,
            ["open_enrollment"] = g.OpenEnrollment,
            ["fee"]          = g.MembershipFee,
            ["members"]      = g.GroupMembershipCount > 0 ? g.GroupMembershipCount : null,
            ["mature"]       = g.MaturePublish,
            ["member"]       = member,
            ["founder"]      = g.FounderID == UUID.Zero ? null : await host.Session.NameAsync(g.FounderID) ?? g.FounderID.ToString(),
        };
    }

    /// <summary>Look groups up on the grid by name, as the Search window does.</summary>
    static async Task<JsonObject> FindGroup(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        string name = a.Need("name").Trim();
        int max = a.Max(20, 100);
        var hits = DirHit.Ranked(await host.Session.SearchDirectoryAsync(DirKind.Groups, name, ctx.Ct), name);
        return new JsonObject
        {
            ["groups"] = new JsonArray(hits.Take(max).Select(g => (JsonNode)new JsonObject
            {
                ["id"] = g.Id.ToString(), ["name"] = g.Name, ["members"] = g.Members > 0 ? g.Members : null,
            }).ToArray()),
            ["more"] = hits.Count > max ? true : null,
        };
    }

    /// <summary>Offer an item or folder to someone, as the window's give does: through the change queue.</summary>
    static async Task<JsonObject> Give(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var (who, name) = await PersonAsync(host, a.Need("to"));
        if (host.Session.Rlv.CheckGive(who) is { } restricted)
            throw new ApiError($"Can't give to {name}: {restricted} (RLV).");
        var give = EntryAt(inv, a.Need("item"));
        lock (inv)
        {
            if (InvRules.WhyNotGivable(inv, ops, give, inv.WornItemIds()) is { } why)
                throw new ApiError($"\"{give.Name}\" can't be given: {why}.");
        }
        var op = new GiveOp
        {
            Target = give.Id.ToString(), TargetName = give.Name, IsFolder = give.IsFolder,
            Recipient = who.ToString(), RecipientName = name,
        };
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = $"Offered \"{give.Name}\" to {name}: they accept or decline.", ["change"] = op.Id };
    }

    /// <summary>Offer someone a teleport to where the avatar is.</summary>
    static async Task<JsonObject> OfferTeleportCmd(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var (who, name) = await PersonAsync(host, a.Need("to"));
        host.Session.OfferTeleport(who, a.Str("message") ?? "Join me in " + host.Session.RegionName + "!");
        return new JsonObject { ["said"] = $"Offered {name} a teleport." };
    }

    /// <summary>Ask someone for a teleport offer to where they are.</summary>
    static async Task<JsonObject> RequestTeleportCmd(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        if (host.Session.Rlv.Blocks("tprequest"))
            throw new ApiError("Requesting teleports is blocked by " + host.Session.Rlv.Holder("tprequest") + " (RLV).");
        var (who, name) = await PersonAsync(host, a.Need("from"));
        host.Session.RequestTeleport(who, a.Str("message") ?? "May I come to you?");
        return new JsonObject { ["said"] = $"Asked {name} for a teleport." };
    }

    /// <summary>Offer someone friendship; they answer in their viewer.</summary>
    static async Task<JsonObject> OfferFriendshipCmd(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var (who, name) = await PersonAsync(host, a.Need("who"));
        if (who == host.AgentId) throw new ApiError("The avatar can't be its own friend.");
        // RightsGiven is null for anyone who isn't a friend.
        if (host.Session.RightsGiven(who) is not null) return new JsonObject { ["said"] = $"{name} is a friend already." };
        host.Session.OfferFriendship(who, a.Str("message") ?? "Would you be my friend?");
        return new JsonObject { ["said"] = $"Offered {name} friendship." };
    }

    /// <summary>End a friendship.</summary>
    static async Task<JsonObject> EndFriendshipCmd(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var (who, name) = await PersonAsync(host, a.Need("who"));
        if (host.Session.RightsGiven(who) is null) throw new ApiError($"{name} isn't a friend (friends lists them).");
        host.Session.EndFriendship(who);
        return new JsonObject { ["said"] = $"Ended the friendship with {name}." };
    }

    /// <summary>Change what a friend may do; what isn't given stays as it is.</summary>
    static async Task<JsonObject> FriendRightsCmd(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var (who, name) = await PersonAsync(host, a.Need("who"));
        if (host.Session.RightsGiven(who) is not { } now) throw new ApiError($"{name} isn't a friend (friends lists them).");
        (bool Online, bool Map, bool Modify) rights = (a.Bool("online") ?? now.Online, a.Bool("map") ?? now.Map, a.Bool("modify") ?? now.Modify);
        // Unchanged rights don't spend a packet.
        if (rights != now) host.Session.GiveRights(who, rights.Online, rights.Map, rights.Modify);
        return new JsonObject
        {
            ["said"] = rights == now ? $"{name}'s rights stay as they were." : $"Changed what {name} may do.",
            ["online"] = rights.Online, ["map"] = rights.Map, ["modify"] = rights.Modify,
        };
    }

    /// <summary>
    /// Leave a group.
    /// </summary>
    static async Task<JsonObject> LeaveGroup(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var (key, name) = await GroupAsync(host, a.Need("group"));
        host.Session.LeaveGroup(key);                       // no answer comes back
        // Leaving gets no reply, so this waits a fixed time before telling listeners, to give the
        // grid time to drop the group.
        await Task.Delay(2500, ctx.Ct);
        host.NotifyChanged();
        return new JsonObject { ["said"] = $"Left {name}." };
    }

    /// <summary>
    /// Wear a group's tag, with one of the avatar's titles in it if asked. "none" takes the tag off again.
    /// </summary>
    static async Task<JsonObject> SetGroupTag(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var s = host.Session;
        var block = s.Rlv.CheckSetGroup();
        if (block != null) throw new ApiError($"Not changed: {block} (RLV).");

        var want = a.Need("group").Trim();
        if (want.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            // Activating the zero key takes off whatever tag is worn.
            await s.ActivateGroupAsync(UUID.Zero, ctx.Ct);
            host.NotifyChanged();
            return new JsonObject { ["said"] = "Wearing no group tag." };
        }
        var (key, name) = await GroupAsync(host, want);
        string? titleSaid = null;
        var wantTitle = a.Str("title");
        if (!string.IsNullOrEmpty(wantTitle))
        {
            var titles = await s.GroupTitlesAsync(key, ctx.Ct);
            var t = titles.FirstOrDefault(x => x.Title.Equals(wantTitle.Trim(), StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault gives a default entry with an empty RoleID when nothing matches, so
            // the second search tells "not found" apart from a real title whose role ID is zero.
            if (t.RoleID == UUID.Zero && !titles.Any(x => x.Title.Equals(wantTitle.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new ApiError($"No title \"{wantTitle}\" for the avatar in {name}; its titles there: "
                                    + string.Join(", ", titles.Select(x => x.Title.Length > 0 ? $"\"{x.Title}\"" : "(no title)")) + ".");
            // The title is set before the group is activated, so the tag shows the chosen title as
            // soon as it is worn.
            s.ActivateTitle(key, t.RoleID);                 // a member's titles are their own roles
            titleSaid = t.Title;
        }
        await s.ActivateGroupAsync(key, ctx.Ct);
        host.NotifyChanged();
        return new JsonObject { ["said"] = $"Wearing {name}'s tag" + (titleSaid is { Length: > 0 } ? $" (\"{titleSaid}\")" : "") + "." };
    }

    /// <summary>
    /// Invite an avatar to a group the avatar may invite to, into Everyone or into one role.
    /// </summary>
    static async Task<JsonObject> InviteToGroup(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var s = host.Session;
        var c = await GroupAsync(host, a.Need("group"));
        var key = c.Item1;
        var name = c.Item2;
        var mine = (await s.LearnGroupsAsync(ctx.Ct)).FirstOrDefault(x => x.ID == key);
        // The avatar's powers come from its own membership entry; if it isn't a member, the
        // default entry has no powers and inviting is refused.
        if ((mine.Powers & GroupPowers.Invite) == 0)
            throw new ApiError($"The avatar's roles in {name} don't allow inviting.");
        c = await PersonAsync(host, a.Need("who"));
        var who = c.Item1;
        var person = c.Item2;
        var role = UUID.Zero;
        var roleSaid = "Everyone";
        var wantRole = a.Str("role");
        // With no role given, or "Everyone", the zero key stays as the role.
        if (!string.IsNullOrEmpty(wantRole) && !wantRole.Trim().Equals("Everyone", StringComparison.OrdinalIgnoreCase))
        {
            var roles = await s.GroupRolesAsync(key, ctx.Ct)
                        ?? throw new ApiError($"The grid didn't send {name}'s roles.");
            var r = roles.Values.FirstOrDefault(x => x.Name.Equals(wantRole.Trim(), StringComparison.OrdinalIgnoreCase));
            if (r.ID == UUID.Zero) throw new ApiError($"No role \"{wantRole}\" in {name}: {string.Join(", ", roles.Values.Select(x => x.Name))}.");
            // A named role also needs one of the assign powers, checked only after the role is
            // found, so an unknown name is reported first.
            if ((mine.Powers & (GroupPowers.AssignMember | GroupPowers.AssignMemberLimited)) == 0)
                throw new ApiError($"The avatar's roles in {name} only allow inviting to Everyone.");
            role = r.ID;
            roleSaid = r.Name;
        }
        s.InviteToGroup(key, who, role);
        return new JsonObject { ["said"] = $"Invited {person} to {name} ({roleSaid})." };
    }

    /// <summary>
    /// Pay an avatar some L$ from the one this agent works as. Two limits for programs hold: one payment, and one
    /// day's total. The avatar's own RLV may forbid it.
    /// </summary>
    static async Task<JsonObject> Pay(ApiContext ctx, ApiArgs a)
    {
        var grant = ctx.Grant;
        // Both limits must be positive: a zero or negative value in either one means programs may
        // not pay at all.
        if (grant.PayEach <= 0 || grant.PayDay <= 0)
            throw new ApiError("Programs can't pay with this avatar until both L$ limits are set in Preferences → API (at a time, and a day), or with --grant's --pay-each and --pay-day.");
        var amount = a.Int("amount") ?? throw new ApiError("\"amount\" is needed.");
        if (amount <= 0) throw new ApiError("The amount has to be at least L$1.");
        // The per-payment limit is checked before going online, so an oversized amount fails
        // without touching the grid.
        if (amount > grant.PayEach) throw new ApiError($"That's over the limit of L${grant.PayEach:N0} a payment.");
        var host = await ctx.OnlineAsync();
        var s = host.Session;
        var (who, name) = await PersonAsync(host, a.Need("to"));
        if (who == host.AgentId) throw new ApiError("That's this avatar.");
        var restr = s.Rlv.CheckPay(who);
        if (restr != null) throw new ApiError($"Not paid: {restr} (RLV).");
        // The balance is only checked when the session knows it; otherwise the grid has to refuse
        // the payment itself.
        if (s.BalanceKnown && amount > s.Balance)
            throw new ApiError($"Not enough L$: the balance is L${s.Balance:N0}.");
        // counted before paying: without an answer the money may still have gone
        if (PayLedger.Today(grant.Avatar) + amount > grant.PayDay)
            throw new ApiError($"That's over the day's limit: L${PayLedger.Today(grant.Avatar):N0} of L${grant.PayDay:N0} paid by programs today.");
        // Added to the day's total before the payment is sent, so a call that gets no answer still
        // counts; only an explicit refusal takes it back off.
        PayLedger.Add(grant.Avatar, (int)amount);
        var r = await s.PayAsync(who, (int)amount, a.Str("reason") ?? "", ctx.Ct);
        if (r == null) throw new ApiError($"No answer from the grid about paying {name}: check the balance (status) before trying again. It counts towards today's limit.");
        if (!r.Success)
        {
            // the grid answered no: nothing left the avatar's wallet, so the day's total doesn't count it
            PayLedger.Add(grant.Avatar, -(int)amount);
            throw new ApiError("Not paid: " + (r.GridText.Length > 0 ? r.GridText : "the grid refused it") + ".");
        }
        return new JsonObject
        {
            ["said"]        = $"Paid {name} {MoneyText.Format((int)amount)}. Balance {MoneyText.Format(r.BalanceAfter)}.",
            ["balance"]     = r.BalanceAfter,
            ["paid_today"]  = PayLedger.Today(grant.Avatar),
        };
    }

    /// <summary>
    /// The cleanup list: the things one avatar decided to go through. Things that are gone or in the trash drop off it.
    /// </summary>
    static async Task<JsonObject> CleanupListCmd(ApiContext ctx, ApiArgs a)
    {
        var (host, model, _) = await InventoryAsync(ctx);

        // Sorts by decision in the order keep, sort, delete, undecided, and anything else last.
        static int rank(string? d) => d switch { "keep" => 0, "sort" => 1, "delete" => 2, "undecided" => 3, _ => 4 };
        var b = CleanupList.For(host.AgentId);
        var gone = new List<UUID>();
        var arr = new List<JsonNode?>();
        // The lock covers only the reads of the tree; entries to drop are collected and removed
        // after it is released.
        lock (model)                                         // the tree can change while it is read
        {
            foreach (var e in b.Snapshot().OrderBy(e => rank(e.Decision)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                var key = UUID.Parse(e.Id);
                var now = e.Folder ? (InvEntry?)model.Folders.GetValueOrDefault(key) : model.Items.GetValueOrDefault(key);
                // Entries whose thing no longer exists or sits under the trash are dropped from
                // the stored list, not only hidden from this answer.
                if (now == null || model.SystemAncestor(now, ["trash"]) != null) { gone.Add(key); continue; }
                arr.Add(new JsonObject
                {
                    ["id"] = e.Id, ["name"] = now.Name, ["folder"] = e.Folder ? true : null,
                    ["path"] = InvRules.FullPath(model, now), ["decision"] = e.Decision,
                    ["note"] = e.Note.Length > 0 ? e.Note : null,
                    ["added"] = e.Added.ToString("o"),
                });
            }
        }
        if (gone.Count > 0) b.Remove(host.AgentId, gone);
        return new JsonObject { ["cleanup"] = new JsonArray(arr.ToArray()) };
    }

    /// <summary>
    /// Put something on the avatar's cleanup list (a decision on it is optional), or take it off again.
    /// </summary>
    static async Task<JsonObject> EditCleanup(ApiContext ctx, ApiArgs a)
    {
        var (host, model, _) = await InventoryAsync(ctx);
        var e = EntryAt(model, a.Need("item"));
        var b = CleanupList.For(host.AgentId);
        // Library things and system folders are refused, and the check is made under the model's
        // lock like the other reads of the tree.
        lock (model)
            if (model.InLibrary(e) || ((e as InvFolder)?.IsSystem ?? false))
                throw new ApiError($"\"{e.Name}\" is {(model.InLibrary(e) ? "in the Library" : "a system folder")}: the cleanup list is for your own things.");

        if (a.Bool("remove") == true)
        {
            if (b.Remove(host.AgentId, [e.Id]) == 0) throw new ApiError($"\"{e.Name}\" isn't on the cleanup list.");
            return new JsonObject { ["said"] = $"{e.Name}: off the cleanup list." };
        }
        // A decision that is given but not recognised is an error; leaving it out passes null, so
        // Add decides what an entry gets by default.
        var decision = a.Str("decision") is { } d ? CleanupList.Decision(d) ?? throw new ApiError("decision is keep, sort, delete or undecided.") : null;
        // Checked before Add, so the message can say whether the thing is new to the list.
        var adding = !b.Contains(e.Id);
        b.Add(host.AgentId, [(e.Id, e.IsFolder, e.Name)], decision, a.Str("note"));
        // Read back from a snapshot so the answer shows the decision and note as stored, including
        // values kept from before.
        var now = b.Snapshot().First(x => x.Id == e.Id.ToString());
        return new JsonObject
        {
            ["said"] = $"{e.Name}: {(adding ? "on the cleanup list, " : "")}{now.Decision}.",
            ["decision"] = now.Decision, ["note"] = now.Note.Length > 0 ? now.Note : null,
        };
    }
}
