using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using System.Threading.Tasks;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>An inbox row is open: see what it's for, and answer it. Accepting an item puts it into a folder: the
    /// default one for its type, or the folder a pane of this avatar shows ("here").</summary>
    private async Task AnswerOfferAsync(Avatar av, Offer o)
    {
        // An offer already answered, or one whose avatar is offline, can't be answered now, so it
        // is only dropped from the inbox.
        if (o.Answered || av.Session is not { Online: true } s) { av.Inbox.Remove(o); RefreshAvatar(av); return; }
        var model = av.Model;
        var def = DefaultFolderFor(model, o.AssetType);
        // "Here": the folder a pane of this avatar is in, provided it can take this kind of thing.
        InvFolder here = null;
        foreach (var p in new[] { _active, Other })
        {
            // Only a pane showing this avatar counts, and only while it browses a real folder;
            // search results and virtual folders have no single folder to accept into.
            if (_paneAvatar.GetValueOrDefault(p) != av || p.InResults || p.CurrentFolder is not { } f || f.IsVirtual) continue;
            if (WhyNotTarget(model, f) is not null) continue;
            here = f;
            break;
        }
        // If "here" is the default folder itself, only the default is on offer.
        if (def?.Id == here?.Id) here = null;
        var dialog = new OfferDialog(o, def is null ? "your inventory" : model.PathOf(def), here is null ? null : model.PathOf(here));
        await dialog.ShowDialog(this);
        _active.Focus();

        var choice = dialog.Choice;
        // The dialog is modal and awaited, so the offer may have been answered or withdrawn while
        // it was open; answering it again is skipped.
        if (choice == OfferChoice.Ignore || o.Answered) return;          // left open, or its sender cancelled it in the meantime
        if (choice == OfferChoice.Decline && o.Kind == OfferKind.Inventory &&
            !await MessageDialog.Confirm(this, "Decline", $"Decline \"{o.Message}\"? The grid moves declined items to your Trash.")) return;

        bool accept = choice is OfferChoice.AcceptDefault or OfferChoice.AcceptHere;
        // A teleport blocked by RLV stays in the inbox unanswered, so it can still be declined
        // later.
        if (accept && o.Kind == OfferKind.Teleport && s.Rlv.Blocks("tplure", o.FromId))
        {
            await MessageDialog.Show(this, "RLV", $"Accepting teleport offers is blocked by {s.Rlv.Holder("tplure")} (RLV).");
            return;
        }
        // With no default folder and no "here", the target is null and UUID.Zero goes to the grid
        // as the folder.
        var target = choice == OfferChoice.AcceptHere ? here : def;
        // The answer is sent before the inbox row is removed; removing it first would lose the
        // offer from view even if the send is never made.
        s.Answer(o, accept, target?.Id ?? UUID.Zero);                    // declined reaches the grid too: nothing moves there, items land in Trash
        av.Inbox.Remove(o);
        RefreshAvatar(av);

        SetStatus((

            o.Kind switch
            {
                OfferKind.Teleport when accept => $"Teleporting to {o.FromName}…",
                OfferKind.TeleportRequest when accept => $"Teleport offer sent to {o.FromName}.",
                OfferKind.GroupInvite when accept => $"Joining {o.FromName}…",
                OfferKind.Friendship when accept => $"You and {o.FromName} are friends.",
                _ => accept ? $"Accepted \"{o.Message}\" into {(target is not null ? model.PathOf(target) : "your inventory")}." : "Declined.",
            }));

        // An accepted invitation is a new membership: the groups are read again to show it.
        if (accept && o.Kind == OfferKind.GroupInvite) { av.Groups.SetGroups(await s.LearnGroupsAsync(), true); RefreshAvatar(av); }

        // Read back the folder an accepted item landed in.
        if (accept && target is not null && o.Kind is OfferKind.Inventory or OfferKind.ObjectInventory or OfferKind.NoticeAttachment)
            await ReadBackAcceptedAsync(av, s, target.Id);

        // An inventory item asked for "here" is moved into the shown folder if the grid put it elsewhere.
        if (accept && choice == OfferChoice.AcceptHere && here is not null &&
            o.Kind == OfferKind.Inventory &&
            o.ItemId != UUID.Zero && av == Cur)
            await MoveAcceptedAsync(av, s, o, here, def);
    }

    /// <summary>Move an accepted item into the folder it was asked for. The default folder is read back first, so the item
    /// can be found where the grid put it; if it hasn't shown up yet, the status says how to move it later.</summary>
    private async Task MoveAcceptedAsync(Avatar av, SlSession s, Offer o, InvFolder here, InvFolder def)
    {
        // The grid files an accepted item in the default folder, so that folder is read back
        // first; without it the item's key would not be found in the model.
        if (def is not null) await ReadBackAcceptedAsync(av, s, def.Id);
        // The avatar may have logged out or back in during the read-back; a different session
        // means this move no longer applies.
        if (av.Session != s) return;
        var asked = av.Model;
        // The item as the grid stored it: a folder by its key, else an item with that key.
        InvEntry stored;
        // The model is locked while searched, as other code saves it under the same lock.
        lock (asked)
            stored = o.AssetType == AssetType.Folder
                ? asked.FindFolder(o.ItemId)
                : asked.Folders.Values.SelectMany(f => f.Items).FirstOrDefault(i => i.Id == o.ItemId);
        if (stored is null)
        {
            SetStatus($"Accepted \"{o.Message}\", but it hasn't shown up yet to move to {asked.PathOf(here)}: Ctrl+R, then F6 moves it.");
            return;
        }
        // When the grid already put the item into "here", no move is queued.
        if (stored.ParentId != here.Id)
            await AddOpsAsync(new InvOp[]
            {
                new MoveOp
                {
                    Target = stored.Id.ToString(), TargetName = DisplayName(stored), IsFolder = stored.IsFolder,
                    OldParent = stored.ParentId.ToString(), NewParent = here.Id.ToString(), NewParentName = here.Name,
                },
            });
    }

    private async Task DeclineAsync(List<Offer> offers)
    {
        var av = Cur;
        if (av is null || av.Session is not { Online: true } s || offers.Count == 0) return;
        int items = offers.Count(o => o.Kind == OfferKind.Inventory);
        if (!await MessageDialog.Confirm(this, "Decline",
            $"Decline {offers.Count} offer(s)?" + (items > 0 ? $" {items} inventory offer(s) will go to your Trash." : "")))
            return;
        // Answered offers are skipped, but the count shown and confirmed is of all offers passed
        // in.
        foreach (var o in offers.Where(o => !o.Answered)) { s.Answer(o, false, UUID.Zero); av.Inbox.Remove(o); }
        RefreshAvatar(av);
        SetStatus($"Declined {offers.Count} offer(s).");
    }

    private void AboutLand()
    {
        if (Cur is not { Session: { Online: true } s }) { SetStatus("About Land needs this panel's avatar online (F2 logs in)."); return; }
        // When RLV blocks seeing the location, the window is not opened, so nothing shows the
        // place instead.
        if (RlvBlocksView("showloc", "Seeing where you are")) return;     // RLV hides the place: don't show it instead
        new AboutLandWindow(s).Show(this);
    }

    /// <summary>Ctrl+I: a small report of where the active avatar is, unless RLV hides the location.</summary>
    private async Task ShowRegionAsync()
    {
        if (Cur is not { Session: { Online: true } s } av) { SetStatus("Ctrl+I needs this panel's avatar online (F2 logs in)."); return; }
        if (RlvBlocksView("showloc", "Seeing where you are")) return;
        var sim = s.Client.Network.CurrentSim;
        var pos = s.Position;
        var lines = new List<(string, string)>
        {
            ("Avatar", s.AvatarName), ("Region", sim?.Name ?? "?"), ("Rating", sim?.Access.ToString() ?? "?"),
            ("Position", $"{pos.X:0}, {pos.Y:0}, {pos.Z:0}"), ("SLURL", sim is not null ? new Slurl(sim.Name, pos.X, pos.Y, pos.Z).ToString() : ""),
        };
        var parcel = s.CurrentParcel;
        if (parcel is not null)
        {
            // An owner whose name can't be looked up is shown by key.
            string owner = await s.NameAsync(parcel.OwnerID, parcel.IsGroupOwned) ?? parcel.OwnerID.ToString();
            lines.Add(("Parcel", parcel.Name));
            if (parcel.Desc.Length > 0) lines.Add(("Description", parcel.Desc));
            lines.Add(("Area", $"{parcel.Area:N0} m²"));
            lines.Add(("Owner", owner + (parcel.IsGroupOwned ? " (group)" : "")));
            // The group line is only added for parcels set to a group but not owned by it; a
            // group-owned parcel already names the group as owner.
            if (!parcel.IsGroupOwned && parcel.GroupID != UUID.Zero && await s.NameAsync(parcel.GroupID, true) is { } group)
                lines.Add(("Group", group));
        }
        else
        {
            // Parcel details arrive a moment after the region gets to you; ask again, and say so rather than guess.
            lines.Add(("Parcel", "(the region hasn't said yet; try again in a moment)"));
            // The request's answer is not awaited: the report says to try again rather than wait.
            s.RequestParcel();
        }
        await new RegionInfoDialog(NameOf(av), lines).ShowAsync(this);
        _active.Focus();
    }

    /// <summary>Save an avatar's in-memory model to its local cache, and remember where that cache lives so the
    /// next start can reopen it. <paramref name="justDisconnected"/> saves even though the avatar is no longer online.</summary>
    private async Task SaveLocalAsync(Avatar av, bool justDisconnected = false)
    {
        // An offline avatar's model is not saved, except right after a disconnect, when the model
        // is still the last state seen online.
        if (!av.Online && !justDisconnected) return;
        var model = av.Model;
        try
        {
            // LocalCache.Save runs off the UI thread, under the model's lock so it sees one
            // consistent state.
            await Task.Run(() => { lock (model) LocalCache.Save(model); });
            av.Cache = ViewerCache.FromPath(LocalCache.PathFor(model.AgentId), "FenraLin");
            // Only the active avatar's cache becomes the one reopened at the next start.
            if (av.Cache is not null && av == Cur) _settings.LastCachePath = av.Cache.Path;
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { SetStatus("Couldn't save the local cache: " + ex.Message); }
    }

    private async void OnClosing(object sender, WindowClosingEventArgs e)
    {
        var online = _avatars.Where(a => a.Online).ToList();
        _messagesWindow?.Close();
        _api?.Stop();
        WriteApiFile(null);
        OnlineHere.Set([]);
        // Closing is cancelled once so the async logouts can finish; the final Close() comes back
        // here with _closing set and goes through.
        if (_closing || online.Count == 0) return;                   // nobody to log out, or logout is already under way
        e.Cancel = true;
        _closing = true;
        foreach (var av in online)
        {
            SetStatus("Logging " + av.Session.AvatarName + " out…");
            // Saving comes before logout, as SaveLocalAsync needs the avatar still online.
            await SaveLocalAsync(av);
            await av.Session.LogoutAsync();
            av.Session.Dispose();
            // The session is cleared so the avatar is no longer counted as online.
            av.Session = null;
        }
        Close();
    }

    /// <summary>Open a worn HUD as a page of its own: the parts it is made of, which answer a touch.
    /// True if it handled the entry.</summary>
    private bool OpenHud(PaneControl pane, Avatar av, InvEntry e)
    {
        // Only HUD and temporary-HUD entries worn somewhere are opened; the "Not attached" and
        // "Attached" rows aren't HUDs to look into.
        if (WearingSpace.TagOf(e) is not { Kind: "HUD" or "Temp" } tag || tag.Where is "Not attached" or "Attached")
            return false;
        var name = tag.Item?.Name ?? "the temporary HUD";
        if (tag.Kind == "Temp")
        {
            var now = av.Session?.Hud(tag.Key, name);
            // Returning false lets the entry be handled as an ordinary one.
            if (now is null || !RlvWear.IsHudPoint(now.Point)) return false;  // no HUD now, or not a point a HUD goes on
        }
        if (av.Session is not { Online: true } s) { SetStatus("Log in to use it."); return true; }
        // A worn inventory item is found by its attached object; a temporary HUD has no item, so
        // its tag's key is already the object.
        var root = tag.Item is not null
            ? s.AttachmentObject(tag.Item.Id, name)?.Id ?? UUID.Zero
            : tag.Key;
        if (root == UUID.Zero || s.Hud(root, name) is null) { SetStatus($"{name} isn't attached in this region just now."); return true; }
        var h = av.Huds.Open(root, tag.Item?.Id ?? UUID.Zero, name, e.ParentId, e.Id);
        pane.Navigate(h.Folder);
        _ = LoadHudAsync(pane, h);   // the pane shows the HUD's buttons as the grid tells them
        return true;
    }

    /// <summary>Ask the grid about a HUD's parts and show them in the pane.</summary>
    private async Task LoadHudAsync(PaneControl pane, OpenHud h, bool quiet = false, bool rename = false)
    {
        if (_paneAvatar.GetValueOrDefault(pane) is not { Session: { Online: true } s } av) return;
        if (!quiet) SetStatus($"Asking about {h.Name}'s parts…");
        var o = await s.HudPartsAsync(h.Root, h.Name, rename);
        // Hover text is withheld while either RLV restriction hides it.
        av.Huds.Fill(h, o, s.Rlv.Has("showhovertexthud") || s.Rlv.Has("showhovertextall"));
        RefreshAvatar(av);
        if (o is null) SetStatus($"{h.Name} isn't attached in this region just now.");
        else if (!quiet) { int shown = o.Parts.Count(p => p.Hidden is null); SetStatus($"{h.Name}: {shown} {(shown == 1 ? "part" : "parts")} showing. Enter touches one; F4 touches a spot on it and can label it."); }
    }

    /// <summary>Look at a HUD again shortly after doing something to it, if a pane still shows it.</summary>
    private void ReloadHudSoon(OpenHud h) => Task.Delay(1500).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
    {
        // Only reloaded if a pane still shows this HUD; the first pane found is enough.
        foreach (var p in new[] { _left, _right })
            if (HudSpace.OpenOf(p.CurrentFolder) == h) { _ = LoadHudAsync(p, h, quiet: true); break; }
    }), TaskScheduler.Default);

    /// <summary>Open the contents page of an attached object. Claims the entry (true) when it is one.</summary>
    private bool OpenHudContents(PaneControl pane, Avatar av, InvEntry e)
    {
        if (HudSpace.TagOf(e) is not { Contents: true } t) return false;
        if (av.Session is not { Online: true } s) { SetStatus("Log in to look inside it."); return true; }
        var root = s.AttachmentRoot(t.Open.Root, t.Open.Name);
        if (root is null) { SetStatus($"{t.Open.Name} isn't attached in this region just now."); return true; }
        if (s.WhyNoContents(root) is { } why) { SetStatus($"Can't look inside {root.Name}: {why}."); return true; }
        var b = av.Contents.Open(root, e.ParentId, e.Id);
        pane.Navigate(b.Folder);
        _ = LoadContentsAsync(pane, b);
        return true;
    }

    /// <summary>Touch a HUD part, or the labeled spot on it: the part is found again on the HUD as it is now, and a spot
    /// on a face is touched there.</summary>
    private async Task HudTouchAsync(Avatar av, HudTag t)
    {
        if (t.Contents) { OpenHudContents(_active, av, _active.Current); return; }
        if (!NearOnline(av, out var s)) return;
        var part = t.Part;
        if (t.Spot is { } spot)
        {
            // The HUD as worn now is used when the session has it, else the last copy read; the
            // spot's part is matched against that.
            var worn = t.Open.Hud is { } o ? s.Hud(o.Root, o.Name) ?? o : null;
            part = worn is not null ? spot.Find(worn) : null;
            if (part is null) { SetStatus($"\"{spot.Label}\": its part isn't on {t.Open.Name} now (Ctrl+R reads the HUD again)."); return; }
        }
        // With no spot and no part there is nothing to touch.
        if (part is null) return;
        string what = t.Spot?.Label ?? HudSpace.Label(part);
        if (part.Hidden is not null && !await MessageDialog.Confirm(this, "Touch", $"{what} is {part.Hidden}. Touch it anyway?"))
        { _active.Focus(); return; }
        _active.Focus();
        // A spot on a face is touched at its coordinates; a whole-part spot or plain part is
        // touched as a whole.
        string err = t.Spot is { Whole: false } sp ? s.TouchHud(t.Open.Root, part, sp.Face, new Vector2(sp.S, sp.T)) : s.TouchHud(t.Open.Root, part);
        SetStatus(err is null ? $"Touched {what}. A menu it answers with opens as a window." : $"Can't touch {what}: {err}.");
        if (err is null) ReloadHudSoon(t.Open);
        await Task.CompletedTask;
    }

    /// <summary>F3 on a HUD entry: what the worn HUD says about itself.</summary>
    private async Task HudDetailsAsync(Avatar av, HudTag t)
    {
        if (t.Contents) { OpenHudContents(_active, av, _active.Current); return; }
        var s = av.Session;
        var lines = new List<(string, string)> { ("HUD", t.Open.Name) };
        if (t.Spot is { } spot)
        {
            lines.Add(("Button", spot.Label));
            lines.Add(("On", t.Part is not null ? HudSpace.Label(t.Part) : $"{spot.Part} (not on the HUD now)"));
            lines.Add(("Spot", spot.Whole ? "the whole part" : $"face {spot.Face}, {spot.S * 100:0.#}% across, {spot.T * 100:0.#}% up"));
        }
        if (t.Part is { } p)
        {
            if (t.Spot is null) lines.Add(("Name", p.Name.Length > 0 ? p.Name : "(none)"));
            if (p.Description.Length > 0 && p.Description != "(No Description)") lines.Add(("Description", p.Description));
            // Hover text is left out while RLV hides it.
            if (p.HoverText.Trim().Length > 0 && s?.Rlv.Has("showhovertexthud") != true && s?.Rlv.Has("showhovertextall") != true)
                lines.Add(("Says over it", p.HoverText.Trim().Replace('\n', ' ')));
            lines.Add(("Where", p.Where));
            // Width is measured against the screen height, so dividing by 16/9 gives its share of
            // a 16:9 screen's width; 0.889 wide shows as 50%.
            lines.Add(("Size", $"{p.Width / (16.0 / 9.0) * 100:0}% of the screen across, {p.Height * 100:0}% of its height"));
            lines.Add(("Touch", p.Touchable ? "answers touches" : "has no touch of its own (a touch may still reach its HUD's script)"));
            if (p.Clear) lines.Add(("Look", "clear: an invisible button over a picture, most likely"));
            if (s is not null && s.HudFacesSet(p) is { Count: > 0 } faces) lines.Add(("Faces", "with a look of their own: " + string.Join(", ", faces)));
            if (p.Root) lines.Add(("Root", "the HUD's root prim"));
        }
        lines.Add(("Enter", "touches it"));
        lines.Add(("F4", "touches a spot on one of its faces, and can label it"));
        if (t.Spot is not null) lines.Add(("F8", "forgets the label"));
        await new LinesDialog(t.Spot?.Label ?? (t.Part is not null ? HudSpace.Label(t.Part) : t.Open.Name), lines).ShowAsync(this);
        _active.Focus();
    }

    /// <summary>F4 on a HUD entry: touch a spot on the HUD, which is how the trigger zones of the HUDs made of one picture
    /// are pressed, and offers a label for where it landed.</summary>
    private async Task HudSpotAsync(Avatar av, HudTag t)
    {
        // Contents pages have nothing to touch at a point.
        if (t.Contents) return;                                    // an attached object's pages have no spots
        if (!NearOnline(av, out var s)) return;
        var part = t.Part;
        if (part is null) { SetStatus($"\"{t.Spot?.Label}\": its part isn't on {t.Open.Name} now (Ctrl+R reads the HUD again)."); return; }
        string name = HudSpace.Label(part);
        var dialog = new HudSpotDialog(t.Spot?.Label ?? name, t.Spot, s.HudFacesSet(part),
            face => PickOnFaceAsync(s, part, face, name));
        if (!await dialog.ShowAsync(this)) { _active.Focus(); return; }
        _active.Focus();
        // A face below zero means the whole part; a label can be saved without touching anything.
        string err = dialog.TouchNow
            ? (dialog.Face < 0 ? s.TouchHud(t.Open.Root, part) : s.TouchHud(t.Open.Root, part, dialog.Face, new Vector2(dialog.S, dialog.T)))
            : null;
        if (dialog.Label.Length > 0)
        {
            // A label renamed, not just re-cased, is saved under a new name, so the old one is
            // removed first; a change of case only is saved over it.
            if (t.Spot is not null && !t.Spot.Label.Equals(dialog.Label, StringComparison.OrdinalIgnoreCase))
                HudMaps.Remove(t.Open.Item, t.Open.Name, t.Spot.Label);    // renamed: the old one goes
            // The part is stored by name and offset so it can be found again on the HUD after its
            // parts change.
            HudMaps.Save(t.Open.Item, t.Open.Name, new HudSpot { Label = dialog.Label, Part = part.Name, Offset = [part.Offset.X, part.Offset.Y, part.Offset.Z], Face = dialog.Face, S = dialog.S, T = dialog.T });
        }
        string where = dialog.Face >= 0 ? $" (face {dialog.Face}, {dialog.S * 100:0}% across, {dialog.T * 100:0}% up)" : "";
        SetStatus(err is null
            ? (dialog.TouchNow ? $"Touched {name}{where}." : "") + (dialog.Label.Length > 0 ? $" Labeled \"{dialog.Label}\": it's listed first now." : "")
            : $"Can't touch {name}: {err}." + (dialog.Label.Length > 0 ? $" Labeled \"{dialog.Label}\"." : ""));
        // Reloaded even when nothing was touched.
        ReloadHudSoon(t.Open);
    }
}
