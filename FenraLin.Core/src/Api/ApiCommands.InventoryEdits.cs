/*
 * Inventory API handlers that turn request arguments into inventory changes and JSON replies. Each
 * handler resolves its entries with EntryAt and does its checks while holding a lock on the
 * inventory object. Writing handlers then build an op record, leave the lock and await ApplyAsync.
 * Their replies carry a "said" sentence and the op's id under "change", which the change list and
 * undo look up again in the ops journal. Text reads prefer an edit still queued in ops, then the
 * text cache, and only then fetch from the server, caching what comes back.
 */
using System.Text;
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.Api;

/// <summary>
/// Inventory commands: reading and writing text, making, linking, moving,
/// copying and deleting things, listing the changes made and undoing one.
/// </summary>
public static partial class ApiCommands
{
    /// <summary>What's in a notecard or a script, following a link to the
    /// item it points at.</summary>
    static async Task<JsonObject> ReadText(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var entry = EntryAt(inv, a.Need("item"));
        // For a link row, its AssetId is used as the key of the item it points at; if that item
        // isn't in the loaded inventory, the link itself goes on to the type check below.
        if (entry is InvItem link && link.IsLink)
        {
            // Items is read under the same inventory lock the other handlers take, so the lookup
            // doesn't race with changes to it.
            lock (inv)
            {
                if (inv.Items.TryGetValue(link.AssetId, out var real)) entry = real;
            }
        }
        if (entry is not InvItem it || it.Type is not ("notecard" or "lsltext"))
            throw new ApiError($"\"{entry.Name}\" isn't a notecard or a script.");
        bool script = it.Type == "lsltext";
        var rlv = host.Session.Rlv;
        // The restriction checked depends on the kind: "viewscript" for scripts, "viewnote" for
        // notecards, and Holder names what set it.
        if (rlv.Has(script ? "viewscript" : "viewnote"))
            throw new ApiError($"Reading {(script ? "scripts" : "notecards")} is blocked by {rlv.Holder(script ? "viewscript" : "viewnote")} (RLV).");
        // A ghost is a copy whose creation hasn't finished, so there is nothing real to read yet.
        if (ops.IsGhost(it.Id)) throw new ApiError("That's a copy still being made: try again in a moment.");
        string? pending = ops.PendingNotecardText(it.Id);    // your fresh edit, not the server's
        // The cached text is used only when the asset has no embedded items or the cache also
        // holds its raw form. For example, a notecard with embedded items whose raw form isn't
        // cached gets null here and is fetched again below.
        string? text = pending ?? (TextFor(it) is { } softText && (!TextCache.HasEmbeddedItems(it.AssetId) || TextCache.Raw(it.AssetId) != null) ? softText : null);
        if (text is null)
        {
            var (asText, err, _, got) = await host.Session.ReadTextAsync(it, ctx.Ct);
            if (asText is null) throw new ApiError($"Couldn't read \"{it.Name}\": {err}.");
            // Scripts are cached under TextCache.KeyFor(it), notecards under their asset id.
            TextCache.Put(script ? TextCache.KeyFor(it) : it.AssetId, asText, got);
            text = asText;
        }
        var message = new JsonObject
        {
            ["name"] = it.Name,
            ["path"] = InvRules.FullPath(inv, it),
            ["type"] = TypeName(it),
            ["text"] = text,
            ["modify"] = it.CanModify,
        };
        // Tells the caller the text shown includes an edit that hasn't reached the server yet.
        if (pending != null) message["unsaved"] = "an edit waiting in MC's queue";
        // The marker note is added only for notecards with embedded items, never for scripts.
        if (!script && TextCache.HasEmbeddedItems(it.AssetId))
            message["embedded_items"] = "shown as ⟦n: name⟧; keep the markers when writing it back";
        return message;
    }

    /// <summary>The cached text of an item, if it has an asset.</summary>
    static string? TextFor(InvItem it)
    {
        // A zero asset id means there is nothing to look up, so ReadText goes to the server
        // instead.
        if (it.AssetId != UUID.Zero) return TextCache.Get(it.AssetId);
        return null;
    }

