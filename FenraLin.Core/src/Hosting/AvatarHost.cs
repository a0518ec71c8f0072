using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Hosting;

public sealed class AvatarHost
{
    private DateTime _lastArrival;
    private bool _balanceChecked;

    public SlSession Session { get; }
    public ChatHub Chat { get; }
    public EventLog Events { get; }
    public PromptList Prompts { get; } = new();
    public IHostThread Thread { get; }

    public UUID AgentId => Session.AgentId;
    public string Name => Session.AvatarName;
    public bool Online => Session.Online;

    /// <summary>The inventory model the host works with; null until one is assigned.</summary>
    public Func<InventoryModel?> Model { get; set; } = () => null;

    public Func<Ops.OpQueue?> Queue { get; set; } = () => null;
    public Func<Preferences> Prefs { get; set; } = () => new();

    public event Action<Net.Offer>? OfferWaiting;
    public event Action<Net.ScriptMenu>? MenuWaiting;
    public event Action<Net.ScriptPermissionAsk>? PermissionWaiting;
    /// <summary>An offer that brought an object was accepted into the given folder.</summary>
    public event Action<Net.Offer, UUID>? OfferAccepted;
    public event Action<string>? Note;
    public event Action? Changed;
    /// <summary>Inventory arrived in folders we know — the caller's cached tree for them is stale. Fired after
    /// the tree has been re-fetched and relinked, so a reopened tree is already right.</summary>
    public event Action? Delivered;
    public event Action<IReadOnlyList<RadarChange>>? RadarChanged;
    /// <summary>One "what's around" notice for chat and/or popup — already rewritten for RLV and trimmed for
    /// blocked people; the renderer decides how to show it.</summary>
    public event Action<string?, string>? RadarSummarized;

    public void NotifyChanged() => Changed?.Invoke();

