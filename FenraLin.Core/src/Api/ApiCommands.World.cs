/*
 * Carries out the world commands for an online session: listing nearby objects with filters,
 * describing one object, sitting on it, paying it, buying it, taking or copying it into inventory,
 * deleting it, returning it and blocking it. Most commands resolve their target through
 * ObjectArgAsync, then act through the session and answer with a JsonObject whose "said" explains
 * what happened. Spending goes through CheckSpend, which charges the day's PayLedger tally before
 * the grid is asked, so PayObject and BuyObject subtract the amount again when the grid refuses.
 * RLV restrictions hide names, hover text and location in the output.
 */
using System.Text.Json.Nodes;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Api;

/// <summary>The world commands: what's there, talking to it, and taking it (buying, taking, deleting).</summary>
public static partial class ApiCommands
{
    // ---------------------------------------------------------------- world

    private static async Task<JsonObject> NearbyObjects(ApiContext ctx, ApiArgs a)
    {
        var s = await FollowAsync(await ctx.OnlineAsync(), ctx.Ct);
        // A missing radius gives 32 m; any value is clamped to 1–256, so 1000 becomes 256 and 0
        // becomes 1.
        long radius = Math.Clamp(a.Int("radius") ?? 32, 1, 256);
        int max = a.Max(MaxWait, 200);
        string name = a.Str("name")?.Trim() ?? "";
        // Only an explicit true turns a filter on; false or a missing argument leaves it off.
        bool sale = a.Bool("for_sale") == true, scripted = a.Bool("scripted") == true;
        // The name filter is a case-insensitive substring test, and an empty name matches every
        // object.
        var all = s.NearbyObjects(radius)
            .Where(o => (name.Length == 0 || o.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                && (!sale || o.ForSale) && (!scripted || o.Scripted)).ToList();
        // Name lookups are needed only for the listed objects (the first max) that aren't the
        // avatar's own or group-owned, and whose owner isn't already known. The owner comes from
        // Facts when present, zero ids are dropped, and Distinct asks once per owner.
        var need = all.Take(max).Where(o => !o.YouOwn && o.Facts?.GroupOwned != true)
            .Select(o => o.Facts?.OwnerId ?? o.OwnerId).Where(id => id != LibreMetaverse.UUID.Zero
                && s.KnownName(id) == null).Distinct().ToList();
        bool hideNames = s.Rlv.Has("shownames"), hideHover = s.Rlv.Has("showhovertextall") || s.Rlv.Has("showhovertextworld");
        // Names aren't looked up when RLV hides them, because they wouldn't be shown anyway.
        if (!hideNames && need.Count > 0)
            await s.NamesAsync(need);
        // "count" is every match even when "objects" is cut to max; "unnamed" counts matches
        // without Facts and is null when there are none.
        var o2 = new JsonObject
        {
            ["region"] = s.Rlv.HidesLocation ? null : s.RegionName,
            ["count"] = all.Count,
            ["unnamed"] = all.Count(o => o.Facts == null) is > 0 and var u ? u : null,
            ["objects"] = new JsonArray([.. all.Take(max).Select(o => (JsonNode)ObjectJson(s, o, hideNames, hideHover))]),
        };
        // An empty result gets extra help: where it was measured from, up to three matches further
        // away, and a note.
        if (all.Count == 0)
        {
            var p = s.MyPosition();
            if (!s.Rlv.HidesLocation)
                o2["measured_from"] = new JsonObject { ["x"] = Math.Round(p.X, 1), ["y"] = Math.Round(p.Y, 1), ["z"] = Math.Round(p.Z, 1) };
            // The same filter is run again over 4096 m, and the first three matches are kept.
            var beyond = s.NearbyObjects(4096).Where(o => (name.Length == 0 || o.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                && (!sale || o.ForSale) && (!scripted || o.Scripted)).Take(3).ToList();
            o2["nearest_beyond"] = new JsonArray([.. beyond.Select(o => (JsonNode)new JsonObject
            {
                // A name is given only when Facts are known.
                ["id"] = o.Id.ToString(), ["name"] = o.Facts != null ? o.Name : null,
                ["distance"] = Math.Round(o.Distance, 1),
            })]);
            // Three cases: matches exist beyond the radius; the region has described no objects at
            // all; or nothing in the region matches.
            o2["note"] = beyond.Count > 0
                ? $"Nothing within {radius} m; the nearest that match are further away (nearest_beyond)."
                : s.NearbyObjects(4096).Count == 0
                    ? "The region hasn't described any objects yet; they come in over a few seconds after arriving."
                    : "Nothing in the region matches.";
        }
        return o2;
    }

    private static async Task<JsonObject> ObjectInfo(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await ObjectArgAsync(ctx, a);
        // Freshly fetched details win; when the fetch gives null, the cached Facts are used
        // instead.
        var details = await s.ObjectDetailsAsync(o.Id, ctx.Ct);
        var f = details ?? o.Facts;
        bool hideNames = s.Rlv.Has("shownames"), hideHover = s.Rlv.Has("showhovertextall") || s.Rlv.Has("showhovertextworld");
        // The record is copied with the merged facts so that ObjectJson sees them.
        var j = ObjectJson(s, o with { Facts = f }, hideNames, hideHover);
        if (f != null)
        {
            j["description"] = f.Description.Length > 0 ? f.Description : null;
            // The creator is shown only when names aren't hidden and a creator id is set.
            if (!hideNames && f.CreatorId != LibreMetaverse.UUID.Zero)
            {
                j["creator_id"] = f.CreatorId.ToString();
                j["creator"] = await s.NameAsync(f.CreatorId, ct: ctx.Ct);
            }
            // An unknown group name falls back to the group's id as text.
            j["group"] = f.GroupId != LibreMetaverse.UUID.Zero ? s.GroupName(f.GroupId) ?? f.GroupId.ToString() : null;
            j["next_owner"] = Perm.Format(f.NextOwnerMask);
            // A creation time within a year of DateTime.MinValue counts as unset and gives null.
            j["made"] = f.Created > DateTime.MinValue.AddYears(1)
                ? f.Created.ToString("yyyy-MM-dd") : null;
            j["touch_label"] = f.TouchName.Length > 0 ? f.TouchName : null;
            j["sit_label"] = f.SitName.Length > 0 ? f.SitName : null;
        }
        j["position"] = new JsonArray((JsonNode)Math.Round(o.Position.X, 1), Math.Round(o.Position.Y, 1), Math.Round(o.Position.Z, 1));
        // Media is fetched only for objects that have it; "media_problem" is written even when it
        // is null.
        if (o.HasMedia)
        {
            var (links, problem) = await s.ObjectMediaAsync(o, ctx.Ct);
            j["media"] = new JsonArray([.. MediaLinks.Of(links).Select(l => (JsonNode)new JsonObject
            {
                ["url"] = l.Url, ["home_page"] = l.Home ? true : null,
                ["faces"] = l.Faces,
            })]);
            j["media_problem"] = problem;
        }
        return j;
    }

    private static async Task<JsonObject> SitOnObject(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await ObjectArgAsync(ctx, a);
        string? why = await s.SitOnObjectAsync(o);
        // A non-null reason means the sit request wasn't sent.
        if (why != null) throw new ApiError("Not sitting: " + why + ".");
        return new JsonObject { ["said"] = "Asked to sit on " + o.Name + "; the region seats the avatar if there's room." };
    }

    /// <summary>Checks [amount] against the grant's L$ limits and the live balance, then charges the day's
    /// tally (the caller gives it back on failure).</summary>
    private static void CheckSpend(ApiContext ctx, SlSession s, int amount)
    {
        var g = ctx.Grant;
        // Both limits must be positive; with either at zero, programs can't spend.
        if (g.PayEach <= 0 || g.PayDay <= 0)
            throw new ApiError("Programs can't spend L$ with this avatar until both L$ limits are set "
                + "in Preferences → API (at a time, and a day).");
        if (amount > g.PayEach)
            throw new ApiError($"That's over the limit of L${g.PayEach:N0} a payment.");
        // The balance is checked only when it is known, so an unknown balance doesn't block the
        // payment.
        if (s.BalanceKnown && amount > s.Balance)
            throw new ApiError($"Not enough L$: the balance is L${s.Balance:N0}.");
        // For example, with L$900 spent today, an amount of 200 and a day's limit of 1000, 1100 >
        // 1000 and the payment is refused.
        if (PayLedger.Today(g.Avatar) + amount > g.PayDay)
            throw new ApiError($"That's over the day's limit: L${PayLedger.Today(g.Avatar):N0} of L${g.PayDay:N0} spent by programs today.");
        // The tally is charged before the grid is asked, so two payments made close together can't
        // both slip under the day's limit.
        PayLedger.Add(g.Avatar, amount);
    }

    private static async Task<JsonObject> PayObject(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await ObjectArgAsync(ctx, a);
        // The amount is required; a long value is cast to int.
        int amount = (int)(a.Int("amount") ?? throw new ApiError("\"amount\" is needed."));
        if (amount <= 0) throw new ApiError("The amount has to be at least L$1.");
        string? why = s.WhyNoBuy();
        if (why != null) throw new ApiError("Not paid: " + why + ".");
        if (!o.Payable) throw new ApiError(o.Name + " doesn't take payments.");
        // Every refusal that needs no grid call comes before the tally is charged, so those
        // refusals never touch it.
        CheckSpend(ctx, s, amount);
        var (r, why2) = await s.PayObjectAsync(o, amount, ctx.Ct);
        // A local reason or an explicit grid refusal gives the amount back to the tally.
        if (why2 != null || r is { Success: false })
        {
            PayLedger.Add(ctx.Grant.Avatar, -amount);
            throw new ApiError("Not paid: " + (why2 ?? (r!.GridText.Length > 0 ? r.GridText : "the grid refused it")) + ".");
        }
        // With no reason and no result, the payment may still have gone through, so the charge
        // stays in the tally.
        if (r == null)
            throw new ApiError("No answer from the grid about paying " + o.Name + ": check the balance before trying again. "
                + "It counts towards today's limit.");
        return new JsonObject { ["said"] = $"Paid {o.Name} {MoneyText.Format(amount)}. Balance {MoneyText.Format(r.BalanceAfter)}.",
            ["balance"] = r.BalanceAfter, ["paid_today"] = PayLedger.Today(ctx.Grant.Avatar) };
    }

    private static async Task<JsonObject> BuyObject(ApiContext ctx, ApiArgs a)
    {
        var (h, s, o) = await ObjectArgAsync(ctx, a);
        string? why = s.WhyNoBuy();
        if (why != null)
            throw new ApiError("Not bought: " + why + ".");
        // Cached Facts are used when present; otherwise the details are fetched.
        var f = o.Facts ?? await s.ObjectDetailsAsync(o.Id, ctx.Ct);
        if (f == null || !f.ForSale) throw new ApiError(o.Name + " isn't for sale.");
        if (o.YouOwn) throw new ApiError(o.Name + " is the avatar's own.");
        InventoryModel m = h.Model() ?? throw new ApiError("The inventory isn't loaded yet.");
        LibreMetaverse.UUID root, objects;
        lock (m)
        {
            // The root is the top-level root_inv folder outside the Library, and the Objects
            // folder is its direct child of type object.
            root = m.Folders.Values.FirstOrDefault(x => x.PreferredType == "root_inv" && !x.IsLibrary && x.ParentId == LibreMetaverse.UUID.Zero)?.Id ?? LibreMetaverse.UUID.Zero;
            objects = m.Folders.Values.FirstOrDefault(x => x.PreferredType == "object" && !x.IsLibrary && x.ParentId == root)?.Id ?? LibreMetaverse.UUID.Zero;
        }
        if (objects == LibreMetaverse.UUID.Zero || root == LibreMetaverse.UUID.Zero)
            throw new ApiError("Couldn't find the Objects folder.");
        // Free items skip the limit and balance checks and charge nothing.
        if (f.SalePrice > 0) CheckSpend(ctx, s, f.SalePrice);
        var (arrived, why2) = await s.BuyObjectAsync(o with { Facts = f }, objects, root, ctx.Ct);
        // An arrival comes with an empty reason; only a refusal has one.
        if (!arrived && why2 != null)
        {
            // The price is given back only if it was charged.
            if (f.SalePrice > 0) PayLedger.Add(ctx.Grant.Avatar, -f.SalePrice);
            throw new ApiError("Not bought: " + why2 + ".");
        }
        // Without an arrival or a reason, the purchase may still complete, so the charge stays and
        // the answer asks the program to check before buying again.
        return new JsonObject
        {
            ["said"] = arrived ? $"Bought {o.Name} for {MoneyText.Format(f.SalePrice)}; it's in the inventory."
                : $"Asked to buy {o.Name} for {MoneyText.Format(f.SalePrice)}; nothing has arrived and the grid hasn't said why "
                + "(20 seconds). It may still come (a delivered event says so); check the balance and find_items before buying again.",
            ["arrived"] = arrived,
            ["sells"] = f.SaleType switch { LibreMetaverse.SaleType.Original => "original", LibreMetaverse.SaleType.Copy => "copy", _ => "contents" },
        };
    }

    private static async Task<JsonObject> TakeObject(ApiContext ctx, ApiArgs a)
    {
        var (h, s, o) = await ObjectArgAsync(ctx, a);
        bool copy = a.Bool("copy") == true;
        // Copying needs copy permission; taking needs CanTake.
        if (copy ? !o.CanCopy : !o.CanTake)
            throw new ApiError(copy ? o.Name + " can't be copied by this avatar (it takes copy permission)."
                : o.Name + " can't be taken by this avatar (it isn't its own, or it may not modify it).");
        InventoryModel m = h.Model() ?? throw new ApiError("The inventory isn't loaded yet.");
        LibreMetaverse.UUID dest = LibreMetaverse.UUID.Zero, back = default;
        // A given folder has to be a real folder in the avatar's own inventory, not a Library or
        // virtual folder, and not anywhere under Trash.
        if (a.Str("folder") is { Length: > 0 } d)
        {
            if (EntryAt(m, d, true) is not InvFolder fo || fo.IsLibrary || fo.IsVirtual)
                throw new ApiError("That folder isn't in the avatar's inventory.");
            lock (m) { if (m.SystemAncestor(fo, "trash") != null) throw new ApiError("Not into Trash."); }
            dest = fo.Id;
        }
        else if (!copy && (await s.ObjectDetailsAsync(o.Id, ctx.Ct))?.FolderId is { } f)
            back = f;
        lock (m)
        {
            // That folder is used only if it is known, isn't in the Library, and isn't under Trash
            // or the inbox.
            if (dest == LibreMetaverse.UUID.Zero && back != LibreMetaverse.UUID.Zero
                && m.Folders.TryGetValue(back, out var bf) && !bf.IsLibrary && m.SystemAncestor(bf, "trash", "inbox") == null)
                dest = back;
            // Otherwise the take falls back to the Objects folder under the inventory root.
            if (dest == LibreMetaverse.UUID.Zero)
            {
                var root = m.Folders.Values.FirstOrDefault(x => x.PreferredType == "root_inv"
                        && !x.IsLibrary && x.ParentId == LibreMetaverse.UUID.Zero)?.Id ?? LibreMetaverse.UUID.Zero;
                dest = m.Folders.Values.FirstOrDefault(x => x.PreferredType == "object" && !x.IsLibrary && x.ParentId == root)?.Id
                    ?? LibreMetaverse.UUID.Zero;
            }
        }
        if (dest == LibreMetaverse.UUID.Zero)
            throw new ApiError("Couldn't find the Objects folder.");
        string where;
        // A destination that isn't in the model is reported as "Objects".
        lock (m) where = m.Folders.TryGetValue(dest, out var wf) ? m.PathOf(wf) : "Objects";
        string? why = s.DerezObjects([o], copy ? Derez.TakeCopy : Derez.Take, dest);
        if (why != null) throw new ApiError("Not taken: " + why + ".");
        return new JsonObject { ["said"] = (copy ? "Copying" : "Taking") + " " + o.Name + " into " + where + ".", ["folder"] = where };
    }

    private static async Task<JsonObject> DeleteObject(ApiContext ctx, ApiArgs a)
    {
        var (h, s, o) = await ObjectArgAsync(ctx, a);
        if (!o.CanTake)
            throw new ApiError(o.Name + " can't be deleted by this avatar (it isn't its own, or it may not modify it).");
        // With no model or no Trash folder, a zero id is passed as the destination.
        var trash = h.Model()?.Trash?.Id ?? LibreMetaverse.UUID.Zero;
        string? why = s.DerezObjects([o], Derez.Trash, trash);
        if (why != null) throw new ApiError("Not deleted: " + why + ".");
        // The wording depends on who owns the object, since a deleted object goes to its owner's
        // Trash.
        return new JsonObject { ["said"] = "Deleting " + o.Name + ": it goes to " + (o.YouOwn ? "the avatar's" : "its owner's") + " Trash." };
    }

    private static async Task<JsonObject> ReturnObject(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await ObjectArgAsync(ctx, a);
        // A return needs no destination folder, so a zero id is passed.
        string? why = s.DerezObjects([o], Derez.ReturnToOwner, LibreMetaverse.UUID.Zero);
        if (why != null) throw new ApiError("Not returned: " + why + ".");
        return new JsonObject { ["said"] = "Returning " + o.Name + " to its owner; if the land doesn't allow it, an alert says so (events)." };
    }

    private static async Task<JsonObject> BlockObject(ApiContext ctx, ApiArgs a)
    {
        var (_, s, o) = await ObjectArgAsync(ctx, a);
        // Blocking an object that is already blocked changes nothing and only says so.
        if (s.IsBlocked(o.Id))
            return new JsonObject { ["said"] = o.Name + " was already blocked." };
        s.Block(o.Id, o.Name, true);
        return new JsonObject { ["said"] = o.Name + " is blocked." };
    }
}