    /// <summary>What you've changed, newest first, whatever became of each
    /// one.</summary>
    static async Task<JsonObject> Changes(ApiContext ctx, ApiArgs a)
    {
        var (_, _, ops) = await InventoryAsync(ctx);
        int count = a.Max(20, 200);
        var recent = ops.ReadJournal(count);
        // Undone ids are worked out against the same slice of the journal that is listed.
        var undone = ops.UndoneIds(recent);
        return new JsonObject
        {
            ["changes"] = new JsonArray(recent.Select(o => (JsonNode)new JsonObject
            {
                // AlreadyDone is spelled out as "already done"; every other status is its enum
                // name in lower case. An empty note and a change that isn't undone become null,
                // and a missing author reads "keys".
                ["change"] = o.Id,
                ["time"] = o.Created.ToUniversalTime().ToString("o"),
                ["what"] = o.Describe(),
                ["status"] = o.Status == OpStatus.AlreadyDone ? "already done" : o.Status.ToString().ToLowerInvariant(),
                ["note"] = o.Message.Length > 0 ? o.Message : null,
                ["by"] = o.By ?? "keys",
                ["undone"] = undone.Contains(o.Id) ? (JsonNode)true : null,
                ["undoes"] = o.UndoOf,
            }).ToArray()),
            ["waiting"] = ops.OpenCount,
        };
    }

