/*
 * Answers the tool commands whose replies carry data: it copies a notecard's embedded items into
 * inventory and says where each landed, returns a texture as base64 PNG, builds a named report,
 * lists duplicate groups, and lists the filing rules. Each command first awaits InventoryAsync for
 * the avatar and its inventory model. Every read of that shared model happens inside lock (model).
 * Heavier work such as decoding, report building and the duplicate search runs under Task.Run, and
 * the report and duplicate searches hold the lock there too. Failures reach the caller as ApiError
 * with a readable message, and optional reply fields are null when they don't apply.
 */
namespace FenraLin.Api;

using System.Text.Json.Nodes;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using ApiOut = System.Text.Json.Nodes.JsonObject;
using FenraLin.Net;
using FenraLin.Ops;

/// <summary>
/// Tool commands with answers worth more than a confirmation: what was
/// copied out, picture bytes, titles, listings, duplicate groups, rules.
/// </summary>
public static partial class ApiCommands
{
    // ---- the notecard's items, copied out ---------------------------------
    //
    // Where the copies land: each in the first inventory folder whose
    // preferred type is the item's type; an item no such folder takes
    // lands in the inventory's root folder.
    private static async Task<ApiOut> CopyFromNotecard(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost avatar, InventoryModel model, var ops) = await InventoryAsync(ctx);
        (InvItem it, LindenNotecard nc) = await NotecardAsync(ctx, avatar, model, a.Need("item"));
        // An empty notecard is rejected before anything is copied.
        if (nc.Items.Count == 0) throw new ApiError($"\"{it.Name}\" has no embedded items.");

        // By default every embedded item is copied; "items" replaces that with a comma list of
        // indices. For example, "0, 2" gives nc.Item(0) and nc.Item(2), and a token that isn't a
        // number, or an index Item returns null for, fails the whole command before any copy.
        var items = nc.Items.ToList();
        string? listed = a.Str("items");
        if (listed is { Length: > 0 })
        {
            // A value made only of commas or blanks yields no tokens, so nothing is copied and the
            // reply reports 0 items.
            items = [];
            foreach (string token in listed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                items.Add((int.TryParse(token, out var i) ? nc.Item(i) : null) ?? throw new ApiError($"\"{token}\" isn't one of the notecard's items (notecard_items lists them)."));
        }

        InvFolder? root;
        // The fallback destination is the first non-library root whose preferred type is root_inv;
        // it can be null.
        lock (model)
            root = model.Roots.FirstOrDefault(r => r.PreferredType == "root_inv" && !r.IsLibrary);

        // Where each item lands - by type - remembering what was there
        // BEFORE (what is there after that is new) - then one per-folder
        // refresh covers every distinct destination.
        var wanted = new List<(EmbeddedItem item, InvFolder dest, HashSet<LibreMetaverse.UUID> before)>();
        foreach (EmbeddedItem item in items)
        {
            InvFolder? dest;
            HashSet<LibreMetaverse.UUID> before;
            // The destination is chosen and its current item ids are snapshotted under the same
            // lock, before the copy. After the refresh, an item counts as new only if its id is
            // missing from that snapshot.
            lock (model)
            {
                dest = model.Folders.Values.FirstOrDefault(f => f.PreferredType == item.AssetType && !f.IsLibrary)
                       ?? root;
                before = dest?.Items.Select(i => i.Id).ToHashSet() ?? [];
            }
            // With neither a matching typed folder nor a root, the item is skipped without a copy
            // request, and it appears in neither copied nor not_copied.
            if (dest is null) continue;
            // Copies are requested one at a time. Cancelling ctx.Ct stops the remaining ones.
            await avatar.Session.CopyFromNotecardAsync(it.Id, item.ItemId, dest.Id, ctx.Ct);
            wanted.Add((item, dest, before));
        }
        // Give the grid a moment, then read every destination folder
        // again so the model catches up with the copies.
        await Task.Delay(1500, ctx.Ct);
        // Several items can share a destination, so each distinct folder is refreshed once rather
        // than once per item.
        var runner = new OpRunner(avatar.Session);
        foreach (InvFolder f in wanted.Select(w => w.dest).Distinct())
            await runner.RefreshTreeAsync(model, f.Id, ctx.Ct);
        // Listeners are notified only after every refresh, so they see the copies.
        avatar.NotifyChanged();

        var copied = new JsonArray();
        var notCopied = new List<string>();
        foreach ((EmbeddedItem item, InvFolder dest, HashSet<LibreMetaverse.UUID> before) in wanted)
        {
            InvItem found;
            // An item is found when it is in its destination, wasn't there before, and has the
            // same name as the embedded item.
            lock (model)
                found = model.Items.Values.FirstOrDefault(i => i.ParentId == dest.Id
                                                               && !before.Contains(i.Id)
                                                               && i.Name == item.Name)!;
            // No match means the grid didn't produce the copy, for example when a notecard refuses
            // copies out of it.
            if (found is not null)
                lock (model)
                    copied.Add(new JsonObject {
                        ["name"] = found.Name, ["id"] = found.Id.ToString(),
                        ["path"] = InvRules.FullPath(model, found)});
            else
                notCopied.Add(item.Name);
        }
        // For example, with three items wanted and two found, "said" names the missing one and
        // not_copied lists it. When everything arrived, not_copied is null.
        return new JsonObject { ["said"] = notCopied.Count == 0
                               ? $"Copied {copied.Count} item(s) out of \"{it.Name}\"."
                               : $"Copied {copied.Count} item(s); the grid didn't copy {string.Join(", ", notCopied)} (it refuses copies out of some notecards)."
                              , ["copied"] = copied
                              , ["not_copied"] = notCopied.Count == 0 ? null
                                    : new JsonArray(notCopied.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()) };
    }