    public AvatarHost(SlSession session, IHostThread thread, EventLog events)
    {
        Session = session;
        Thread = thread;
        Events = events;
        Chat = new ChatHub(session, thread) { Model = () => Model() };
        Chat.LineAdded += (c, line) => Events.AddChat(DescribeLine(c, line), line.FromId.ToString(), line.FromName,
                                                      c.Key, c.Kind == ConversationKind.Local, line.IsOwn || line.IsNotice);

        // Answers may come from another thread, so the prompt is resolved on the host thread.
        session.Answered += source => thread.Post(() => Prompts.Resolve(source));
        Prompts.Resolved += (p, how) => Events.Add("answered", new JsonObject {
            ["prompt"] = p.Id, ["how"] = how });

        session.OfferReceived += o =>
            thread.Post(() => OnOffer(o));
        session.ScriptMenuReceived += m => thread.Post(() => {
            var prompt = Prompts.Add(PromptKind.Menu, m, PromptList.Describe(m));
            Events.Add("menu", prompt.ToJson());
            MenuWaiting?.Invoke(m);
        });
        session.ScriptPermissionAsked += a => thread.Post(() => {
            var prompt = Prompts.Add(PromptKind.Permission, a, PromptList.Describe(a));
            Events.Add("permission", prompt.ToJson());
            PermissionWaiting?.Invoke(a);
        });
        session.FriendPresence += (id, name, online) => Events.Add("friend", new JsonObject {
            ["id"] = id.ToString(), ["name"] = name.Length > 0 ? name : session.KnownName(id), ["online"] = online });
        session.FriendshipEnded += (id, name) => Events.Add("friendship_ended", new JsonObject {
            ["id"] = id.ToString(), ["name"] = name });
        session.InventoryDelivered += OnDelivered;
        session.MoneyMoved += t => Events.Add("money", new JsonObject {
            ["amount"] = t.Amount, ["other_id"] = t.OtherId.ToString(), ["other_name"] = t.OtherName,
            ["other_is_group"] = t.OtherIsGroup, ["kind"] = t.Kind, ["what"] = t.What,
            ["balance"] = t.BalanceAfter, ["ok"] = t.Success });
        session.GroupNoticeReceived += n => Events.Add("notice", new JsonObject {
            ["group_id"] = n.GroupId.ToString(), ["group_name"] = n.GroupName,
            ["from_id"] = n.FromId.ToString(), ["from_name"] = n.FromName,
            ["subject"] = n.Subject, ["body"] = n.Body,
            ["attachment"] = n.HasAttachment ? n.AttachmentName : null });
        session.TeleportEnded += arrived =>
        {
            // An arrival can be reported twice; collapse the doubles.
            var now = DateTime.UtcNow;
            // A second arrival within one second of the last is dropped before anything else runs.
            // Departures (arrived false) always pass and never move the timestamp.
            if (arrived && now - _lastArrival < TimeSpan.FromSeconds(1.0)) return;
            if (arrived) _lastArrival = now;

            // Tell the radar we moved, so the next nearby update measures against the new place.
            if (arrived) thread.Post(() => _radar.Moved());

            var note = new JsonObject { ["arrived"] = arrived, ["to"] = session.TeleportingTo };
            // Under RLV location hiding, the region, position and link are all left out, and the
            // note is logged at once with no delay.
            if (session.Rlv.HidesLocation)
                note["region"] = "(hidden by RLV)";
            else
            {
                note["region"] = session.RegionName;
                if (arrived)
                {
                    // Report the landing once the position has had time to settle.
                    _ = Task.Delay(2000).ContinueWith(_ => thread.Post(() =>
                    {
                        var p = session.Position;
                        note["position"] = new JsonObject { ["x"] = Math.Round(p.X, 1), ["y"] = Math.Round(p.Y, 1), ["z"] = Math.Round(p.Z, 1) };
                        note["slurl"] = new Slurl(session.RegionName, p.X, p.Y, p.Z).ToString();
                        Events.Add("teleport", note);
                    }));
                    // Returning here keeps the note from being logged twice; the delayed post is
                    // the only place it is added.
                    return;
                }
            }
            Events.Add("teleport", note);
        };
        session.LocationChanged += () => thread.Post(RecordPlace);
        session.NearbyChanged += () => thread.Post(OnNearby);
        // Payments also show up as a notice in local chat.
        session.MoneyMoved += t => thread.Post(() => PaymentLine(t));
        session.BalanceChanged += b => thread.Post(() => BalanceNow(b));
        session.GridAlert += text => Events.Add("alert", new JsonObject { ["text"] = text });
        session.WebLinkRequested += r => Events.Add("weblink", new JsonObject { ["object_name"] = r.ObjectName,
            ["object_id"] = r.ObjectId.ToString(), ["message"] = r.Message, ["url"] = r.Url });
        session.Disconnected += reason =>
        {
            // Prompts from a dead circuit can't be answered any more, so they go with it.
            thread.Post(() =>
            {
                // Prompts are dropped before the logout event so nothing stays open for a closed
                // session.
                Prompts.Clear();
                Events.Add("logout", new JsonObject { ["reason"] = reason.Length == 0 ? "logged out" : reason });
            });
            return;
        };

        Events.Add("login", new JsonObject { ["name"] = session.AvatarName, ["id"] = session.AgentId.ToString(),
                                             ["region"] = session.RegionName });
    }

    private JsonObject DescribeLine(Conversation c, ChatLine line) => new()
    {
        ["conversation"] = c.Key,
        ["conversation_kind"] = c.Kind.ToString().ToLowerInvariant(),
        ["conversation_title"] = c.Kind == ConversationKind.Im ? Session.Shown(c.Id, c.Title) : c.Title,
        ["from_id"] = line.FromId.ToString(),
        ["from_name"] = line.FromName,
        ["from_display"] = line.IsObject ? null
            : line.IsNotice && line.FromId == UUID.Zero ? line.FromName      // notices with no agent behind them
            : Session.Shown(line.FromId, line.FromName),
        ["text"] = line.Text,
        ["object"] = line.IsObject,
        ["owner_id"] = line.IsObject && line.OwnerId != UUID.Zero ? line.OwnerId.ToString() : null,
        ["own"] = line.IsOwn,
        ["volume"] = line.Volume == ChatVolume.Normal ? null : line.Volume.ToString().ToLowerInvariant(),
        ["notice"] = line.IsNotice ? true : null,
    };

