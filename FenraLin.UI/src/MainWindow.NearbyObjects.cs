/*
 * Carries out what the user asks of an object in the nearby list: its default click, touch, sit,
 * pay, buy, delete or return, details, an action menu, media links and blocking. Most entry points
 * first confirm through NearOnline that the avatar has a live session, then call Fresh to look the
 * tagged object up again, because the list entry may be stale. The work goes to SlSession, and
 * each outcome is written to the status line. ObjectActions builds the key and label menu that
 * ObjectActionsAsync shows, and ObjectDoAsync routes the chosen key back to the single-action
 * methods. After a dialog closes, keyboard focus goes back to the _active panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI
{
    public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
    {
        /// <summary>
        /// Does what clicking the object does, chosen by its click action: sit, pay, buy and the
        /// two media actions have their own paths. Any other action is a touch, unless the object
        /// is neither touchable nor scripted, in which case only a hint is shown.
        /// </summary>
        async Task ObjectDefaultAsync(Avatar av, NearTag t)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            // Fresh returns null when the object has left the scene since the tag was made, so the
            // old tag's name is used for the message.
            NearObject o = Fresh(s, t);
            if (o == null)
            { SetStatus(t.Object.Name + " isn't there any more."); return; }
            switch (o.Click)
            {
                case LibreMetaverse.ClickAction.Sit:  await ObjectSitAsync(av, o); break;
                case LibreMetaverse.ClickAction.Pay:  await ObjectPayAsync(av, o, t.Owner); break;
                case LibreMetaverse.ClickAction.Buy:  await ObjectBuyAsync(av, o, t.Owner); break;
                case LibreMetaverse.ClickAction.PlayMedia: case LibreMetaverse.ClickAction.OpenMedia: await ObjectPlaysMediaAsync(av, t, o); break;
                default:
                    if (!o.Touchable && !o.Scripted)
                        SetStatus(o.Name + " does nothing when touched. F4 lists what can be done with it.");
                    else
                        ObjectTouch(o);
                    break;
            }
        }

        /// <summary>
        /// Uses the current session rather than one passed in. TouchObject returns null on success,
        /// or otherwise the reason it refused. A non-empty touch name from the facts is added to
        /// the message, so a door with touch name "Open" gives "Touched Door (Open).".
        /// </summary>
        void ObjectTouch(NearObject o)
        {
            SlSession s = CurSession;
            if (s == null) return;
            string why = s.TouchObject(o);
            SetStatus(why == null ? "Touched " + o.Name + (o.Facts?.TouchName is { Length: > 0 } verb ? " (" + verb + ")" : "") + "."
                : "Not touched: " + why + ".");
        }

        /// <summary>
        /// A null reply only means the sit request went out, so the status says the region decides
        /// whether a seat is free.
        /// </summary>
        async Task ObjectSitAsync(Avatar av, NearObject o)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            SetStatus("Sitting on " + o.Name + "…");
            string why = await s.SitOnObjectAsync(o);
            SetStatus(why != null ? "Not sitting: " + why + "." : "Asked to sit on " + o.Name + "; the region seats you if there's room.");
        }

        /// <summary>
        /// The pay-price reply is a tuple: Item1 is the suggested amount, with -1 for none, and
        /// Item2 holds the quick-pay buttons. A caller's amount above zero takes precedence over
        /// the suggested one.
        /// </summary>
        async Task ObjectPayAsync(Avatar av, NearObject o, string owner, int amount = 0)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            string why = s.WhyNoBuy();
            if (why != null)
            { SetStatus("Not paid: " + why + "."); return; }
            var prices = await s.PayPricesAsync(o.Id);
            // Refuses only when a reply came and it offers nothing, for example (-1, [0, 0, 0,
            // 0]). A null reply skips this check and opens the dialog with no buttons.
            if (prices is { } p && p.Item1 == -1 && p.Item2.All(b => b <= 0))
            { SetStatus(o.Name + " doesn't take payments."); return; }
            // For example, prices (50, [10, -1, 0, 0]) with no amount passed in give an offered
            // amount of 50, and the button list becomes just [10].
            int offered = amount > 0 ? amount : (prices is { } said && said.Item1 > 0 ? said.Item1 : 0);
            int[] buttons = prices == null ? Array.Empty<int>() : prices.Value.Item2.Where(b => b > 0).ToArray();
            string shown = owner.Length > 0 ? o.Name + " (" + owner + ")" : o.Name;
            var dlg = new PayDialog(s.AvatarName, shown, s.Balance, s.BalanceKnown, offered, "", buttons);
            if (!await dlg.ShowAsync(this))
            { _active.Focus(); return; }
            _active.Focus();
            SetStatus("Paying " + o.Name + " " + MoneyText.Format(dlg.Amount) + "…");
            // why2 means the session refused before sending. A null transaction means no reply
            // came, so the payment may or may not have gone through, hence the advice to check the
            // balance. Otherwise the grid's own text, if any, explains a refusal.
            var (tx, why2) = await s.PayObjectAsync(o, dlg.Amount);
            SetStatus(why2 != null ? "Not paid: " + why2 + "."
                : tx == null ? "No answer from the grid about paying " + o.Name + ": check your balance before trying again."
                : tx.Success ? "Paid " + o.Name + " " + MoneyText.Format(dlg.Amount) + ". Balance " + MoneyText.Format(tx.BalanceAfter) + "."
                : "Not paid: " + (tx.GridText.Length > 0 ? tx.GridText : "the grid refused it") + ".");
        }

        /// <summary>
        /// Checks happen in order before anything is sent: the session's buy gate, the facts,
        /// whether the object is for sale, whether you already own it, and whether a known balance
        /// covers the price.
        /// </summary>
        async Task ObjectBuyAsync(Avatar av, NearObject o, string owner)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            string gate = s.WhyNoBuy();
            if (gate != null)
            { SetStatus("Not bought: " + gate + "."); return; }
            // Cached facts are used first, and the grid is asked only when the object carries
            // none.
            var f = o.Facts ?? await s.ObjectDetailsAsync(o.Id);
            if (f == null || !f.ForSale)
            { SetStatus(o.Name + " isn't for sale."); return; }
            if (f.OwnerId == s.AgentId)
            { SetStatus(o.Name + " is yours already."); return; }
            // When the balance isn't known this check is skipped, and the grid decides.
            if (s.BalanceKnown && f.SalePrice > s.Balance)
            { SetStatus(o.Name + " costs " + MoneyText.Format(f.SalePrice) + "; your balance is " + MoneyText.Format(s.Balance) + "."); return; }
            // Any sale type other than Original or Copy is described as buying the contents.
            string gets = f.SaleType switch
            {
                LibreMetaverse.SaleType.Original => "the object itself (it leaves the land and goes to your Objects folder)",
                LibreMetaverse.SaleType.Copy => "a copy (it goes to your Objects folder)",
                _ => "its contents (they go to a new folder at the top of your inventory)"
            };
            string price = f.SalePrice == 0 ? "free" : "for " + MoneyText.Format(f.SalePrice);
            // The balance afterwards appears only when the balance is known and the price is above
            // zero; a balance of 300 and a price of 120 show 180.
            if (!await MessageDialog.Confirm(this, "Buy", "Buy " + o.Name + (owner.Length > 0 ? " from " + owner : "") + ", " + price + "?\n\n"
                + "You get " + gets + "." + (s.BalanceKnown && f.SalePrice > 0 ? "\n\nYour balance afterwards: " + MoneyText.Format(s.Balance - f.SalePrice) + "." : "") + "\n\nPurchases can't be undone."))
            { _active.Focus(); return; }
            _active.Focus();
            // BuyObjectAsync needs both the Objects folder and the inventory root, so the purchase
            // stops if either is missing.
            var destFolder = FolderOfType(av.Model, "object");
            var destRoot = FolderOfType(av.Model, "root_inv");
            if (destFolder == null || destRoot == null)
            { SetStatus("Couldn't find your Objects folder."); return; }
            // The object is looked up again after the confirm dialog, falling back to the earlier
            // copy if it has gone. The with expression attaches the facts checked above to the
            // object that is sent.
            NearObject at = Fresh(s, new NearTag(o, owner)) ?? o;
            SetStatus("Buying " + o.Name + "…");
            var (arrived, why3) = await s.BuyObjectAsync(at with { Facts = f }, destFolder.Id, destRoot.Id);
            // arrived false with no reason means the request was accepted but nothing has shown up
            // in inventory yet.
            SetStatus(why3 != null ? "Not bought: " + why3 + "."
                : arrived ? "Bought " + o.Name + "; it's in your inventory."
                : "Asked to buy " + o.Name + ", but nothing has arrived yet and the grid hasn't said why; it may still come.");
        }

        // The avatar's own folder of a type: the root itself, or a category folder directly under it.
        static InvFolder FolderOfType(InventoryModel m, string type)
        {
            // Holds the model's lock while scanning its folders and returns the first match.
            // Library folders never match. The root is the folder with a zero parent, and any
            // other type must sit directly under a folder of type root_inv.
            lock (m)
            {
                return m.Folders.Values.FirstOrDefault(f =>
                    f.PreferredType == type && !f.IsLibrary
                    && (type == "root_inv" ? f.ParentId == LibreMetaverse.UUID.Zero
                        : m.Folders.TryGetValue(f.ParentId, out var p) && p.PreferredType == "root_inv"));
            }
        }

        /// <summary>
        /// giveBack true returns the objects to their owners; false deletes them to Trash. Tags
        /// whose objects have gone are dropped. Deleting keeps only objects with CanTake, while
        /// returning keeps them all and leaves the land to refuse.
        /// </summary>
        async Task ObjectRemoveAsync(Avatar av, List<NearTag> tags, bool giveBack)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            List<NearObject> objs = tags.Select(t => Fresh(s, t)).OfType<NearObject>().ToList();
            List<NearObject> can = giveBack ? objs : objs.Where(o => o.CanTake).ToList();
            if (can.Count == 0)
            { SetStatus("Nothing there you may delete (yours, or one you may modify)."); return; }
            // One object is named, and several are counted, as in "3 objects".
            string names = can.Count == 1 ? can[0].Name : can.Count + " objects";
            string msg = giveBack
                ? "Return " + names + " to " + (can.Count == 1 ? "its owner" : "their owners") + "?\n\nIt goes back to the owner's inventory (Lost and Found)."
                  + " The land decides whether you may: your own land, your group's where your role allows, or as an estate manager."
                : "Delete " + names + "?\n\n" + (can.Count == 1 ? "It goes" : "They go") + " to the owner's Trash"
                  + (can.All(o => o.YouOwn) ? " (yours)" : "") + ", and can be taken back out until it's emptied.";
            if (!await MessageDialog.Confirm(this, giveBack ? "Return" : "Delete", msg))
            { _active.Focus(); return; }
            _active.Focus();
            // The panel's marks are cleared once the user confirms, before the derez is sent and
            // whether or not it then fails.
            _active.Marked.Clear();
            InvFolder trash = av.Model.Trash;
            // Returns send UUID.Zero as the destination. Deletes send the Trash folder's id, or
            // UUID.Zero when the model has no Trash.
            string why = s.DerezObjects(can,
                giveBack ? Derez.ReturnToOwner : Derez.Trash,
                giveBack ? LibreMetaverse.UUID.Zero : trash?.Id ?? LibreMetaverse.UUID.Zero);
            SetStatus(why != null ? "Not done: " + why + "."
                : (giveBack ? "Returning " : "Deleting ") + names + (giveBack ? "; the region says if it may not." : "."));
        }

        /// <summary>A resident named for the details list; while RLV hides names, only that it is hidden.</summary>
        static async Task<string> Who(SlSession s, LibreMetaverse.UUID id, bool hidden) =>
            hidden ? "(hidden by RLV)" : await s.NameAsync(id) is { } name ? s.Shown(id, name) : id.ToString();

        // Details and actions: who owns it, who made it, its description, its price; the
        // gestures that mean something to it (touch, sit, pay, buy).
        async Task ObjectDetailsAsync(Avatar av, NearTag t)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            NearObject o = Fresh(s, t);
            if (o == null)
            { SetStatus(t.Object.Name + " isn't there any more."); return; }
            SetStatus("Asking about " + o.Name + "…");
            // A fresh answer from the grid wins over cached facts. If both are null, only the
            // name, place, abilities and actions are listed.
            ObjectFacts asked = await s.ObjectDetailsAsync(o.Id);
            ObjectFacts f = asked ?? o.Facts;
            SetStatus("");
            // While RLV's shownames restriction is active, owner and creator lines say they are
            // hidden instead of naming anyone.
            bool namesHidden = s.Rlv.Has("shownames");
            var lines = new List<(string, string)> { ("Name", f?.Name ?? o.Name) };
            if (f?.Description is { Length: > 0 } desc) lines.Add(("Description", desc));
            if (f != null)
            {
                lines.Add(("Owner", f.GroupOwned ? (s.GroupName(f.GroupId) ?? f.GroupId.ToString()) + " (group)" : await Who(s, f.OwnerId, namesHidden)));
                if (f.CreatorId != LibreMetaverse.UUID.Zero) lines.Add(("Creator", await Who(s, f.CreatorId, namesHidden)));
                if (!f.GroupOwned && f.GroupId != LibreMetaverse.UUID.Zero) lines.Add(("Group", s.GroupName(f.GroupId) ?? f.GroupId.ToString()));
                // Dates within the first year after DateTime.MinValue are treated as unset and
                // left out.
                if (f.Created > DateTime.MinValue.AddYears(1)) lines.Add(("Made", f.Created.ToLocalTime().ToString("yyyy-MM-dd")));
                if (f.ForSale) lines.Add(("For sale", MoneyText.Format(f.SalePrice) + ", " + (f.SaleType == LibreMetaverse.SaleType.Original ? "the original" : f.SaleType == LibreMetaverse.SaleType.Copy ? "a copy" : "its contents")));
                lines.Add(("Next owner", PermsText(f.NextOwnerMask)));
            }
            lines.Add(("Where", $"{NearbySpace.Distance(o.Distance)} away, at {o.Position.X:0}, {o.Position.Y:0}, {o.Position.Z:0}"));
            var things = new List<string>();
            if (o.Scripted) things.Add("scripted");
            if (o.Touchable) things.Add(f?.TouchName is { Length: > 0 } tv ? "touch (\"" + tv + "\")" : "touch");
            if (o.Sittable) things.Add(f?.SitName is { Length: > 0 } sv ? "sit (\"" + sv + "\")" : "sit");
            if (o.Payable) things.Add("takes L$");
            if (o.HasMedia) things.Add("shows web media (F4 opens its links)");
            if (things.Count > 0) lines.Add(("It", string.Join(", ", things)));
            // Hover text is left out while either RLV hover-text restriction is active, and
            // whitespace-only text is skipped.
            if (o.HoverText.Trim().Length > 0 && !s.Rlv.Has("showhovertextall") && !s.Rlv.Has("showhovertextworld"))
                lines.Add(("Hover text", o.HoverText.Trim()));
            // Reuses the menu labels with the ellipsis trimmed and the text lowercased, so "Pay…"
            // becomes "pay".
            lines.Add(("You may", string.Join(", ", ObjectActions(s, o).Select(a => a.label.TrimEnd('…').ToLowerInvariant()))));
            lines.Add(("", "Enter does what clicking it does; F4 lists everything; F5 takes a copy, F6 takes it (to the other panel's folder); F8 deletes."));
            var dlg = new LinesDialog(o.Name, lines);
            await dlg.ShowAsync(this);
            _active.Focus();
        }

        // What you may do with a nearby object, each as a key and the label shown for it.
        static List<(string key, string label)> ObjectActions(SlSession s, NearObject o)
        {
            // Each entry is added only when the matching session check returns null, and the order
            // is fixed, with Details always present. The keys are the ones ObjectDoAsync switches
            // on.
            var a = new List<(string, string)>();
            if (s.WhyNoTouch(o) == null) a.Add(("touch", o.Facts?.TouchName is { Length: > 0 } tv ? "Touch (" + tv + ")" : "Touch"));
            if (o.Kind == LibreMetaverse.PCode.Prim && s.WhyNoSit(o) == null) a.Add(("sit", o.Facts?.SitName is { Length: > 0 } sv ? "Sit (" + sv + ")" : "Sit here"));
            if (o.Payable && s.WhyNoBuy() == null) a.Add(("pay", "Pay…"));
            if (o.ForSale && !o.YouOwn && s.WhyNoBuy() == null) a.Add(("buy", "Buy for " + MoneyText.Format(o.Facts.SalePrice) + "…"));
            a.Add(("details", "Details…"));
            // Only prims can be looked inside; the session judges this from the object's ids, name
            // and flags.
            if (o.Kind == LibreMetaverse.PCode.Prim && s.WhyNoContents(new ContentsOf(o.Id, o.LocalId, o.Name, o.Flags, false)) == null)
                a.Add(("inside", "Look inside (Ctrl+PgDn)"));
            if (o.CanCopy) a.Add(("copy", "Take a copy…"));
            if (o.CanTake && s.WhyNoDerez(o) == null) a.Add(("take", "Take…"));
            if (s.WhyNoDerez(o) == null) a.Add(("return", "Return to owner…"));
            if (o.CanTake && s.WhyNoDerez(o) == null) a.Add(("delete", "Delete…"));
            if (!o.YouOwn) a.Add(("block", "Block…"));
            if (!o.YouOwn) a.Add(("report", "Report abuse…"));
            return a;
        }

        async Task ObjectActionsAsync(Avatar av, NearTag t)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            NearObject o = Fresh(s, t);
            if (o == null)
            { SetStatus(t.Object.Name + " isn't there any more."); return; }
            var actions = ObjectActions(s, o);
            // What the object's media shows, if its prims carry any.
            List<MediaLink> links = new();
            // Media links are asked for only when the object's prims carry media, and the status
            // reports a failure or an absence of web addresses.
            if (o.HasMedia)
            {
                SetStatus("Asking what " + o.Name + "'s media shows…");
                var (faces, mwhy) = await s.ObjectMediaAsync(o);
                links = MediaLinks.Of(faces);
                SetStatus(mwhy != null ? "Its media: " + mwhy + "."
                    : links.Count > 0 ? "" : o.Name + "'s media shows no web address.");
                // The links go just before Details; if that entry were missing they would go at
                // the end.
                int at = actions.FindIndex(a => a.key == "details");
                if (at < 0) at = actions.Count;
                // Each link's key carries its index into links, so two links give "media:0" and
                // "media:1", and long addresses are shortened to 70 characters.
                actions.InsertRange(at, links.Select((l, i) => ("media:" + i,
                    (l.Home ? "Open home page" : "Open media link") + ": " + MediaLinks.Short(l.Url, 70))));
            }
            var dlg = new UserMenuDialog(actions, o.Name);
            // A cancelled dialog leaves pick null, so nothing runs.
            string pick = await dlg.ShowAsync(this) ? dlg.Choice : null;
            _active.Focus();
            if (pick == null) return;
            // pick[6..] drops the "media:" prefix, and the index is checked against the list
            // before the link is opened.
            if (pick.StartsWith("media:", StringComparison.Ordinal) && int.TryParse(pick[6..], out int li) && li < links.Count)
                await OpenWebAsync(links[li].Url);
            else
                await ObjectDoAsync(av, t, pick);
        }

        // An object that plays media when clicked: its own media's links if it has any,
        // otherwise the parcel's media, offered to the browser.
        async Task ObjectPlaysMediaAsync(Avatar av, NearTag t, NearObject o)
        {
            // An object with its own media goes to the action menu, which lists its links.
            if (o.HasMedia)
            { await ObjectActionsAsync(av, t); return; }
            // With no current parcel or no media URL the address is empty, so the user is told the
            // parcel has none.
            LibreMetaverse.Parcel land = av.Session?.CurrentParcel;
            string url = (land?.Media.MediaURL ?? "").Trim();
            if (url.Length == 0)
            { SetStatus(o.Name + " plays the parcel's media when clicked, but this parcel has none. F4 lists what else it offers."); return; }
            if (!MediaLinks.Openable(url))
            { SetStatus(o.Name + " plays the parcel's media, which isn't a web address MC can open (" + MediaLinks.Short(url, 60) + "). About Land shows it."); return; }
            if (!await MessageDialog.Confirm(this, "Parcel media", o.Name + " plays the parcel's media, which MC can't show.\n\nOpen it in your browser?\n\n" + url))
            { _active.Focus(); return; }
            _active.Focus();
            await OpenWebAsync(url);
        }

        // Opens a web address in the user's browser, if it is one MC can open.
        async Task OpenWebAsync(string url)
        {
            // Addresses that MediaLinks won't open are refused before anything is launched; errors
            // from building the Uri or launching it go to the status line.
            if (!MediaLinks.Openable(url))
            { SetStatus("That isn't a web address MC can open."); return; }
            try
            {
                // LaunchUriAsync returning false means the system had nothing to open it with.
                bool ok = await TopLevel.GetTopLevel(this).Launcher.LaunchUriAsync(new Uri(url.Trim()));
                SetStatus(ok ? "Opened in your browser: " + MediaLinks.Short(url, 80)
                    : "Your computer didn't open it (no browser set up for web addresses?).");
            }
            catch (Exception ex) { SetStatus("Not opened: " + ex.Message); }
        }

        // One of the object actions: the ones that do something now (copy, take, delete,
        // block, report, details) and the ones needing a price (pay, buy).
        async Task ObjectDoAsync(Avatar av, NearTag t, string action)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            NearObject o = Fresh(s, t);
            // Unlike the other entry points, a vanished object is ignored here without a message.
            if (o == null)
                return;
            switch (action)
            {
                case "touch": ObjectTouch(o); break;
                case "sit": await ObjectSitAsync(av, o); break;
                case "pay": await ObjectPayAsync(av, o, t.Owner); break;
                case "buy": await ObjectBuyAsync(av, o, t.Owner); break;
                case "details": await ObjectDetailsAsync(av, t); break;
                case "inside":
                    // Look inside opens only when the active panel's current entry is this same
                    // object; otherwise the choice does nothing.
                    InvEntry pin = _active.Current;
                    if (pin != null && NearbySpace.TagOf(pin)?.Object.Id == t.Object.Id)
                        OpenInside(_active, pin);
                    break;
                // The flag picks between taking a copy (true) and taking the object itself
                // (false).
                case "copy": await ObjectTakeAsync(av, new List<NearTag> { t }, true); break;
                case "take": await ObjectTakeAsync(av, new List<NearTag> { t }, false); break;
                case "return": await ObjectRemoveAsync(av, new List<NearTag> { t }, true); break;
                case "delete": await ObjectRemoveAsync(av, new List<NearTag> { t }, false); break;
                case "block": await ObjectBlockAsync(av, o); break;
                case "report": await ObjectReportAsync(av, o, t.Owner); break;
            }
        }

        // Block an object by its name: what it says isn't shown and its offers are declined.
        async Task ObjectBlockAsync(Avatar av, NearObject o)
        {
            SlSession s;
            if (!NearOnline(av, out s))
                return;
            // The blocked check is by the object's id, while the block itself is stored with both
            // id and name and marked as by name.
            if (s.IsBlocked(o.Id))
            { SetStatus(o.Name + " is already blocked."); return; }
            if (!await MessageDialog.Confirm(this, "Block", "Block " + o.Name + "?\n\nNothing it says will show or be logged, and its offers are declined. To block everything its owner's objects say, block the owner instead (F3 shows who it is)."))
            { _active.Focus(); return; }
            _active.Focus();
            s.Block(o.Id, o.Name, byName: true);
            SetStatus(o.Name + " is blocked.");
        }
    }
}