    // ---- picture bytes -----------------------------------------------------

    /// <summary>
    /// Shows a texture or snapshot item: the texture's bytes, decoded and
    /// converted to PNG.
    /// </summary>
    private static async Task<ApiOut> ViewTexture(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost avatar, InventoryModel model, _) = await InventoryAsync(ctx);
        // "item" is resolved against the model; only textures and snapshots go on.
        InvItem item = ItemAt(model, a.Need("item"));
        if (item.Type is not ("texture" or "snapshot"))
            throw new ApiError($"\"{item.Name}\" isn't a texture or snapshot.");
        // The RLV restriction is checked before any download, and the error names who holds it.
        if (avatar.Session.Rlv.Has("viewtexture"))
            throw new ApiError($"Viewing textures is blocked by {avatar.Session.Rlv.Holder("viewtexture")} (RLV).");
        // A zero asset id means there is no image id to fetch.
        if (item.AssetId == LibreMetaverse.UUID.Zero)
            throw new ApiError("The grid doesn't share this texture's image ID with viewers, so it can't be shown.");
        return await PictureAsync(avatar.Session, item.AssetId, item.Name, a, ctx.Ct);
    }

    /// <summary>
    /// Gets the texture bytes from the cache or the grid, then decodes them and re-encodes them as
    /// PNG off the calling thread.
    /// </summary>
    private static async Task<ApiOut> PictureAsync(SlSession s, LibreMetaverse.UUID asset, string name, ApiArgs a, CancellationToken ct)
    {
        // max_size defaults to 512 and is clamped to 16..1024, so 2000 becomes 1024 and 8 becomes
        // 16. The result is handed to Png.Encode.
        int max = (int)Math.Clamp(a.Int("max_size") ?? 512, 16, 1024);

        // A cache hit skips the download. Only a successful download is stored in the cache.
        byte[]? bytes = TextureCache.Get(asset);
        if (bytes is null)
        {
            (byte[]? fetched, string problem) = await s.DownloadTextureAsync(asset, ct);
            // A failed fetch throws with the session's problem text, and nothing is cached.
            bytes = fetched ?? throw new ApiError($"Couldn't get \"{name}\": {problem}.");
            TextureCache.Put(asset, bytes);
        }
        (byte[] png, int w, int h, string size) = await Task.Run(() =>
        {
            // A decode failure throws inside Task.Run, and the await rethrows that ApiError to the
            // caller.
            FenraLin.Imaging.DecodedTexture tex =
                FenraLin.Imaging.TextureDecoder.Decode(bytes)
                ?? throw new ApiError($"Couldn't decode \"{name}\".");
            (byte[] p, int ww, int hh) = FenraLin.Imaging.Png.Encode(tex, max);
            // "size" holds the decoded texture's own dimensions, while width and height come from
            // the encoder, so the two can differ.
            return (p, ww, hh, $"{tex.Width} × {tex.Height}");
        });
        return new JsonObject {
            ["name"] = name, ["size"] = size, ["width"] = w, ["height"] = h,
            ["image"] = new JsonObject {
                ["mime_type"] = "image/png", ["data"] = Convert.ToBase64String(png)}};
    }

    /// <summary>
    /// One report: title, text and the entries.
    /// </summary>
    private static async Task<ApiOut> ReportCmd(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost avatar, InventoryModel model, _) = await InventoryAsync(ctx);
        // The kind is trimmed and lowercased, then its index in ReportNames selects ReportKinds at
        // the same position. The two arrays must stay in the same order.
        string kind = a.Need("kind").Trim().ToLowerInvariant();
        int at = Array.IndexOf(ReportNames, kind);
        if (at < 0) throw new ApiError($"\"{kind}\" isn't a report: {string.Join(", ", ReportNames)}.");
        // The entry limit comes from a.Max with 100 and 1000.
        int max = a.Max(100, 1000);
        // Reports always use the saved leave-out setting; unlike find_duplicates, there is no
        // argument to override it.
        var leaveOut = new LeaveOut(AppSettings.Load().DuplicateLeaveOut);
        (Report r, JsonNode[] entries) = await Task.Run(() =>
        {
            // The report is built and its entries are converted under the lock, because FullPath
            // also reads the model.
            lock (model)
            {
                Report rep = Reports.Make(model, ReportKinds[at], avatar.Name, leaveOut);
                return (rep, rep.Entries.Take(max).Select(JsonNode? (e) => new JsonObject {
                    ["name"] = e.Name, ["id"] = e.Id.ToString(),
                    ["type"] = TypeName(e), ["path"] = InvRules.FullPath(model, e)}).ToArray());
            }
        });
        // "more" is true only when entries were cut at max; otherwise it is null.
        return new JsonObject {
            ["title"] = r.Title, ["text"] = r.Text, ["entries_title"] = r.EntriesTitle,
            ["entries"] = new JsonArray(entries),
            ["more"] = r.Entries.Count > max ? (JsonNode?)true : null };
    }

    // ---- find_duplicates: copies, without changing a thing ----------------
    //
    //   modes: asset (the default), similar_name, same_folder, folders

    /// <summary>
    /// The duplicate groups, read only; optionally limited to a folder
    /// and everything below it, and to one item type.
    /// </summary>
    private static async Task<ApiOut> FindDuplicates(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost avatar, InventoryModel model, var ops) = await InventoryAsync(ctx);

        // A missing or empty mode means asset.
        string mode = (a.Str("mode") ?? "asset").Trim().ToLowerInvariant();
        DupMode dupMode = mode switch {
            "folders" => DupMode.Folders, "asset" or "" => DupMode.Asset,
            "similar_name" => DupMode.SimilarName, "same_folder" => DupMode.SameFolder,
            _ => throw new ApiError($"mode \"{mode}\": folders, asset, similar_name or same_folder.") };
        int max = a.Max(50, 500);
        // Trash is skipped unless include_trash is true.
        bool skipTrash = !(a.Bool("include_trash") ?? false);
        // A leave_out argument overrides the saved setting.
        LeaveOut leaveOut = new LeaveOut(a.Str("leave_out")
                      ?? AppSettings.Load().DuplicateLeaveOut);

        // A folder by path or id (what entries report back), and a type by
        // the name the items use.
        HashSet<LibreMetaverse.UUID>? inside = null;
        string? folder = a.Str("folder");
        if (folder is { Length: > 0 })
        {
            // The folder can be given by path or id, matching what entries report back.
            var start = (InvFolder)EntryAt(model, folder, true);
            // The filter compares each entry's parent against this set of the start folder and all
            // its subfolders. That way, the start folder's own contents and everything below it
            // are included.
            lock (model)
                inside = new[] { start }.Concat(InvRules.SubFolders(start)).Select(f => f.Id).ToHashSet();
        }
        string? typeName = null;
        // The type is matched case-insensitively against the raw type names items actually use, or
        // against their labels. For example, "TEXTURE" matches "texture".
        if (a.Str("type") is { Length: > 0 } tw)
        {
            lock (model)
                typeName = model.Items.Values.Select(i => i.Type).Distinct().FirstOrDefault(t =>
                                      string.Equals(t, tw, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(TypeLabel(t), tw, StringComparison.OrdinalIgnoreCase))
                              ?? throw new ApiError($"No items of type \"{tw}\".");
        }

        (int found, JsonNode?[] groups) = await Task.Run(() =>
        {
            lock (model)
            {
                // Worn ids are read once for the Protected check. The linked set holds the AssetId
                // of each link outside the trash, that is, what the link points at.
                var worn = model.WornItemIds();
                // What a link outside the trash still points at.
                var linked = model.Items.Values.Where(i => i.IsLink && model.SystemAncestor(i, "trash") == null).Select(i => i.AssetId).ToHashSet();
                // Not safe to take away: what can't be moved, what a link points at, and a folder holding such a thing.
                bool Protected(InvEntry e) => InvRules.WhyNotMovable(model, ops, e, worn) != null || linked.Contains(e.Id)
                    || e is InvFolder folder && InvRules.Descendants(folder).Any(i => linked.Contains(i.Id));
                // Left out: the library, the current outfit, and unless asked the trash.
                List<DupGroup> all = Duplicates.Find(model, dupMode, e => (inside == null || inside.Contains(e.ParentId))
                    && !(e is InvFolder f && f.IsLibrary)
                    && model.FindFolder(e.ParentId)?.IsLibrary != true
                    && model.SystemAncestor(e, "current") == null
                    && !(skipTrash && model.SystemAncestor(e, "trash") != null),
                    typeName!, Protected, leaveOut);
                // Entries use the same name, id and path shape as other replies, so a path from
                // here can be passed back as "folder".
                JsonObject Entry(InvEntry e) => new() { ["name"] = e.Name, ["id"] = e.Id.ToString(), ["path"] = InvRules.FullPath(model, e) };
                IEnumerable<JsonNode?> shown = all.Take(max).Select(g => (JsonNode?)new JsonObject
                {
                    // Each group names the keeper and its extras. An extra is marked protected
                    // when it can't be moved, a link points at it, or it is a folder holding
                    // something a link points at.
                    ["label"] = g.Label,
                    ["keep"] = Entry(g.Keeper),
                    ["extras"] = new JsonArray(g.Extras.Select(e =>
                    {
                        var j = Entry(e);
                        // The flag is only added when true, so unprotected extras carry no
                        // "protected" key.
                        if (Protected(e)) j["protected"] = true;
                        return (JsonNode)j;
                    }).ToArray()),
                    ["clear"] = g.Clear,
                });
                // The count covers every group found, not just the max shown.
                return (all.Count, shown.ToArray());
            }
        });
        return new JsonObject {
            ["groups"] = new JsonArray(groups), ["count"] = found,
            ["more"] = found > max ? (JsonNode?)true : null,
            ["note"] = "clear: true means the extras are safe to throw away (true copies side by side, or folders with one distinctive name); otherwise look first."};
    }

    // ---- the filing rules, read-only --------------------------------------

    /// <summary>
    /// The filing rules, read-only.
    /// </summary>
    private static async Task<ApiOut> FilingRules(ApiContext ctx, ApiArgs a)
    {
        // Only the avatar is needed here; the rules are loaded for its agent id.
        AvatarHost avatar = (await InventoryAsync(ctx)).Item1;
        // "to" joins DestPath and Subfolder with "/" only when there is a subfolder. For example,
        // "Clothes" and "Shoes" give "Clothes/Shoes", while an empty subfolder gives just
        // "Clothes".
        return new JsonObject {
            ["rules"] = new JsonArray(Filing.Load(avatar.AgentId).Select(JsonNode? (r) => new JsonObject {
                ["name"] = r.Name, ["enabled"] = r.Enabled, ["from"] = r.SourcePath,
                ["to"] = r.DestPath + (r.Subfolder.Length > 0 ? "/" + r.Subfolder : ""),
                ["summary"] = r.Summary()}).ToArray())};
    }
}