    /// <summary>Puts a grid-side payment into local chat as a notice, when the preferences ask for it.</summary>
    private void PaymentLine(MoneyTransaction t)
    {
        if (!Prefs().PaymentsInChat) return;
        // A positive or zero amount reads "from", a negative one "to"; groups show their name as
        // given.
        var who = t.OtherName.Length == 0 ? "" :
            $" {(t.Amount >= 0 ? "from" : "to")} {(t.OtherIsGroup ? t.OtherName : Session.Shown(t.OtherId, t.OtherName))}";
        var what = t.What.Length > 0 ? $": {t.What}" : "";
        const string from = "L$";
        var text = $"{(t.Amount >= 0 ? "+" : "")}{MoneyText.Format(t.Amount)}{who} ({t.Kind}{what})"
            + $"{(t.Success ? "" : ", didn't go through")}; balance {MoneyText.Format(t.BalanceAfter)}.";
        LocalNotice(from, text);
    }

    /// <summary>Records the balance; on the first report, says how much it changed since it was last seen.</summary>
    private void BalanceNow(int balance)
    {
        // The stored balance is updated on every report, but only the first report since login is
        // compared against it.
        var before = LastBalance.Note(AgentId, balance);
        if (_balanceChecked) return;            // only the first report is compared
        _balanceChecked = true;
        // No earlier record, or no change, means nothing to say, and the check is still spent.
        if (before is null || before.Value == balance) return;
        // For example, 1200 last seen and 950 now gives a change of -250.
        var change = balance - before.Value;
        var note =
            $"Your balance changed by {(change > 0 ? "+" : "")}{MoneyText.Format(change)} since MC last saw it "
            + $"({MoneyText.Format(before.Value)} → {MoneyText.Format(balance)}). The grid doesn't say who paid.";
        LocalNotice("L$", note);
        Note?.Invoke(Name + ": " + note);
        Events.Add("balance", new JsonObject { ["balance"] = balance, ["before"] = before.Value,
                                               ["change"] = change });
    }

    /// <summary>A notice with no sender behind it, shown in local chat and kept in the chat log; nothing is
    /// sent to the grid.</summary>
    public void LocalNotice(string from, string text)
    {
        var line = new ChatLine(DateTime.Now, "Local chat", UUID.Zero, UUID.Zero, from, text,
                                IsObject: false, IsOwn: false, ChatVolume.Normal, IsNotice: true);
        ChatLog.Write(Session.AvatarName, line);
        Chat.Post(line);
    }

    /// <summary>Who's around changed: trimmed for blocked people and RLV, reported as changes, summarized, and
    /// announced as the preferences ask.</summary>
    private void OnNearby()
    {
        // Nothing is tracked while offline or while RLV hides nearby people or names; the radar is
        // reset so that, once shown again, everyone counts as new.
        if (!Session.Online || Session.Rlv.HidesNearby || Session.Rlv.HidesNames) { _radar.Reset(); return; }
        var (region, chat, people) = Session.NearbyNow();
        var raw = _radar.Update(region, chat, people);
        // Blocked people are dropped before anyone sees the changes, and a neighbor region's name
        // is replaced when RLV hides location.
        var changes = raw
            .Where(c => !Session.IsBlocked(c.Id))
            .Select(c => c.Region is not null && Session.Rlv.HidesLocation
                ? c with { Region = "a neighboring region" }
                : c)
            .ToList();
        // The summary is handled even when no single change survives the filtering.
        if (_radar.Summary is { } summary) Summarize(summary);
        if (changes.Count == 0) return;
        RadarChanged?.Invoke(changes);
        var prefs = Prefs();
        // A change is announced only if its range and direction are not set to off; the full list
        // still goes to RadarChanged.
        var announced = changes.Where(c => prefs.RadarMode(c.Range, c.Arrived) != "off").ToList();
        if (announced.Count == 0) return;
        _ = RadarNoticesAsync(announced, prefs);
    }

    /// <summary>The summary notice: how many are around. Chat goes to local chat as a notice; the popup is
    /// left to the renderer.</summary>
    private void Summarize(RadarSummary summary)
    {
        var when = Prefs().RadarSummary;
        if (when == "off") return;
        // Counts leave out blocked people, so they can be lower than the radar's own totals.
        var people = summary.Region.Count(id => !Session.IsBlocked(id));
        var chat = summary.Chat.Count(id => !Session.IsBlocked(id));
        var region = Session.Rlv.HidesLocation ? null : Session.RegionName;
        var sentence = RadarWords.Summary(people, chat);
        Events.Add("radar", new JsonObject { ["summary"] = true, ["region"] = region ?? "(hidden by RLV)",
            ["people"] = people, ["in_chat_range"] = chat });
        if (when is "both" or "chat") LocalNotice(region ?? "Radar", sentence);
        if (when is "both" or "popup") RadarSummarized?.Invoke(region, sentence);
    }

