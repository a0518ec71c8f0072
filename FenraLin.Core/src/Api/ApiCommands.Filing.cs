using System.Text.Json;
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using FenraLin.Ops;

namespace FenraLin.Api;

/// <summary>
/// The commands the IPC surface answers to: the same operations the
/// program does for its user.
/// </summary>
public static partial class ApiCommands
{
    // ==================================================================
    // What is in Inventory: filing it as the rules say, and the saved
    // searches.
    // ==================================================================

    /// <summary>
    /// Put the avatar's inventory in order the way its own rules say
    /// they should be kept (Model.Filing).  The answer is what would
    /// move, where to, and under which rule; "dry_run" asks what it
    /// would do without doing it.  "rule" does just one of the rules.
    /// </summary>
    private static async Task<JsonObject> RunFilingRules(ApiContext ctx, ApiArgs a)
    {
        var (h, model, queue) = await InventoryAsync(ctx);
        var rules = Filing.Load(h.AgentId);
        var one = a.Str("rule");
        if (!string.IsNullOrEmpty(one))
        {
            var only = rules.FirstOrDefault(x => x.Name.Equals(one.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiError($"No filing rule \"{one}\": {string.Join(", ", rules.Select(x => x.Name))}.");
            // Only the named rule is kept, run through RunAlone, so the other rules take no part
            // in this plan.
            rules = [only.RunAlone()];
        }
        if (rules.Count == 0)
            throw new ApiError("The avatar has no filing rules (make them in the window: Ctrl+Shift+F).");

        var ops = new List<InvOp>();                            // how it gets done
        var moves = new List<InvOp>();
        var done = new JsonArray();
        Dictionary<string, int> skipped;
        List<string> problems;

        // The plan, the paths and the folder ids are all read under the model's lock, so the
        // inventory cannot change between deciding a move and describing it.
        lock (model)
        {
            // What would not move is left where it is, and the answer
            // says that.
            var worn = model.WornItemIds();
            var (planned, sk, pr) = Filing.Plan(model, rules,
                e => InvRules.WhyNotMovable(model, queue, e, worn));
            skipped = sk; problems = pr;
            var made = new Dictionary<(UUID, string), UUID>();  // new folders, one per destination and name
            foreach (var m in planned)
            {
                // The folder the thing lands in: its destination, or a
                // subfolder of it the rule named.
                var dest = m.Dest.Id;
                var path = model.PathOf(m.Dest);
                if (m.Subfolder != null)
                {
                    path += "/" + m.Subfolder;
                    // Lower-cased so that "Photos" and "photos" under the same destination share
                    // one new folder, matching the case-blind lookup of existing subfolders just
                    // above.
                    var key = (m.Dest.Id, m.Subfolder.ToLowerInvariant());
                    var existing = m.Dest.Folders.FirstOrDefault(
                        f => string.Equals(f.Name, m.Subfolder, StringComparison.OrdinalIgnoreCase));
                    // An existing subfolder is used first; only when none matches, case-blind, is
                    // one made or reused from this run.
                    if (existing != null) dest = existing.Id;
                    else if (made.TryGetValue(key, out var again)) dest = again;
                    else
                    {
                        // A new id is chosen here so the later moves can name their parent before
                        // the folder exists on the server; the key in made keeps a second move
                        // into the same subfolder from creating it twice.
                        dest = made[key] = UUID.Random();
                        ops.Add(new CreateFolderOp { Target = dest.ToString(), TargetName = m.Subfolder,
                            Name = m.Subfolder, Parent = m.Dest.Id.ToString(), ParentName = model.PathOf(m.Dest) });
                    }
                }
                moves.Add(new MoveOp { Target = m.Entry.Id.ToString(), TargetName = m.Entry.Name, IsFolder = m.Entry.IsFolder,
                    OldParent = m.Entry.ParentId.ToString(), NewParent = dest.ToString(), NewParentName = path });
                done.Add(new JsonObject { ["what"] = InvRules.FullPath(model, m.Entry), ["to"] = path, ["rule"] = m.Rule.Name });
            }
        }

        // Folder creations were added to ops while planning and the moves only now, so each
        // CreateFolderOp comes before any MoveOp that targets its new id; the folder the moves
        // land in is then made before they arrive.
        ops.AddRange(moves);                                    // a folder goes in before anything moves into it
        var answer = new JsonObject { ["moves"] = done,
            ["skipped"] = skipped.Count == 0 ? null : new JsonObject(skipped.Select(kv =>
                KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value))),
            ["problems"] = problems.Count == 0 ? null : new JsonArray(problems.Select(p => (JsonNode?)p).ToArray()) };

        // Nothing is sent when nothing would move, even without dry_run; the answer still carries
        // skipped and problems.
        if (a.Bool("dry_run") == true || moves.Count == 0)
        {
            answer["said"] = moves.Count == 0 ? "Nothing to file." : $"{moves.Count} would move (dry run: nothing changed).";
            return answer;
        }

        var error = await ctx.Hosts.ApplyAsync(h, ops, false);
        if (error != null) throw new ApiError("Not done: " + error + ".");
        var stuck = ops.Where(o => o.Status is OpStatus.Failed or OpStatus.Conflict).ToList();
        // The Replace swaps the first message for a count and that message, e.g. 5 moves with 2
        // stuck gives "Filed 3 thing(s); 2 didn't go: ...". Stuck folder creations count in the 2
        // but are not taken from the 5.
        answer["said"] = stuck.Count == 0 ? $"Filed {moves.Count} thing(s)."
            : $"Filed {moves.Count - stuck.Count(o => o is MoveOp)} thing(s); {stuck[0].Message}.".Replace("; " + stuck[0].Message,
                $"; {stuck.Count} didn't go: {stuck[0].Message}");
        return answer;
    }

    /// <summary>
    /// The saved searches: each one's name and what it finds.
    /// </summary>
    private static Task<JsonObject> SavedSearchList(ApiContext ctx, ApiArgs a) =>
        Done(new JsonObject { ["searches"] = new JsonArray(SavedSearches.Load().Select(
            s => (JsonNode?)new JsonObject { ["name"] = s.Name, ["finds"] = s.Describe() }).ToArray()) });

    /// <summary>
    /// Run a saved search over the avatar's inventory, and give what it
    /// finds.
    /// </summary>
    private static async Task<JsonObject> RunSavedSearch(ApiContext ctx, ApiArgs a)
    {
        var (_, model, _) = await InventoryAsync(ctx);
        var name = a.Need("name").Trim();
        List<SavedSearch> all;
        var s = (all = SavedSearches.Load()).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiError($"No saved search \"{name}\": {string.Join(", ", all.Select(x => x.Name))}.");
        var max = a.Max(100, 1000);
        // The search runs off the calling thread because it walks the whole model under its lock.
        var (total, found) = await Task.Run(() =>
        {
            lock (model)
            {
                var match = s.Run(model);
                var worn = model.WornItemIds();
                // The total is counted before Take, so "more" can say there were more than max
                // even though only max are returned.
                return (match.Count, match.Take(max).Select(e => EntryJson(model, e, worn, true)).ToArray());
            }
        });
        return new JsonObject
        {
            ["search"] = s.Name,
            ["finds"] = s.Describe(),
            ["found"] = new JsonArray(found),
            ["more"] = total > max ? true : null
        };
    }

    // ==================================================================
    // What is waiting to be sent, and the decision on it.
    // ==================================================================

    /// <summary>
    /// What is waiting to be sent to Inventory, and why it is waiting.
    /// </summary>
    private static async Task<JsonObject> PendingChanges(ApiContext ctx, ApiArgs a)
    {
        var (h, model, queue) = await InventoryAsync(ctx);
        // Preview brings the queue's statuses and messages up to date against the model before
        // they are listed.
        OpRunner.Preview(queue, model);
        return new JsonObject { ["changes"] = new JsonArray(queue.Open.Select(o => (JsonNode?)new JsonObject
        {
            ["id"] = o.Id, ["change"] = o.Describe(), ["status"] = o.Status.ToString().ToLowerInvariant(),
            ["why"] = o.Message is { Length: > 0 } m ? m : null, ["by"] = o.By
        }).ToArray()) };
    }

    /// <summary>
    /// Decide on what is waiting: "apply" sends it all, "overwrite"
    /// sends the named ones forced, "discard" throws them away.  Says
    /// which.
    /// </summary>
    private static async Task<JsonObject> SettleChanges(ApiContext ctx, ApiArgs a)
    {
        var (h, _, queue) = await InventoryAsync(ctx);
        var action = a.Need("action").Trim().ToLowerInvariant();
        var waiting = queue.Open.ToList();
        List<InvOp> chosen;
        var ids = a.Str("ids");
        if (!string.IsNullOrEmpty(ids))
        {
            chosen = [];
            foreach (var id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                chosen.Add(waiting.FirstOrDefault(o => o.Id == id)
                    ?? throw new ApiError($"No waiting change \"{id}\" (pending_changes lists them)."));
        }
        else if (action != "apply") throw new ApiError("Say which changes to " + action + " (ids).");
        else chosen = waiting;
        if (chosen.Count == 0) return new JsonObject { ["said"] = "Nothing is waiting." };

        switch (action)
        {
            case "discard":
                queue.Remove(chosen);
                h.NotifyChanged();
                // Discard returns here and never reaches ApplyAsync, so nothing of it is sent.
                return new JsonObject { ["said"] = $"Discarded {chosen.Count} change(s); nothing was sent." };

            case "overwrite":
                // Forced and set back to Pending, and saved, so the forced state is in the queue
                // before it is sent.
                foreach (var o in chosen) { o.Force = true; o.Status = OpStatus.Pending; }
                queue.Save();
                break;

            case "apply": break;
            default: throw new ApiError("action \"" + action + "\": apply, overwrite or discard.");
        }

        var error = await ctx.Hosts.ApplyAsync(h, chosen, true);
        if (error != null) throw new ApiError("Not done: " + error + ".");
        return new JsonObject
        {
            ["said"] = $"Sent {chosen.Count(o => !o.IsOpen)} of {chosen.Count} change(s)"
                + (chosen.Any(o => o.IsOpen) ? "; the rest still wait (pending_changes says why)." : "."),
            ["changes"] = new JsonArray(chosen.Select(o => (JsonNode?)new JsonObject
            {
                ["id"] = o.Id, ["change"] = o.Describe(), ["status"] = o.Status.ToString().ToLowerInvariant(),
                ["why"] = o.Message is { Length: > 0 } m ? m : null
            }).ToArray())
        };
    }

    // ==================================================================
    // Money.
    // ==================================================================

    /// <summary>
    /// The avatar's balance and its money transactions, newest first,
    /// from the money log.  Each line is the moment (ISO 8601, UTC) and
    /// what it says.
    /// </summary>
    private static Task<JsonObject> Transactions(ApiContext ctx, ApiArgs a)
    {
        // The log is found by the host's name, or by the grant's avatar when no host is given.
        var name = ctx.Host?.Name ?? ctx.Grant.Avatar;          // whose file
        var max = a.Max(MaxWait, 1000);
        string[] lines;
        try
        {
            lines = File.Exists(MoneyLog.PathFor(name)) ? File.ReadAllLines(MoneyLog.PathFor(name)) : [];
        }
        catch (IOException) { lines = []; }
        // A line is "[yyyy-MM-dd HH:mm:ss] text": 1 bracket, 19 characters of time, then 2 more
        // before the text at index 22, so lines of 22 characters or fewer, or not starting with
        // '[', are left out. Reverse makes it newest first, on the file being in time order.
        var recent = lines.Where(l => l.Length > 22 && l[0] == '[').Reverse().Take(max).Select(l =>
        {
            // The time in the log is read as local and given in UTC; a time that does not parse
            // gives null and the line is still returned.
            var time = DateTime.TryParseExact(l.Substring(1, 19), "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var t)
                ? t.ToUniversalTime().ToString("o") : null;
            return (JsonNode?)new JsonObject { ["time"] = time, ["text"] = l[22..], };
        }).ToArray();
        return Done(new JsonObject
        {
            ["transactions"] = new JsonArray(recent),
            ["balance"] = ctx.Host is { Session: { BalanceKnown: true } s } ? s.Balance : null
        });
    }

    // ==================================================================
    // RLV.
    // ==================================================================

    /// <summary>
    /// What the avatar's RLV viewer is being restricted, and by what.
    /// </summary>
    private static async Task<JsonObject> RlvList(ApiContext ctx, ApiArgs a)
    {
        var s = (await ctx.OnlineAsync()).Session;
        var sources = s.Rlv.Sources.ToList();
        // A restriction of the form "name=uuid" names somebody, as a source's owner does; those ids,
        // without Zero and without repeats, are looked up once so KnownName can give names below.
        var people = sources.SelectMany(x => x.Restrictions).Select(r => r.Split('=', 2))
            .Where(r => r.Length > 1 && UUID.TryParse(r[1], out _)).Select(r => UUID.Parse(r[1]))
            .Concat(sources.Select(x => x.Owner)).Where(id => id != UUID.Zero).Distinct().ToList();
        if (people.Count > 0) await s.NamesAsync(people, ctx.Ct);            // so "by whom" and owners are names
        return new JsonObject
        {
            ["enabled"] = s.Rlv.Enabled,
            ["sources"] = new JsonArray(sources.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x =>
                (JsonNode?)new JsonObject
                {
                    ["id"] = x.Id.ToString(), ["name"] = x.Name, ["in"] = x.InName,
                    ["by"] = x.From == UUID.Zero ? null : x.From.ToString(),
                    ["owner"] = x.Owner == UUID.Zero ? null : x.Owner.ToString(),
                    ["owner_name"] = x.Owner == UUID.Zero ? null : s.KnownName(x.Owner),
                    ["since"] = x.Received.ToUniversalTime().ToString("o"),
                    ["restrictions"] = new JsonArray(x.Restrictions.Select(r => (JsonNode?)r).ToArray()),
                    ["force"] = new JsonArray(x.Forces.Select(r => (JsonNode?)r).ToArray())
                }).ToArray())
        };
    }

    /// <summary>
    /// Stop a thing restricting the avatar: "all", a holder's id (what
    /// rlv said), or its name when that is unique.
    /// </summary>
    private static async Task<JsonObject> ReleaseRlv(ApiContext ctx, ApiArgs a)
    {
        var s = (await ctx.OnlineAsync()).Session;
        var which = a.Need("source").Trim();
        var all = s.Rlv.Sources.ToList();
        var chosen = which.Equals("all", StringComparison.OrdinalIgnoreCase) ? all
            : all.Where(x => x.Id.ToString() == which || x.Name.Equals(which, StringComparison.OrdinalIgnoreCase)).ToList();
        if (chosen.Count == 0)
            throw new ApiError(all.Count == 0 ? "Nothing holds RLV restrictions on the avatar." : $"Nothing called \"{which}\" holds restrictions (rlv lists them).");
        // A name shared by several holders is refused, so one call never releases more than was
        // meant; "all" is the only way to release several.
        if (chosen.Count > 1 && !which.Equals("all", StringComparison.OrdinalIgnoreCase))
            throw new ApiError($"{chosen.Count} holders are called \"{which}\": use the id.");
        foreach (var x in chosen) s.Rlv.Release(x.Id);
        var named = string.Join(", ", chosen.Select(x => x.Name));
        // The release is written into the session's RLV lines, so it is seen there and not only by
        // the program that asked.
        s.RlvLine("RLV", "Released by a program: " + named);
        return new JsonObject { ["said"] = "Released " + named + "." };
    }
}
