/*
 * Implements part of the headless command set: reading and editing the avatar's contact book
 * (sets, members, nicknames, a Firestorm import), listing groups and waiting prompts, answering
 * those prompts, searching places, standing, facing, walking and listing gestures. The command
 * methods take an ApiContext and ApiArgs and return a JsonObject, usually with a "said" line, and
 * report bad input by throwing ApiError. The contact commands get the host and book from
 * BookAsync, change the book in memory, then call Save with the session's agent id. Every read of
 * an InventoryModel here happens while holding a lock on that model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.Api;

/// <summary>
/// The headless command set: what the avatar can do, named for the machine and answering in a line of JSON.
/// </summary>
public static partial class ApiCommands
{
    /// <summary>
    /// contact_sets: lists each set with its colour, notice level and members, then every nickname
    /// in the book. It only reads, so nothing is saved.
    /// </summary>
    static async Task<JsonObject> ContactSets(ApiContext ctx, ApiArgs a)
    {
        // The host half of the pair is discarded because nothing here needs the session.
        var (_, book) = await BookAsync(ctx);
        return new JsonObject
        {
            ["sets"] = new JsonArray(book.Sets.Select(s => (JsonNode)new JsonObject
            {
                // An empty or missing colour or notice level goes out as JSON null rather than as
                // an empty string.
                ["name"] = s.Name, ["color"] = string.IsNullOrEmpty(s.Color) ? null : s.Color,
                ["notices"] = string.IsNullOrEmpty(s.Notices) ? null : s.Notices,
                ["people"] = new JsonArray(s.Members.Select(m => (JsonNode)new JsonObject
                {
                    // Members are held as id strings. A member whose name was never cached in
                    // book.Names gets a null name.
                    ["id"] = m, ["name"] = book.Names.TryGetValue(m, out string nm) ? nm : null,
                    ["nickname"] = book.Nicknames.TryGetValue(m, out string nk) ? nk : null,
                }).ToArray()),
            }).ToArray()),
            ["nicknames"] = new JsonArray(book.Nicknames.Select(p => (JsonNode)new JsonObject
            {
                // Nicknames are listed separately from the sets, so someone with a nickname shows
                // up here even when they belong to no set.
                ["id"] = p.Key, ["name"] = book.Names.TryGetValue(p.Key, out string n) ? n : null, ["nickname"] = p.Value,
            }).ToArray()),
        };
    }

    /// <summary>edit_contact_set: make a set, change its colour or notice level, rename it, or delete it.
    /// Arguments: set (the name), plus new_name/color/notices/delete.</summary>
    static async Task<JsonObject> EditContactSet(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost h0, ContactBook book0) = await BookAsync(ctx);
        (AvatarHost h, ContactBook book) = (h0, book0);
        // The trimmed name is both the set to look up and the name given to a new set.
        string name = a.Need("set").Trim();
        // Null when no set matches. Unless this call deletes, a null here leads to a new set being
        // made under this name.
        ContactSet set = book.Find(name);
        // Bool is nullable, so only an explicit true deletes. When it does, every other argument
        // is ignored.
        if (a.Bool("delete") == true)
        {
            if (set == null) throw new ApiError($"No set called {name}.");
            book.Sets.Remove(set);
            book.Save(h.Session.AgentId);
            return new JsonObject { ["said"] = $"Deleted the set {set.Name}." };
        }

        // Null means leave that field as it is. All checks run before anything changes, so one bad
        // argument leaves the book untouched, including a set that would otherwise have been made.
        string newName = null, color = null, notices = null;
        if (a.Str("new_name") is { } rn)
        {
            newName = rn.Trim();
            if (newName.Length == 0) throw new ApiError("new_name can't be empty.");
            // A rename needs an existing set; this command can't make a set and rename it in one
            // call.
            if (set == null) throw new ApiError($"No set called {name} to rename (contact_sets lists them).");
            // The clash check skips the set itself, so renaming "Work" to "WORK" passes, while
            // renaming it to another set's name in any case fails.
            if (book.Sets.Any(s => !ReferenceEquals(s, set) && s.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError($"There's a set called {newName} already.");
        }
        if (a.Str("color") is { } col)
        {
            col = col.Trim();
            // An empty colour is allowed and clears it. Anything else must be six hex digits, with
            // or without a leading '#'.
            if (col.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(col, "^#?[0-9A-Fa-f]{6}$"))
                throw new ApiError("color: six hex digits, like #4A8FE0.");
            // Normalised, for example "4a8fe0" becomes "#4A8FE0". Blank input is stored as "",
            // which clears the colour, unlike null, which leaves it alone.
            color = col.Length == 0 ? "" : "#" + col.TrimStart('#').ToUpperInvariant();
        }
        if (a.Str("notices") is { } nt)
        {
            // An exact, case-sensitive match, so "On" is refused.
            if (nt is not ("default" or "on" or "off")) throw new ApiError("notices: default, on or off.");
            notices = nt;
        }
        // Recorded before the set is created, so the reply can tell a new set from an edited one.
        bool made = set == null;
        // With no optional arguments at all, the call just makes the set, or saves an existing one
        // unchanged.
        if (set == null) book.Sets.Add(set = new ContactSet { Name = name });
        if (newName != null) set.Name = newName;
        if (color != null) set.Color = color;
        if (notices != null) set.Notices = notices;
        book.Save(h.Session.AgentId);
        return new JsonObject { ["said"] = made ? $"Made the set {set.Name}." : $"Saved the set {set.Name}." };
    }

    static async Task<JsonObject> ContactSetPeople(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost h0, ContactBook book0) = await BookAsync(ctx);
        (AvatarHost h, ContactBook book) = (h0, book0);
        string name = a.Need("set").Trim();
        ContactSet set = book.Find(name);
        // Both lists are resolved before any change, so a name that can't be resolved stops the
        // call with the book as it was.
        List<(UUID Id, string Name)> add = await PeopleAsync(h, a.Str("add"));
        List<(UUID Id, string Name)> remove = await PeopleAsync(h, a.Str("remove"));
        // At least one person must be named, in add or in remove.
        if (add.Count == 0 && remove.Count == 0) throw new ApiError("Say who: add or remove.");
        if (set == null)
        {
            // Removing people from a set that doesn't exist is an error, but adding people creates
            // the set.
            if (add.Count == 0) throw new ApiError($"No set called {name}.");
            book.Sets.Add(set = new ContactSet { Name = name });
        }
        foreach ((var id, string display) in add)
        {
            // The display name is cached for each person added, even one already in the set, so it
            // stays current.
            book.Names[id.ToString()] = display;
            // The membership check keeps each id in the set only once.
            if (!set.Members.Contains(id.ToString())) set.Members.Add(id.ToString());
        }
        // Removals run after additions, so a person named in both add and remove ends up outside
        // the set.
        foreach ((var id, var _) in remove) set.Members.Remove(id.ToString());
        book.Save(h.Session.AgentId);
        // The count is taken after both passes.
        return new JsonObject { ["said"] = $"{set.Name}: {set.Members.Count} people." };
    }

    /// <summary>import_contact_sets: copy Firestorm's contact sets into this avatar's book.</summary>
    static async Task<JsonObject> ImportContactSets(ApiContext ctx, ApiArgs a)
    {
        (AvatarHost h0, ContactBook book0) = await BookAsync(ctx);
        AvatarHost h = h0;
        // FirestormFile gives null when there is no Firestorm contact data for this avatar's name,
        // and that becomes the error.
        string folder = ContactBook.FirestormFile(h.Session.AvatarName)
            ?? throw new ApiError($"Firestorm has no contact sets for {h.Session.AvatarName} on this computer.");
        (int Sets, int People, int Nicknames) imported = book0.ImportFirestorm(folder);
        book0.Save(h.Session.AgentId);
        return new JsonObject
        {
            ["said"] = $"Imported {imported.Sets} set(s), {imported.People} place(s) in sets, {imported.Nicknames} nickname(s).",
            ["sets"] = imported.Sets, ["people"] = imported.People, ["nicknames"] = imported.Nicknames,
        };
    }

    // ---- people: nicknames ----------------------------------------------

    static async Task<JsonObject> Nickname(ApiContext ctx, ApiArgs a)
    {
        var (h, book) = await BookAsync(ctx);
        (UUID id, string name) = await PersonAsync(h, a.Need("who"));
        // The argument must be present. An empty or all-space value means remove the nickname.
        string nick = (a.Str("nickname") ?? throw new ApiError("\"nickname\" is needed (\"\" takes it away).")).Trim();
        if (nick.Length == 0) book.Nicknames.Remove(id.ToString()); else book.Nicknames[id.ToString()] = nick;
        // The resolved name is cached whether the nickname was set or removed.
        book.Names[id.ToString()] = name;
        book.Save(h.Session.AgentId);
        return new JsonObject { ["said"] = nick.Length == 0 ? $"{name}: no nickname." : $"{name} shows as {nick}." };
    }

    // ---- groups ---------------------------------------------------------

    static async Task<JsonObject> Groups(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        // The group list is fetched on every call.
        List<Group> groups = await h.Session.LearnGroupsAsync(CancellationToken.None);
        UUID active = h.Session.Client.Self.ActiveGroup;
        return new JsonObject
        {
            ["groups"] = new JsonArray(groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(g =>
                (JsonNode)new JsonObject
                {
                    // "active" compares each group with the session's active group. "chat" is the
                    // string "group:" followed by the group id.
                    ["id"] = g.ID.ToString(), ["name"] = g.Name, ["active"] = g.ID == active,
                    ["chat"] = "group:" + g.ID.ToString(), ["notices"] = g.AcceptNotices,
                    ["in_profile"] = g.ListInProfile, ["may"] = MayDo(g.Powers),
                }).ToArray()),
        };
    }

    // ---- prompts: what's waiting for an answer --------------------------

    static async Task<JsonObject> Pending(ApiContext ctx, ApiArgs a)
    {
        // Open prompts are serialised by their own ToJson. The number each one carries is what
        // answer_dialog takes as "prompt".
        AvatarHost h = await ctx.OnlineAsync();
        return new JsonObject
        {
            ["prompts"] = new JsonArray(h.Prompts.Open.Select(p => (JsonNode)p.ToJson()).ToArray()),
        };
    }

    /// <summary>
    /// After an accepted inventory offer: moves the item from the default folder for its type into the folder
    /// asked for. Null when there's nothing to move.
    /// </summary>
    static async Task<string> MoveAcceptedAsync(ApiContext ctx, AvatarHost h, Offer o, InvFolder folder)
    {
        // With no inventory loaded, or no default folder for the asset type, there is nothing to
        // move.
        InventoryModel src = h.Model();
        InvFolder usual = src == null ? null : AvatarHost.DefaultFolderFor(src, o.AssetType);
        // Also returns null when the chosen folder is the default one, since the item lands there
        // anyway.
        if (usual == null || usual.Id == folder.Id) return null;
        await Task.Delay(1500);                        // the grid files items asynchronously - give it a moment
        // The default folder is reloaded from the grid so the newly accepted item can appear in
        // the model.
        await new OpRunner(h.Session).RefreshTreeAsync(src, usual.Id, CancellationToken.None);
        MoveOp op; var model = src;
        // A lock can't contain an await, so the MoveOp is built inside the lock and applied after
        // it is released.
        lock (model)
        {
            // Link runs before the search. A folder offer is looked up as a folder; any other type
            // is searched among the items of every folder.
            model.Link();
            InvEntry entry = o.AssetType == AssetType.Folder
                ? model.FindFolder(o.ItemId)
                : model.Folders.Values.SelectMany(f => f.Items).FirstOrDefault(i => i.Id == o.ItemId);
            if (entry == null)
            {
                return $"Accepted \"{o.Message}\" into {model.PathOf(usual)}; it hasn't shown up there yet " +
                       $"to move to {model.PathOf(folder)} (move it with move).";
            }
            if (entry.ParentId == folder.Id) return null;      // already where it's going
            op = new MoveOp
            {
                Target = entry.Id.ToString(), TargetName = entry.Name, IsFolder = entry.IsFolder,
                OldParent = entry.ParentId.ToString(), NewParent = folder.Id.ToString(), NewParentName = model.PathOf(folder),
            };
        }
        // The op's Status and Message are read back after the apply call to judge the result.
        string productive = await ctx.Hosts.ApplyAsync(h, new InvOp[] { op }, false);
        // The move counts as done only when the apply call returns no message and the op ended
        // Done or Skipped; anything else reports the default folder the item landed in.
        if (productive != null || op.Status is not (OpStatus.Done or OpStatus.Skipped))
            return $"Accepted \"{o.Message}\" into {src.PathOf(usual)}, but moving it to {op.NewParentName} didn't work: {productive ?? op.Message}.";
        // On success the reply names the destination path instead of the default folder.
        return $"Accepted \"{o.Message}\" into {op.NewParentName}.";
    }

    /// <summary>
    /// answer_dialog: answer the prompt that's waiting - an offer accepted or declined (an inventory offer can
    /// name a folder of your own to put it in), a script menu by its button or text, or a script's permission
    /// request granted or refused. The kind comes from the prompt.
    /// </summary>
    static async Task<JsonObject> Answer(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        // The number comes from pending and is narrowed to int for the lookup.
        long number = a.Int("prompt") ?? throw new ApiError("\"prompt\" is needed: its number, from pending.");
        Prompt p = h.Prompts.Get((int)number)
            ?? throw new ApiError($"No prompt {number} waiting (answered already, or gone). pending lists them.");
        // The kind of answer is chosen by the type of the prompt's Source.
        object src = p.Source;

        if (src is Offer o)
        {
            bool accept = a.Bool("accept") ?? throw new ApiError("An offer: say accept true or false.");
            InvFolder to = null;
            // A folder given as an empty string counts as no folder.
            if (a.Str("folder") is { Length: > 0 } into)
            {
                // Naming a folder while declining is refused, not ignored.
                if (!accept) throw new ApiError("A folder is only for accepting.");
                to = FolderArg(h.Model() ?? throw new ApiError("The inventory isn't loaded."), into);
            }
            string said = h.AnswerOffer(o, accept, to);
            // AnswerOffer reports failure with a reply that starts with "Not ", and that reply
            // becomes the error.
            if (said.StartsWith("Not ", StringComparison.Ordinal)) throw new ApiError(said);
            // The move is tried only for an accepted inventory offer with a known item id. Its
            // message replaces the acceptance text unless it returns null.
            if (accept && to != null && o.Kind == OfferKind.Inventory && o.ItemId != UUID.Zero)
                said = await MoveAcceptedAsync(ctx, h, o, to) ?? said;
            return new JsonObject { ["said"] = said };
        }
        if (src is ScriptMenu m)
        {
            // AnswerMenu returns null on success and a reason otherwise. Button or text is picked
            // by the menu's own kind.
            string said = h.AnswerMenu(m, a.Str("button"), a.Str("text"));
            if (said != null) throw new ApiError(said);
            return new JsonObject { ["said"] = m.IsTextBox
                ? $"Sent \"{a.Str("text")}\" to {m.ObjectName}." : $"Pressed \"{a.Str("button")}\" on {m.ObjectName}'s menu." };
        }
        if (src is ScriptPermissionAsk ask)
        {
            bool grant = a.Bool("grant") ?? throw new ApiError("A permission request: say grant true or false.");
            string said = h.AnswerPermission(ask, grant, true);
            if (said != null) throw new ApiError(said);
            return new JsonObject { ["said"] = (grant ? "Granted" : "Refused") + " " + ask.ObjectName + "'s permission request." };
        }
        // Reached by any prompt source other than the three kinds handled above.
        throw new ApiError("That prompt can't be answered from here.");
    }

    /// <summary>An inventory folder by its path from the top; library folders don't count.</summary>
    static InvFolder FolderAt(AvatarHost h, string path)
    {
        // Unlike LandmarkNamed, a missing inventory here is an error.
        InventoryModel model = h.Model() ?? throw new ApiError("The inventory isn't loaded.");
        // For example " My Inventory/Objects/ " becomes "/My Inventory/Objects", then is compared
        // with PathOf case-insensitively.
        string want = "/" + path.Trim().Trim('/');
        lock (model)
        {
            var her = model.Folders.Values.Where(f => !f.IsLibrary && string.Equals(model.PathOf(f), want, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one match is needed; two folders with the same path are refused rather than
            // one being picked.
            if (her.Count == 1) return her[0];
            throw new ApiError(her.Count == 0
                ? $"No folder \"{want}\" (paths start at the top: \"My Inventory/…\")."
                : $"Several folders are called \"{want}\"; rename one first.");
        }
    }

    // ---- RLV ------------------------------------------------------------

    static string RlvBlocks(SlSession s, string behaviour, string what)
        => s.Rlv.Blocks(behaviour) ? $"{what} is blocked by {s.Rlv.Holder(behaviour)} (RLV)." : null;

    // ---- places ---------------------------------------------------------

    static async Task<JsonObject> FindPlace(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        string name = a.Need("name").Trim();
        // The result count is limited by the "max" argument, with 20 as the default and 100 as the
        // cap.
        int max = a.Max(20, 100);
        // Directory hits are ranked against the query before the limit is applied.
        var hits = DirHit.Ranked(await h.Session.SearchDirectoryAsync(DirKind.Places, name, ctx.Ct), name);
        return new JsonObject
        {
            ["places"] = new JsonArray(hits.Take(max).Select(p => (JsonNode)new JsonObject
            {
                // The place's Dwell value is reported as "traffic".
                ["id"] = p.Id.ToString(), ["name"] = p.Name, ["traffic"] = (long)p.Dwell,
            }).ToArray()),
            ["more"] = hits.Count > max ? true : null,
        };
    }

    // ---- land -----------------------------------------------------------

    static InvItem LandmarkNamed(AvatarHost h, string name)
    {
        // Gives null with no inventory loaded, so a caller can treat that as no landmark.
        InventoryModel model = h.Model.Invoke();
        if (model == null) return null;
        lock (model)
        {
            // Matches are real landmark items, not links, whose names match case-insensitively,
            // whose parent folder is found and isn't a library folder, and which don't sit under
            // the trash.
            var matches = model.Items.Values
                .Where(i => i.Type == "landmark" && !i.IsLink && i.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Where(i => { InvFolder p = model.FindFolder(i.ParentId); return p is { IsLibrary: false } && model.SystemAncestor(i, new[] { "trash" }) == null; })
                .ToList();
            // A name shared by several landmarks is an error that lists at most five of their
            // paths.
            if (matches.Count > 1)
                throw new ApiError($"{matches.Count} landmarks are called \"{name}\": {string.Join("; ", matches.Take(5).Select(model.PathOf))}.");
            // Null when nothing matched.
            return matches.FirstOrDefault();
        }
    }

    // ---- movement: standing, facing, walking ----------------------------

    static async Task<JsonObject> Stand(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        // Not sitting is reported as a plain answer, not an error.
        if (!h.Session.Sitting) return new JsonObject { ["said"] = "Not sitting." };
        // StandUp returning false becomes the error.
        if (!h.Session.StandUp()) throw new ApiError("Standing up is blocked (RLV), or the region refused.");
        return new JsonObject { ["said"] = "Stood up." };
    }

    static async Task<JsonObject> Face(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        // A missing direction is passed on as "". Only a reply starting with "Facing" counts as
        // success; any other reply becomes the error.
        string said = await h.Chat.FaceAsync(a.Str("direction")?.Trim() ?? "");
        if (!said.StartsWith("Facing", StringComparison.Ordinal)) throw new ApiError(said);
        return new JsonObject { ["said"] = said };
    }

    static async Task<JsonObject> Walk(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        string to = a.Need("to").Trim();
        (string said, WalkResult r) = await h.Chat.WalkAsync(to, ctx.Ct);
        // A null result is a failure unless the target was "stop", which returns only the message.
        if (r == null && !to.Equals("stop", StringComparison.OrdinalIgnoreCase)) throw new ApiError(said);
        var result = new JsonObject { ["said"] = said };
        // Distances are rounded to one decimal, and "why" is added only when the walk gives a
        // reason.
        if (r != null) { result["arrived"] = r.Arrived; result["walked"] = Math.Round(r.Walked, 1); result["left"] = Math.Round(r.Left, 1); if (r.Why is { } w) result["why"] = w; }
        return result;
    }

    // ---- gestures -------------------------------------------------------

    static List<GestureInfo> ActiveGestures(AvatarHost h)
        => GestureInfo.Active(h.Session, h.Model.Invoke());

    /// <summary>list_gestures: the active gestures - name, trigger, item id.</summary>
    static async Task<JsonObject> GestureList(ApiContext ctx, ApiArgs a)
    {
        AvatarHost h = await ctx.OnlineAsync();
        // Only active gestures are listed, as GestureInfo.Active finds them from the session and
        // inventory.
        List<GestureInfo> all = ActiveGestures(h);
        return new JsonObject
        {
            ["gestures"] = new JsonArray(all.Select(g => (JsonNode)new JsonObject
            {
                // An empty trigger goes out as null.
                ["name"] = g.Name, ["trigger"] = g.Trigger.Length > 0 ? g.Trigger : null, ["item_id"] = g.ItemId.ToString(),
            }).ToArray()),
        };
    }
}