    private FenraLin.Net.RadarWatch _radar = new();

    private async Task RadarNoticesAsync(List<FenraLin.Net.RadarChange> changes, Preferences prefs)
    {
        // Each distinct avatar is looked up once; a failed lookup leaves an empty name rather than
        // stopping the notices.
        var names = new Dictionary<UUID, string>();
        foreach (var id in changes.Select(c => c.Id).Distinct())
        {
            var name = Session.KnownName(id);
            if (name is null) try { name = await Session.NameAsync(id); } catch (Exception) { }
            names[id] = name ?? "";            // "" = no name known
        }
        foreach (var c in changes)
            Events.Add("radar", new JsonObject { ["id"] = c.Id.ToString(), ["name"] = names[c.Id].Length > 0 ? names[c.Id] : null,
                ["display"] = names[c.Id].Length > 0 ? Session.Shown(c.Id, names[c.Id]) : null,
                ["range"] = c.Range == FenraLin.Net.RadarRange.Chat ? "chat" : "region",
                ["arrived"] = c.Arrived, ["distance"] = Math.Round(c.Distance, 1),
                ["height_known"] = c.HeightKnown ? null : false, ["region"] = c.Region });
        foreach (var (id, text, _, _) in RadarWords.Lines(changes,
            (range, arrived) => prefs.RadarMode(range, arrived) is "both" or "chat"))
        {
            var line = new ChatLine(DateTime.Now, "Local chat", UUID.Zero, id,
                                    names[id].Length > 0 ? names[id] : id.ToString()[..8], text, IsObject: false, IsOwn: false,
                                    ChatVolume.Normal, IsNotice: true);
            ChatLog.Write(Session.AvatarName, line);          // radar posts go through the log like everything else
            Chat.Post(line);
        }
    }

    /// <summary>Remembers the place we're standing in, for the Places panel — once the parcel is known and the
    /// region has a name.</summary>
    private void RecordPlace()
    {
        var parcel = Session.CurrentParcel;
        if (parcel is null || Session.RegionName.Length == 0) return;
        var at = Session.Position;
        PlaceHistory.Arrived(AgentId, new VisitedPlace
        {
            Region = Session.RegionName, X = at.X, Y = at.Y, Z = at.Z, Parcel = parcel.Name });
    }

    private static readonly Dictionary<UUID, SemaphoreSlim> WearGates = new();

    /// <summary>Appearance deliveries for this avatar go through one gate, whichever ask triggered them.</summary>
    public static SemaphoreSlim WearGate(UUID agent)
    {
        // One gate per agent, created on first ask and kept for the life of the process; the lock
        // keeps two first asks from making two gates.
        lock (WearGates)
            return WearGates.TryGetValue(agent, out var g) ? g : WearGates[agent] = new SemaphoreSlim(1);
    }

    /// <summary>Sends what this avatar's outbox holds, after a short wait (a minute under RLV, so its
    /// restrictions are back first). IMs that RLV holds back stay in the outbox.</summary>
    public async Task SendOutboxAsync()
    {
        var n = Outbox.Of(AgentId).Count;
        if (n == 0) return;
        if (Session.Rlv.Enabled)
            Note?.Invoke($"Outbox: {n} IM(s) go out in a minute, once RLV restrictions are back.");
        // Waits a minute under RLV, otherwise three seconds.
        await Task.Delay(Session.Rlv.Enabled ? 60_000 : 3_000);
        // Going offline during the wait leaves the whole outbox untouched.
        if (!Session.Online) return;
        var sent = new List<OutgoingIm>();
        var held = 0;
        foreach (var im in Outbox.Of(AgentId))
        {
            // An entry whose recipient isn't a valid id is counted as sent so it leaves the
            // outbox.
            if (!UUID.TryParse(im.To, out var to)) { sent.Add(im); continue; }   // nothing it could do with it now
            // An IM RLV would refuse stays in the outbox for a later try.
            if (Session.Rlv.CheckIm(to) is not null) { held++; continue; }
            Session.SendIm(to, im.ToName, im.Text);
            sent.Add(im);
            // Half a second between sends spaces out the IMs.
            await Task.Delay(500);
        }
        // Only the sent entries are removed; held ones stay.
        Outbox.Remove(AgentId, sent);
        Note?.Invoke($"Outbox: sent {sent.Count} IM(s)" +
                     (held > 0 ? $"; {held} held back by RLV (still in the Outbox)." : "."));
    }

