/*
 * World commands for the avatar shown in the active panel. They touch, sit on, buy or pay named
 * nearby objects, answer teleport offers and run gestures, and there are small helpers for
 * reports, menus, status lines, RLV notes and permission text. Every object command goes through
 * OnObjectAsync, which first calls FollowForCommandAsync so the session tracks objects around the
 * avatar, then picks one by name with NearPick.Named. Command handlers return a reply string, or
 * null when nothing needs saying. Teleport answers come from the avatar's Inbox, and an answered
 * offer is removed from it.
 */
#pragma warning disable CS0067

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>
    /// The region's categories are fetched first, because an empty list means the region takes no
    /// reports, and the user then never sees the dialog.
    /// </summary>
    async Task ObjectReportAsync(Avatar av, NearObject o, string owner)
    {
        if( !NearOnline(av, out var s) ) return;
        SetStatus("Asking the region for the report categories…");
        var cats = await s.AbuseCategoriesAsync();
        SetStatus("");
        if( cats.Count == 0 ) { SetStatus("This region doesn't offer abuse reports (no categories came back). Try from another region."); return; }
        // Cached facts are used when present; otherwise they are fetched. Their owner id wins over
        // the object's own OwnerId.
        var facts = o.Facts ?? await s.ObjectDetailsAsync(o.Id);
        var ownerId = facts?.OwnerId ?? o.OwnerId;
        // A passed owner name is kept unless it is empty or the "yours" marker from
        // OwnerNameAsync. In those cases the name is looked up by id, or left empty for a zero id.
        var ownerName = owner is { Length: > 0 } and not "yours" ? owner
            : (ownerId != UUID.Zero ? await s.NameAsync(ownerId) ?? "" : "");
        var d = new ReportAbuseDialog(o.Name, ownerName, cats);
        // Focus goes back to the active pane whether the dialog was cancelled or confirmed.
        if( !await d.ShowAsync(this) ) { _active.Focus(); return; }
        _active.Focus();
        SetStatus("Sending the report…");
        var err = await s.ReportAbuseAsync(new AbuseSubject(o.Id, o.Name, ownerId, ownerName, o.Position),
                                           d.Category, d.CategoryName, d.Summary, d.Details);
        SetStatus(err is null ? $"Report about {o.Name} sent to Linden Lab." : "Not sent: " + err + ".");
    }

    async Task NearbyFilterAsync(Avatar av)
    {
        // The dialog is built from the avatar's current Nearby settings, so it opens with their
        // present values.
        var d = new NearbyFilterDialog(av.Nearby);
        if( !await d.ShowAsync(this) ) { _active.Focus(); return; }
        _active.Focus();
        av.Nearby.Radius = d.Radius;
        av.Nearby.NameFilter = d.NameFilter;
        av.Nearby.ForSaleOnly = d.ForSale;
        av.Nearby.ScriptedOnly = d.Scripted;
        // Marking the list dirty and ticking at once redraws it with the new filter instead of
        // waiting for the next tick.
        av.NearDirty = true;
        NearbyTick();
    }

    ///touch, /sit, /stand, the offer commands and /home
    void AddWorldCommands(CommandList l)
    {
        // Every command added here shares the "World" subject and takes its usage text from args.
        void Add(string name, string about, Func<CommandCall, Task<string>> run, string args, params string[] aliases)
            => l.Add(new Command { Name = name, Aliases = aliases, Usage = args, Subject = "World", Help = about, Run = run });

        // Touch ignores the owner name and wraps the synchronous ObjectTouch in a completed task.
        Add("/touch", "touch a nearby object by its name (the nearest, when several share it)",
            c => OnObjectAsync(c.Rest, "/touch", (a, o, _) => { ObjectTouch(o); return Task.CompletedTask; }), "object");
        Add("/sit", "sit on a nearby object by its name",
            c => OnObjectAsync(c.Rest, "/sit", (a, o, _) => ObjectSitAsync(a, o)), "object");
        Add("/stand", "stand up", _ => { StandUp(); return Reply(); }, "");
        Add("/buy", "buy a nearby object that's for sale, by its name (asks first)",
            c => OnObjectAsync(c.Rest, "/buy", ObjectBuyAsync), "object");
        Add("/gesture", "run one of your active gestures by its name (or trigger); alone, lists them",
            c => GestureCommandAsync(c.Rest), "[name]");
        Add("/accept", "accept the newest teleport offer (or request), or the one from someone by name (asks first)",
            c => TeleportOfferAsync(c.Rest, true), "[name]");
        Add("/decline", "decline the newest teleport offer (or request), or the one from someone by name",
            c => TeleportOfferAsync(c.Rest, false), "[name]");
        // RunSilently always yields a null reply, so these commands print nothing themselves.
        Add("/home", "teleport home (asks first, as Ctrl+H)", _ => RunSilently(GoHomeAsync), "");
        Add("/sethome", "make where you stand your home (asks first)", _ => RunSilently(SetHomeAsync), "");
        Add("/landmark", "a landmark for where you are, in Landmarks", _ => RunSilently(async () =>
        {
            // When the avatar is offline, /landmark quietly does nothing.
            var w = Cur;
            if( w?.Session is { Online: true } ) await LandmarkHereAsync();
        }), "");
    }

    //the one lookup behind /touch, /sit and /buy: the named objects around this avatar
    async Task<string> OnObjectAsync(string rest, string cmd,
        Func<Avatar, NearObject, string, Task> act)
    {
        var av = Cur;
        if( av?.Session is not { Online: true } s ) return cmd + " needs this panel's avatar online (F2 logs in).";
        if( rest.Trim().Length == 0 ) return "Which object? " + cmd + " <its name> (Nearby objects lists them).";
        await FollowForCommandAsync(av, s);
        // NearPick.Named chooses among what NearbyObjects(96) returns; when nothing fits, its note
        // becomes the reply.
        var (o, _, note) = NearPick.Named(s.NearbyObjects(96), rest);
        if( o is null ) return note;
        await act(av, o, await OwnerNameAsync(s, o));
        // Null means the action ran and there is no reply text.
        return null;
    }

    /// <summary>
    /// An offline session gives (false, null). A failed pick gives NearPick's found flag and its
    /// note. A payment made gives (true, null).
    /// </summary>
    async Task<(bool found, string account)> PayNearbyAsync(Avatar av, string name, int amount)
    {
        var s = av.Session;
        if( s is not { Online: true } ) return (false, null);
        await FollowForCommandAsync(av, s);
        var (o, found, note) = NearPick.Named(s.NearbyObjects(96), name);
        if( o is null ) return (found, note);
        await ObjectPayAsync(av, o, await OwnerNameAsync(s, o), amount);
        return (true, null);
    }

    async Task FollowForCommandAsync(Avatar av, SlSession s)
    {
        // The two-minute deadline is pushed forward on every call, even when a follow is already
        // running.
        av.CmdFollowUntil = DateTime.UtcNow.AddMinutes(2);
        // No new follow starts when the nearby list already follows this session or a command
        // follow for it exists.
        if( av.NearFollowOf == s || (av.CmdFollow is not null && av.CmdFollowOf == s) ) return;
        // Any earlier command follow, which may belong to another session, is disposed before
        // being replaced.
        av.CmdFollow?.Dispose();
        av.CmdFollow = s.FollowObjects();
        av.CmdFollowOf = s;
        SetStatus("Looking around…");
        // This polls up to 12 times at 500 ms, about six seconds. It stops early once
        // NearbyObjects(32) returns something and its first 20 entries all have Facts.
        for( int i = 0; i < 12; i++ )
        {
            await Task.Delay(500);
            var near = s.NearbyObjects(32);
            if( near.Count > 0 && near.Take(20).All(o => o.Facts is not null) ) break;
        }
        SetStatus("");
    }

    static async Task<string> OwnerNameAsync(SlSession s, NearObject o)
    {
        // "yours" is a marker that ObjectReportAsync checks for and replaces.
        if( o.YouOwn ) return "yours";
        if( s.Rlv.Has("shownames") ) return "";          // names censored with the rest
        if( o.Facts is { GroupOwned: true } f )          // the facts say whose, where the update didn't
        {
            var g = s.GroupName(f.GroupId);
            // A group whose name is not known yet gives an empty string rather than a bare id.
            return g is not null ? g + " (group)" : "";
        }
        var owner = o.Facts?.OwnerId ?? o.OwnerId;
        return owner == UUID.Zero ? "" : await s.NameAsync(owner) ?? "";
    }

    ///accept and /decline with or without a name: the newest waiting teleport offer or
    //request (an offer is one they made you, a request one they asked you for),
    //or the newest from that name
    async Task<string> TeleportOfferAsync(string rest, bool accept)
    {
        var word = accept ? "/accept" : "/decline";
        var av = Cur;
        if( av?.Session is not { Online: true } s ) return word + " needs this panel's avatar online (F2 logs in).";
        // Only unanswered teleport offers and requests count; other offer kinds stay for the
        // Inbox.
        var waiting = av.Inbox.Offers
            .Where(o => !o.Answered && o.Kind is OfferKind.Teleport or OfferKind.TeleportRequest)
            .ToList();
        if( waiting.Count == 0 ) return "No teleport offers or requests are waiting (the Inbox has any other offers).";
        var who = rest.Trim();
        // A name is matched case-insensitively as a substring of the sender's name.
        var fits = who.Length == 0 ? waiting
            : waiting.Where(o => o.FromName.Contains(who, StringComparison.OrdinalIgnoreCase)).ToList();
        if( fits.Count == 0 )
            return $"No teleport offer from \"{who}\". Waiting: {string.Join(", ", waiting.Select(o => o.FromName).Distinct())}.";
        // A typed name that matches two different senders is refused. Several offers from one
        // sender count as one fit, and the newest is taken.
        if( who.Length > 0 && fits.Select(o => o.FromId).Distinct().Count() > 1 )
            return $"Several fit \"{who}\": {string.Join(", ", fits.Select(o => o.FromName).Distinct())}. Type more of the name.";
        var offer = fits.MaxBy(o => o.Received);
        // A Teleport offer moves you to them; a TeleportRequest sends them a teleport to you.
        bool comeToThem = offer.Kind == OfferKind.Teleport;
        if( accept )
        {
            // The RLV tplure block applies only to going to them, not to answering a request.
            if( comeToThem && s.Rlv.Blocks("tplure", offer.FromId) )
                return "Accepting teleport offers is blocked by " + s.Rlv.Holder("tplure") + " (RLV).";
            var ask = comeToThem ? "Teleport to " + offer.FromName + "?"
                : "Send " + offer.FromName + " a teleport to you? They asked to come.";
            if( offer.Message.Trim().Length > 0 ) ask += "\n\nTheir message: " + offer.Message.Trim();
            var ok = await MessageDialog.Confirm(this, comeToThem ? "Teleport offer" : "Teleport request", ask);
            _active.Focus();
            // Answering no to the dialog leaves the offer unanswered and in the Inbox.
            if( !ok ) return "Not answered: it's still in the Inbox.";
        }
        // Declining skips the confirmation; the offer is answered and removed at once.
        s.Answer(offer, accept, default);
        av.Inbox.Remove(offer);
        RefreshAvatar(av);
        if( !accept ) return $"Declined {offer.FromName}'s teleport {(comeToThem ? "offer" : "request")}.";
        return comeToThem ? "Teleporting to " + offer.FromName + "…" : "Teleport offer sent to " + offer.FromName + ".";
    }

    //a gesture by name (or trigger); alone, the list of active ones
    async Task<string> GestureCommandAsync(string rest)
    {
        var av = Cur;     //the gesture reads this avatar's worn state
        if( av?.Session is not { Online: true } s ) return "/gesture needs this panel's avatar online (F2 logs in).";
        // Which gestures are active depends on this avatar's model as well as its session.
        var list = GestureInfo.Active(s, av.Model);
        if( rest.Trim().Length == 0 )
            return list.Count == 0
                ? "No active gestures (Gestures lists them; F8 there switches one off)."
                : "Active gestures: " + string.Join(", ", list.Select(g =>
                    g.Trigger.Length > 0 ? g.Name + " (" + g.Trigger + ")" : g.Name)) + ".";
        // When no gesture fits the name or trigger, Named's note is the reply.
        var (gesture, note) = GestureInfo.Named(list, rest);
        if( gesture is null ) return note;
        await RunGestureAsync(av, gesture.ItemId, gesture.AssetId, gesture.Name);
        return null;
    }

    /// <summary>
    /// This wraps a fixed reply, null by default, for commands that finish synchronously.
    /// </summary>
    internal static Task<string> Reply(string said = null) => Task.FromResult(said);

    internal static async Task<string> RunSilently(Func<Task> act)
    {
        await act();
        return null;
    }

    /// <summary>
    /// Both flags are passed as false, so this acts like the bare key.
    /// </summary>
    void PressFunctionKey(int k) => FunctionKey(k, false, false);

    MenuItem MenuEntry(string header, string gesture, Action act, Func<bool> enabled = null)
    {
        var mi = new MenuItem
        {
            Header = header,
            InputGesture = gesture is null ? null : KeyGesture.Parse(gesture),
        };
        // After the action runs, focus returns to the active pane. It is posted at Background
        // priority so it runs after the current click handling, and only while the window is
        // active.
        mi.Click += (_, _) =>
        {
            act();
            Dispatcher.UIThread.Post(() => { if( IsActive ) _active.Focus(); }, DispatcherPriority.Background);
        };
        // The enabled check is re-run each time the item is attached to the visual tree, rather
        // than only once.
        if( enabled is not null )
            mi.AttachedToVisualTree += (_, _) => mi.IsEnabled = enabled();
        return mi;
    }

    internal static UUID? ParseAgent(string s)
    {
        // A zero UUID is treated the same as text that does not parse.
        if( !UUID.TryParse(s, out var id) || id == UUID.Zero ) return null;
        return id;
    }

    string AvatarLine(Avatar a)
    {
        var s = a.Session;
        string where;
        // When RLV hides the location, neither the region nor the parcel is shown. Otherwise the
        // parcel name is appended only if it is non-empty.
        if( !s.Rlv.HidesLocation )
        {
            var parcel = s.CurrentParcel?.Name;
            where = parcel is { Length: > 0 } ? s.RegionName + ": " + parcel : s.RegionName;
        }
        else where = "(location hidden by RLV)";
        // An unknown balance shows as "L$ ?" rather than a stale or zero amount.
        var money = s.BalanceKnown ? MoneyText.Format(s.Balance) : "L$ ?";
        int unread = a.Chat?.TotalUnread ?? 0;
        // An avatar can sit in both panels at once, so each pane is checked separately.
        bool onLeft = _paneAvatar.GetValueOrDefault(_left) == a;
        bool onRight = _paneAvatar.GetValueOrDefault(_right) == a;
        var shown = onLeft && onRight ? "both panels" : onLeft ? "left panel" : onRight ? "right panel" : "not shown";
        // Nc.Fit pads or trims each column to widths of 24, 34, 11 and 10, so lines align in a
        // list.
        return $"{Nc.Fit(NameOf(a), 24)} {Nc.Fit(where, 34)} {Nc.Fit(money, 11)} {Nc.Fit(unread > 0 ? $"{unread} unread" : "", 10)} {shown}";
    }

    internal static string RlvRuleNote(string rule)
    {
        // The rule splits only at its first colon: "a:b:c" gives "a" and "b:c".
        var parts = rule.Split(':', 2);
        var cmd = RlvCommands.Find(parts[0]);
        if( cmd is null ) return "unknown to MC";
        // With an option, a Kind whose low two bits are both set (3 or 7, not 1 or 2) and Enforced
        // support, the rule is reported as an exception.
        if( parts.Length == 2 && ((int)cmd.Kind & 3) == 3 && cmd.Support == RlvSupport.Enforced )
            return "exception (allowed despite a block) · " + cmd.About;
        var how = cmd.Support switch
        {
            RlvSupport.Enforced => "enforced",
            RlvSupport.Wearing => "wearing",
            _ => "noted",
        };
        return how + " · " + cmd.About;
    }

    /// <summary>
    /// Each of the three bits gives a word, so for example 0xC000 reads "copy, modify, no
    /// transfer".
    /// </summary>
    internal static string PermsText(uint mask) => string.Join(", ",
        (mask & 0x8000) != 0 ? "copy" : "no copy",
        (mask & 0x4000) != 0 ? "modify" : "no modify",
        (mask & 0x2000) != 0 ? "transfer" : "no transfer");
}