    /// <summary>
    /// The new folder's id is made here, before ApplyAsync, so the reply can return it right away.
    /// Its path is the parent's path plus the name.
    /// </summary>
    static async Task<JsonObject> MakeFolder(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, _) = await InventoryAsync(ctx);
        string name = CheckName(a.Need("name"));
        CreateFolderOp op;
        lock (inv)
        {
            var parent = FolderArg(inv, a.Str("in"));
            string? whyWhere = InvRules.WhyNotTarget(inv, parent);
            if (whyWhere != null) throw new ApiError($"Can't make a folder in {inv.PathOf(parent)}: {whyWhere}.");
            op = new CreateFolderOp
            {
                Target = UUID.Random().ToString(),           // the new folder's id
                TargetName = name,
                Name = name,
                Parent = parent.Id.ToString(),
                ParentName = inv.PathOf(parent),
            };
        }
        // Applied outside the lock, since ApplyAsync is awaited.
        await ApplyAsync(ctx, host, op);
        var path = op.ParentName + "/" + name;
        return new JsonObject
        {
            ["said"] = $"Made {path}.",
            ["path"] = path,
            ["id"] = op.Target,
            ["change"] = op.Id,
        };
    }

    /// <summary>A new notecard, script or gesture: an empty notecard, a basic
    /// script if no text is given, a gesture with the trigger that runs it.
    /// Says what was made, and for a script whether it compiled.</summary>
    static async Task<JsonObject> MakeItem(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        // Accepted aliases: "note" for notecard and "lsl" for script. Anything else is refused,
        // with the three kinds listed in the message.
        string kind = a.Need("type").Trim().ToLowerInvariant() switch
        {
            "notecard" or "note" => "notecard",
            "script" or "lsl" => "script",
            "gesture" => "gesture",
            string other => throw new ApiError($"Can't make a \"{other}\": notecard, script or gesture (clothing, body parts and objects need a graphical viewer).")
        };
        string name = CheckName(a.Need("name"));
        // With no text, a script gets DefaultScript and a notecard stays empty; a gesture's text
        // is dropped when the op is built.
        string text = a.Str("text") ?? (kind == "script" ? DefaultScript : "");
        // The limit counts UTF-8 bytes, not characters, so a character such as "é" uses two of
        // them.
        if (kind == "notecard" && Encoding.UTF8.GetByteCount(text) > NotecardMaxBytes)
            throw new ApiError($"That's too long for a notecard (at most about {NotecardMaxBytes / 1000} KB of text).");
        string trigger = (a.Str("trigger") ?? "").Trim();
        if (kind == "gesture" && trigger.Length == 0)
            throw new ApiError("A gesture needs a \"trigger\": what typed in chat runs it.");
        CreateItemOp op;
        lock (inv)
        {
            var parent = FolderArg(inv, a.Str("in"));
            string? whyWhere = InvRules.WhyNotTarget(inv, parent);
            if (whyWhere != null) throw new ApiError($"Can't make anything in {inv.PathOf(parent)}: {whyWhere}.");
            op = new CreateItemOp
            {
                Kind = kind,
                Name = name,
                TargetName = name,
                Parent = parent.Id.ToString(),
                ParentName = inv.PathOf(parent),
                Text = kind == "gesture" ? "" : text,
                Mono = a.Bool("mono") ?? true,
                Trigger = trigger,
                ReplaceWith = a.Str("replace_with") ?? "",
                Activate = kind == "gesture" && (a.Bool("active") ?? true),
            };
        }
        await ApplyAsync(ctx, host, op);
        // The finished op is read back from the last 1000 journal entries to get the new item's id
        // and any compile errors. If it isn't there, the local op stands in.
        var outcome = ops.ReadJournal(1000).OfType<CreateItemOp>().FirstOrDefault(o => o.Id == op.Id) ?? op;
        var made = op.ParentName + "/" + name;
        var result = new JsonObject
        {
            ["said"] = outcome.Message.Length > 0 ? $"Made {made}: {outcome.Message}." : $"Made {made}.",
            ["path"] = made,
            ["id"] = outcome.Made,
            ["change"] = op.Id,
        };
        // Only scripts get "compiled"; "errors" is added only when there are any.
        if (kind == "script") {
            result["compiled"] = outcome.CompileErrors.Count == 0;
            if (outcome.CompileErrors.Count > 0)
                result["errors"] = new JsonArray(outcome.CompileErrors.Select(e => (JsonNode)JsonValue.Create(e)).ToArray());
        }
        return result;
    }

    /// <summary>Put a link to something in a folder.</summary>
    static async Task<JsonObject> Link(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var at = EntryAt(inv, a.Need("item"));
        var where = (InvFolder)EntryAt(inv, a.Need("to"), foldersOnly: true);
        LinkOp op;
        lock (inv)
        {
            string? whyWhere = InvRules.WhyNotTarget(inv, where);
            if (whyWhere != null) throw new ApiError($"Can't put links in {inv.PathOf(where)}: {whyWhere}.");
            // The op records the entry LinkTarget returns, which need not be the one asked for.
            var (linked, whyNot) = InvRules.LinkTarget(inv, ops, at, where);
            if (linked is null) throw new ApiError($"\"{at.Name}\" can't be linked there: {whyNot}.");
            op = new LinkOp
            {
                Target = linked.Id.ToString(),
                TargetName = linked.Name,
                IsFolder = linked.IsFolder,
                Dest = where.Id.ToString(),
                DestName = inv.PathOf(where),
            };
        }
        await ApplyAsync(ctx, host, op);
        // The journal copy carries the id of the link that was made.
        var made = ops.ReadJournal(1000).OfType<LinkOp>().FirstOrDefault(o => o.Id == op.Id) ?? op;
        return new JsonObject
        {
            ["said"] = $"Linked \"{op.TargetName}\" in {op.DestName}.",
            ["id"] = made.Made,
            ["change"] = op.Id,
        };
    }

    static async Task<JsonObject> Move(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var take = EntryAt(inv, a.Need("item"));
        var where = (InvFolder)EntryAt(inv, a.Need("to"), foldersOnly: true);
        MoveOp op;
        lock (inv)
        {
            // Worn item ids are passed so WhyNotMovable can weigh what is being worn.
            string? whyThis = InvRules.WhyNotMovable(inv, ops, take, inv.WornItemIds());
            if (whyThis != null) throw new ApiError($"\"{take.Name}\" can't be moved: {whyThis}.");
            string? whyWhere = InvRules.WhyNotTarget(inv, where);
            if (whyWhere != null) throw new ApiError($"Can't move things into {inv.PathOf(where)}: {whyWhere}.");
            // Refuses any destination inside the folder being moved, which would make a cycle.
            if (take is InvFolder takenFolder && InvRules.IsInside(inv, where, takenFolder))
                throw new ApiError("A folder can't go inside itself.");
            // Moving to the current parent makes no op, so this reply has no "change".
            if (take.ParentId == where.Id)
                return new JsonObject { ["said"] = $"\"{take.Name}\" is already in {inv.PathOf(where)}." };
            op = new MoveOp
            {
                Target = take.Id.ToString(),
                TargetName = take.Name,
                IsFolder = take.IsFolder,
                OldParent = take.ParentId.ToString(),
                NewParent = where.Id.ToString(),
                NewParentName = inv.PathOf(where),
                ToTrash = inv.Trash?.Id is { } trash && trash == where.Id,
            };
        }
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = $"Moved \"{op.TargetName}\" to {op.NewParentName}.", ["change"] = op.Id };
    }

    static async Task<JsonObject> Copy(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var take = EntryAt(inv, a.Need("item"));
        var into = (InvFolder)EntryAt(inv, a.Need("to"), foldersOnly: true);
        CopyOp op;
        lock (inv)
        {
            string? whyHere = InvRules.WhyNotTarget(inv, into);
            if (whyHere != null) throw new ApiError($"Can't copy things into {inv.PathOf(into)}: {whyHere}.");
            // The destination is checked first, then whether this entry can be copied there.
            string? whyNot = InvRules.WhyNotCopyable(inv, ops, take, into);
            if (whyNot != null) throw new ApiError($"\"{take.Name}\" can't be copied: {whyNot}.");
            op = new CopyOp
            {
                Target = take.Id.ToString(),
                TargetName = take.Name,
                IsFolder = take.IsFolder,
                Dest = into.Id.ToString(),
                DestName = inv.PathOf(into),
            };
        }
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = $"Copied \"{op.TargetName}\" to {op.DestName}.", ["change"] = op.Id };
    }

    /// <summary>
    /// Deleting only moves the entry into Trash; nothing is removed for good here.
    /// </summary>
    static async Task<JsonObject> Delete(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var take = EntryAt(inv, a.Need("item"));
        MoveOp op;
        lock (inv)
        {
            var trash = inv.Trash ?? throw new ApiError("Couldn't find the Trash folder.");
            string? whyThis = InvRules.WhyNotMovable(inv, ops, take, inv.WornItemIds());
            if (whyThis != null) throw new ApiError($"\"{take.Name}\" can't be deleted: {whyThis}.");
            // Anything with Trash among its ancestors counts as deleted already, so no op is made
            // and the reply has no "change".
            if (inv.SystemAncestor(take, "trash") != null)
                return new JsonObject { ["said"] = "\"" + take.Name + "\" is already in Trash." };   // idempotent, not an error
            op = new MoveOp
            {
                Target = take.Id.ToString(),
                TargetName = take.Name,
                IsFolder = take.IsFolder,
                OldParent = take.ParentId.ToString(),
                NewParent = trash.Id.ToString(),
                NewParentName = "Trash",
                ToTrash = true,
            };
        }
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = "Moved \"" + op.TargetName + "\" to Trash.", ["change"] = op.Id };
    }

    /// <summary>Give a notecard new text, or append to what it says. Only
    /// notecards you can modify, outside the Library, and not while RLV
    /// blocks reading them.</summary>
    static async Task<JsonObject> WriteNotecard(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        var entry = EntryAt(inv, a.Need("item"));
        if (entry is InvItem link && link.IsLink)
        {
            // A link row saves under the item it links to.
            lock (inv) { if (inv.Items.TryGetValue(link.AssetId, out var real)) entry = real; }
        }
        if (entry is not InvItem it || it.Type is not "notecard")
            throw new ApiError($"\"{entry.Name}\" isn't a notecard.");
        var rlv = host.Session.Rlv;
        // The same "viewnote" restriction that blocks reading also blocks writing.
        if (rlv.Has("viewnote"))
            throw new ApiError($"Reading notecards is blocked by {rlv.Holder("viewnote")} (RLV), and so is writing them.");
        if (ops.IsGhost(it.Id)) throw new ApiError("That's a copy still being made: try again in a moment.");
        // The item's parent folder decides whether it belongs to the Library.
        if (inv.FindFolder(it.ParentId)?.IsLibrary is true)
            throw new ApiError("Library notecards are read-only.");
        if (!it.CanModify) throw new ApiError($"\"{it.Name}\" is no-modify.");
        var text = a.Str("text") ?? throw new ApiError("\"text\" is needed.");
        string? pending = ops.PendingNotecardText(it.Id);    // an unsaved first edit counts too
        // The current text is found in the same order as in ReadText: queued edit, then cache
        // (with the same embedded-item rule), then the server.
        string? have = pending ?? (TextCache.Get(it.AssetId) is { } softText && (!TextCache.HasEmbeddedItems(it.AssetId) || TextCache.Raw(it.AssetId) != null) ? softText : null);
        // An item with a zero asset id is skipped here, so "have" stays null and an append adds
        // nothing to it.
        if (have is null && it.AssetId != UUID.Zero)
        {
            var (read, err, _, got) = await host.Session.ReadTextAsync(it, ctx.Ct);
            if (read is null) throw new ApiError($"Couldn't read \"{it.Name}\" first: {err}.");
            TextCache.Put(it.AssetId, read, got);
            have = read;
        }
        // A newline is added only when the old text doesn't end with one. For example, "a" plus
        // "b" gives "a\nb", and "a\n" plus "b" also gives "a\nb". Empty or missing old text leaves
        // the new text as given.
        if (a.Bool("append") == true && have is { Length: > 0 })
            text = have.EndsWith('\n') ? have + text
                                       : have + "\n" + text;
        // The size check comes after appending, so it covers the whole result.
        if (Encoding.UTF8.GetByteCount(text) > NotecardMaxBytes)
            throw new ApiError($"That's too long for a notecard (at most about {NotecardMaxBytes / 1000} KB of text).");
        // Writing the same text makes no op and gives no "change".
        if (text == have) return new JsonObject { ["said"] = "\"" + it.Name + "\" already says that." };
        // The op keeps the asset id the card had before this save.
        var op = new UpdateNotecardOp { Target = it.Id.ToString(), TargetName = it.Name, OldAsset = it.AssetId.ToString(), NewText = text };
        await ApplyAsync(ctx, host, op);
        // The count is UTF-16 characters, not the bytes checked above.
        return new JsonObject { ["said"] = $"Saved \"{it.Name}\" ({text.Length:N0} characters).", ["change"] = op.Id };
    }

    /// <summary>Put one finished change back the way it was, by its id from
    /// changes.</summary>
    static async Task<JsonObject> UndoChange(ApiContext ctx, ApiArgs a)
    {
        var (host, inv, ops) = await InventoryAsync(ctx);
        string id = a.Need("change").Trim();
        // Only the last 5000 journal entries are searched, so an older change is reported as not
        // found.
        var recent = ops.ReadJournal(5000);
        var done = recent.FirstOrDefault(o => o.Id == id)
            ?? throw new ApiError($"No finished change \"{id}\" (changes lists them).");
        // Only Done can be undone; "already done" and every other status are refused.
        if (done.Status != OpStatus.Done)
            throw new ApiError($"That change didn't happen ({done.Status.ToString().ToLowerInvariant()}), so there's nothing to undo.");
        if (ops.UndoneIds(recent).Contains(id))
            throw new ApiError("That change has already been undone.");
        InvOp? op; string why;
        // Inverse reads the inventory, so it runs under the lock. It returns null with a reason
        // when there is no inverse.
        lock (inv) (op, why) = Undo.Inverse(done, inv);
        if (op is null) throw new ApiError($"Can't be undone ({done.Describe()}): {why}.");
        // The undo is a change of its own with a new id, and that id is what the reply returns.
        await ApplyAsync(ctx, host, op);
        return new JsonObject { ["said"] = "Undid: " + done.Describe() + ".", ["change"] = op.Id };
    }
}