    /// <summary>Inventory arrived into folders we know: after a short wait those folders are re-read and the
    /// model relinked, then the delivery is logged and announced.</summary>
    private readonly HashSet<UUID> _deliveredTo = new();
    private bool _deliveryPending;
    private void OnDelivered(IReadOnlyCollection<UUID> folders)
    {
        // The first delivery of a burst starts one delayed refresh; later ones only add their
        // folders to the set until that refresh takes them.
        lock (_deliveredTo) { foreach (var d in folders) _deliveredTo.Add(d); if (_deliveryPending) return; _deliveryPending = true; }
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);          // one refresh for a burst of deliveries
            HashSet<UUID> batch;
            // Taking the batch and clearing the pending flag under the same lock means a delivery
            // arriving after this point starts a new refresh, not a lost one.
            lock (_deliveredTo) { batch = new(_deliveredTo); _deliveredTo.Clear(); _deliveryPending = false; }
            var model = Model();
            if (model is null || !Session.Online) return;
            IReadOnlyList<UUID> known;
            // The model is shared with other threads, so lookups and the relink happen under its
            // lock; the awaited re-reads run outside it.
            lock (model)
                known = batch.Where(id => model.Folders.TryGetValue(id, out var f) && !f.IsLibrary).ToList();
            if (known.Count == 0) return;
            var runner = new Net.OpRunner(Session);
            foreach (var f in known)
                try { await runner.RefreshTreeAsync(model, f); }
                catch (Exception) { /* a folder that won't re-read keeps what the relink gives it */ }
            IReadOnlyList<string> paths;
            lock (model)
            {
                // Relink once after all re-reads, then work out the paths, so a folder that moved
                // in the refresh gets its new path.
                model.Link();
                // Folders that vanished during the refresh give an empty path and are dropped from
                // the event.
                paths = known.Select(id => model.Folders.TryGetValue(id, out var f) ? model.PathOf(f) : "")
                             .Where(p => p.Length > 0).ToList();
            }
            // The event and the Delivered signal are raised on the host thread, after the tree is
            // already right.
            Thread.Post(() =>
            {
                Events.Add("delivered", new JsonObject { ["folders"] = new JsonArray(paths.Select(p => (JsonNode)p).ToArray()) });
                Delivered?.Invoke();
            });
        });
    }

    private void OnOffer(Net.Offer o)
    {
        // RLV may accept a teleport offer by itself; it is answered at once and never becomes a
        // prompt.
        if (o.Kind == OfferKind.Teleport && Session.Rlv.AutoAcceptTeleport(o.FromId))
        {   // @accepttp: RLV accepts the offer for us
            Session.Answer(o, true);
            var holder = Session.Rlv.Holder("accepttp:" + o.FromId);
            // When the per-sender hold comes only from an attachment, the name of the general
            // accepttp hold is shown instead.
            var held = holder == "an attachment" ? Session.Rlv.Holder("accepttp") : holder;
            RlvNote($"RLV: accepted {o.FromName}'s teleport offer (allowed by {held}).");
            return;
        }
        if (o.Kind == OfferKind.TeleportRequest && Session.Rlv.AutoAcceptTeleportRequest(o.FromId))
        {
            Session.Answer(o, true);                    // they're asking to be taken to us
            RlvNote("RLV: sent " + o.FromName + " a teleport offer (their request was allowed by an attachment).");
            return;
        }
        var prompt = Prompts.Add(PromptKind.Offer, o, PromptList.Describe(o));
        Events.Add("offer", prompt.ToJson());
        OfferWaiting?.Invoke(o);
    }

    private void RlvNote(string line)
    {
        Session.RlvLine("RLV", line, false, default);
        Note?.Invoke(Session.AvatarName + ": " + line);
    }

    /// <summary>Where an accepted offer goes by default: the type's standard folder, else known stuff → root.</summary>
    public static InvFolder? DefaultFolderFor(InventoryModel m, AssetType t)
    {
        // Folders are sent to the inventory root; other types go to the folder marked for their
        // type name.
        var standard = t == AssetType.Folder ? "root_inv" : SlSession.AssetTypeName(t);
        // Library folders are never chosen; with neither folder found the result is null.
        return m.Folders.Values.FirstOrDefault(f => f.PreferredType == standard && !f.IsLibrary)
            ?? m.Folders.Values.FirstOrDefault(f => f.PreferredType == "root_inv" && !f.IsLibrary);
    }

    /// <summary>Answers a pending offer: accept/decline, and which folder brought objects go into.</summary>
    public string? AnswerOffer(Net.Offer o, bool accept, InvFolder? folder = null)
    {
        if (o.Answered) return "Not answered: it was already answered.";
        if (!Session.Online) return "Not answered: offline.";
        // Only accepting is blocked by tplure; declining still goes through.
        if (accept && o.Kind == OfferKind.Teleport && Session.Rlv.Blocks("tplure", o.FromId))
            return "Not accepted: accepting teleport offers is blocked by " + Session.Rlv.Holder("tplure") + " (RLV).";

        var model = Model();
        var keepsAnObject = o.Kind is OfferKind.Inventory or OfferKind.ObjectInventory or OfferKind.NoticeAttachment;
        // A caller-given folder wins; without a model there is no default and the folder stays
        // null.
        if (accept && keepsAnObject && folder is null && model is not null)
            folder = DefaultFolderFor(model, o.AssetType);

        // With no folder, UUID.Zero goes with the answer.
        Session.Answer(o, accept, folder?.Id ?? UUID.Zero);
        // OfferAccepted fires only when an object-bearing offer was accepted into a known folder.
        if (accept && keepsAnObject && folder is not null) OfferAccepted?.Invoke(o, folder.Id);

        return o.Kind switch
        {
            OfferKind.Teleport when accept => "Teleporting to " + o.FromName + "…",
            OfferKind.TeleportRequest when accept => "Teleport offer sent to " + o.FromName + ".",
            OfferKind.GroupInvite when accept => "Joining " + o.FromName + "…",
            OfferKind.Friendship when accept => "You and " + o.FromName + " are friends.",
            _ => accept ? $"Accepted \"{o.Message}\" into {(folder is not null && model is not null ? model.PathOf(folder) : "your inventory")}." : "Declined.",
        };
    }

    /// <summary>Answers a pending script dialog. Returns an error for the caller, or null.</summary>
    public string? AnswerMenu(Net.ScriptMenu m, string? button, string? text)
    {
        if (!Session.Online) return "Not answered: offline.";
        if (m.IsTextBox)
        {
            if (text is null) return "Not answered: this is a text box; send text, not a button.";
            // A text box is answered with index 0 and the typed text.
            Session.AnswerMenu(m, 0, text);
            return null;
        }
        if (button is null) return "Not answered: say which button.";
        // An exact match is tried first; only if none is found does a trimmed, case-insensitive
        // match follow.
        var index = m.Buttons.FindIndex(b => b == button);
        if (index < 0) index = m.Buttons.FindIndex(b => string.Equals(b.Trim(), button.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0) return $"Not answered: no button \"{button}\" (the buttons are: {string.Join(", ", m.Buttons.Select(b => "\"" + b + "\""))}).";
        // The button's own text is sent, not the caller's spelling.
        Session.AnswerMenu(m, index, m.Buttons[index]);
        return null;
    }

    /// <summary>Answers a script's permission questions. <c>fromProgram</c> refuses DEBIT, which is never
    /// given to a program in a user's name — only to someone at their keyboard (or never at all).</summary>
    public string? AnswerPermission(Net.ScriptPermissionAsk a, bool grant, bool fromProgram)
    {
        if (!Session.Online) return "Not answered: offline.";
        // Debit blocks a grant only when it comes from a program; refusing is always allowed.
        if (grant && fromProgram && a.Questions.HasFlag(ScriptPermission.Debit))
            return "Not granted: this script asks to take L$ (debit). Programs can't grant that; refuse it, or answer it in MC's window.";
        // Granting gives every permission asked for at once; refusing gives none.
        Session.AnswerPermissions(a, grant ? a.Questions : ScriptPermission.None);
        return null;
    }
}
