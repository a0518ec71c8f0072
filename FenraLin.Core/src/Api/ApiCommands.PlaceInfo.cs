/*
 * Three API commands each return a JSON reply after first getting an online host. The place lookup
 * parses an id, asks the session for that place's info, and builds a summary with a rounded
 * position, the owner's name and a rating label. The rename command checks the rules and builds
 * its change under a lock on the inventory, then applies the change after the lock is released.
 * The notice command fetches a notice and works out a readable sender name before filling in its
 * fields.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    public static async Task<JsonObject> PlaceInfoAsync(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var session = host.Session;
        var raw = a.Need("place").Trim();

        // Rejects text that isn't a UUID, and also the zero UUID, so only a real id reaches the
        // grid query.
        if (!UUID.TryParse(raw, out var id) || id == UUID.Zero)
            throw new ApiError("\"place\" is a place's id from find_place.");

        var info = await session.PlaceInfoAsync(id, ctx.Ct);
        if (info == null)
            throw new ApiError("The grid didn't say where that place is (is it a place's id from find_place?).");

        var slurl = SlSession.SlurlOf(info.Value);
        // A zero OwnerID means no owner is known, so no name lookup is made and both owner fields
        // come out null.
        string owner = info.Value.OwnerID != UUID.Zero
            ? await session.NameAsync(info.Value.OwnerID)
            : null;

        return new JsonObject
        {
            ["id"] = id.ToString(),
            ["name"] = info.Value.Name,
            ["region"] = info.Value.SimName,
            ["position"] = new JsonObject
            {
                ["x"] = Math.Round(slurl.X, 1),
                ["y"] = Math.Round(slurl.Y, 1),
                ["z"] = Math.Round(slurl.Z, 1)
            },
            ["slurl"] = slurl.ToString(),
            ["owner"] = owner,
            ["owner_id"] = info.Value.OwnerID == UUID.Zero ? null : info.Value.OwnerID.ToString(),
            ["area"] = info.Value.ActualArea,
            ["traffic"] = (long)info.Value.Dwell,
            ["rating"] = info.Value.Mature ? "moderate or adult" : "general",
            ["description"] = info.Value.Description.Length > 0 ? info.Value.Description : null
        };
    }

    public static async Task<JsonObject> RenameItemAsync(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, q) = await InventoryAsync(ctx);
        var newName = CheckName(a.Need("name"));
        var entry = EntryAt(inv, a.Need("item"), false);
        string oldName;
        InvOp op;
        // The rule check, the same-name shortcut and the capture of the old name all run under one
        // lock, so they see the same inventory state. The awaited apply comes after the lock,
        // since C# doesn't allow await inside a lock.
        lock (inv)
        {
            var stop = InvRules.WhyNotRenamable(inv, q, entry);
            if (stop != null) throw new ApiError($"\"{entry.Name}\" can't be renamed: {stop}.");
            // A rename to the current name returns early, and no change is built or applied.
            if (entry.Name == newName)
                return new JsonObject { ["said"] = $"Already called \"{newName}\"." };
            oldName = entry.Name;
            // Folders and items need different op types, but both carry the same old and new
            // names.
            op = entry is InvFolder f
                ? new RenameFolderOp { Target = f.Id.ToString(), TargetName = f.Name, OldName = f.Name, NewName = newName }
                : new UpdateItemOp   { Target = entry.Id.ToString(), TargetName = entry.Name, OldName = entry.Name, NewName = newName };
        }
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = $"Renamed \"{oldName}\" to \"{newName}\".", ["change"] = op.Id };
    }

    public static async Task<JsonObject> NoticeAsync(ApiContext ctx, ApiArgs a)
    {
        var host = await ctx.OnlineAsync();
        var n = await NoticeAsync(host, a.Need("notice"), ctx.Ct);
        // FromName is kept unless it is empty or is itself UUID text. In that case the name is
        // looked up by FromId, and if the lookup returns null, FromName is used after all.
        var from = n.FromName.Length > 0 && !UUID.TryParse(n.FromName, out _)
            ? n.FromName
            : await host.Session.NameAsync(n.FromId) ?? n.FromName;

        return new JsonObject
        {
            ["group_id"] = n.GroupId != UUID.Zero ? n.GroupId.ToString() : null,
            ["group"] = n.GroupId != UUID.Zero ? host.Session.GroupName(n.GroupId) : null,
            ["subject"] = n.Subject,
            ["text"] = n.Body,
            ["from_id"] = n.FromId.ToString(),
            ["from_name"] = from,
            ["sent"] = n.When.ToUniversalTime().ToString("o"),
            ["attachment"] = n.HasAttachment ? n.AttachmentName : null,
            ["attachment_type"] = n.HasAttachment ? n.AttachmentType.ToString().ToLowerInvariant() : null
        };
    }
}
