/*
 * Turns command-line words into inventory actions for the panel's avatar: wearing, taking off,
 * attaching, giving, finding, cleanup, filing and saved searches, along with picking a spot on a
 * HUD face's picture and forgetting picked HUD labels. Most commands first check that there is an
 * avatar, and that it is online where the act needs the server, and that RLV doesn't hide the
 * inventory. They then resolve the typed name with InvPick.Named, using a filter that suits the
 * act, and hand the single match to a shared worker such as WearPickedAsync or GiveToPersonAsync.
 * A returned string is the note to show; null means the work has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Imaging;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.UI;

public sealed partial class MainWindow
{
    /// <summary>
    ///     Shows a HUD face's picture to click a spot on; the spot on the face's surface, or null
    ///     when there is no picture or the click isn't on the face.
    /// </summary>
    private async Task<Vector2?> PickOnFaceAsync(SlSession session, HudPart part, int face, string name)
    {
        // When RlvBlocksView says texture viewing is blocked, the method stops before any download
        // and picks nothing.
        if (RlvBlocksView("viewtexture", "Viewing textures")) return null;
        (UUID, float)? look = session.HudFace(part, face);
        // A face without a look, or with the zero texture id, has no picture to click.
        if (look is not { } found || found.Item1 == UUID.Zero) return null;
        (UUID texture, float alpha) = found;

        // Cached bytes skip the download. A fresh download is put in the cache, so the next pick
        // on this texture starts at once.
        byte[]? data = TextureCache.Get(texture);
        if (data == null)
        {
            SetStatus($"Downloading face {face}'s picture…");
            (byte[]? got, string? error) = await session.DownloadTextureAsync(texture, CancellationToken.None);
            if (got == null)
            {
                SetStatus("Couldn't get the picture: " + error + ".");
                return null;
            }
            data = got;
            TextureCache.Put(texture, data);
        }

        DecodedTexture? picture;
        try
        {
            // Decoding runs off the UI thread. Any exception from the decoder is treated the same
            // as a null result below.
            picture = await Task.Run(() => TextureDecoder.Decode(data));
        }
        catch (Exception)
        {
            picture = null;
        }
        if (picture == null)
        {
            SetStatus("Couldn't decode the picture.");
            return null;
        }
        // Clears the "Downloading…" status now that the picture is ready.
        SetStatus("");

        TextureViewWindow w = new TextureViewWindow($"{name}, face {face}", "click the button on the picture",
            picture, "the face's picture", false, null);
        // An alpha under 0.01 means the face is transparent in world, so the prompt warns that the
        // picture won't show there.
        w.EnablePicking(alpha < 0.01f
            ? "The face is clear: its picture doesn't show. Click a spot:"
            : "Click the button:");
        await w.ShowDialog(this);
        // Closing the window without picking a spot gives null.
        if (w.Picked is not { } spot) return null;

        // The pick is in picture coordinates. TextureToSurface maps it through the face's look to
        // the face's surface, and gives null when the spot falls outside the part of the picture
        // that the face's repeats and offset show.
        Vector2? onFace = SlSession.TextureToSurface(session.HudFaceLook(part, face), spot);
        if (onFace == null)
            SetStatus("That part of the picture isn't on the face (its repeats and offset don't show it).");
        return onFace;
    }

    /// <summary>Forgets the picked labels on a HUD; the HUD's own parts can't be forgotten.</summary>
    private async Task HudForgetAsync(Avatar av, List<HudTag> tags)
    {
        // Tags that carry a Spot are labels. Tags without one are the HUD's own parts, and they
        // are left out.
        List<HudTag> spots = tags.Where(t => t.Spot != null).ToList();
        if (spots.Count == 0)
        {
            SetStatus("Only labels can be forgotten here; a HUD's parts are its own.");
            return;
        }

        // One label is quoted by name, and several are counted: three labels read "3 labels".
        string names = spots.Count == 1 ? "\"" + spots[0].Spot!.Label + "\"" : $"{spots.Count} labels";
        bool ok = await MessageDialog.Confirm(this, "Forget",
            $"Forget {names} on {spots[0].Open.Name}? The HUD itself doesn't change.");
        // Focus goes back to the panel whichever button was pressed.
        _active.Focus();
        if (!ok) return;

        foreach (HudTag t in spots)
            HudMaps.Remove(t.Open.Item, t.Open.Name, t.Spot!.Label);
        SetStatus("Forgot " + names + ".");
        // The HUD is reloaded only when the active panel still shows this same avatar, so the
        // forgotten labels drop out of what is on screen.
        if (_paneAvatar.GetValueOrDefault(_active) is { } shown && ReferenceEquals(shown, av))
            await LoadHudAsync(_active, spots[0].Open, true, false);
    }

    private List<HudTag> HudPicked() =>
        _active.MarkedOrCurrent().Select(HudSpace.TagOf).OfType<HudTag>().ToList();

    private static bool IsWorn(InventoryModel m, InvEntry e, HashSet<UUID> worn) =>
        e is InvItem it && (worn.Contains(it.Id) || it.IsLink && worn.Contains(it.AssetId));

    /// <summary>Clothing, body parts, objects, links to them, and folders that are neither virtual nor system.</summary>
    private static bool IsWearable(InventoryModel m, InvEntry e) => e switch
    {
        InvFolder f => !f.IsVirtual && !f.IsSystem,
        InvItem { IsLink: true } link => m.Items.TryGetValue(link.AssetId, out InvItem? target)
            ? target.Type is "clothing" or "bodypart" or "object"
            : m.Folders.ContainsKey(link.AssetId),
        InvItem it => it.Type is "clothing" or "bodypart" or "object",
        _ => false,
    };

    /// <summary>
    /// The action decides the command name used in notes, the filter used to find the thing,
    /// whether to ask first, and the title passed to WearPickedAsync.
    /// </summary>
    private async Task<string?> WearCommandAsync(string rest, WearAction act)
    {
        string cmd = act switch
        {
            WearAction.Add => "/add",
            WearAction.TakeOff => "/takeoff",
            WearAction.ReplaceOutfit => "/replaceoutfit",
            _ => "/wear",
        };

        Avatar? av = Cur;
        // The property pattern also turns away a null Cur, so av is known to be non-null past this
        // point.
        if (av is not { Session.Online: true })
            return cmd + " needs this panel's avatar online (F2 logs in).";
        if (av.Session.Rlv.HidesInventory)
            return "The inventory is hidden by " + av.Session.Rlv.Holder("showinv") + " (RLV).";
        if (rest.Trim().Length == 0)
            return act == WearAction.ReplaceOutfit ? "Which outfit? /replaceoutfit <its folder's name>."
                : "What? " + cmd + " <its name> (or its path, Folder/Name).";

        InventoryModel model = av.Model;
        // Names are looked up starting from the panel's CurrentFolder. This is read directly
        // rather than through Here, so listing results doesn't turn it into null.
        InvFolder? here = _active.CurrentFolder;
        InvEntry? e;
        string? reason;
        if (act == WearAction.TakeOff)
        {
            HashSet<UUID> worn;
            // The worn ids are gathered while the model's lock is held, and the filter below reads
            // them from that set.
            lock (model)
                worn = model.WornItemIds();
            bool several;
            (e, several, reason) = InvPick.Named(model, rest, x => IsWorn(model, x, worn), here);
            if (e == null && !several)
            {
                // Nothing worn by that name: a folder, to take off what's worn from it.
                (e, several, reason) = InvPick.Named(model, rest, IsFolder, here);
                // Neither a worn item nor a folder fits, and the name wasn't ambiguous: this more
                // specific note replaces Named's reason.
                if (e == null && !several)
                    return "Nothing worn is called \"" + rest.Trim() + "\" (/wearing lists what is).";
            }
        }
        else if (act == WearAction.ReplaceOutfit)
            // A folder only: an outfit you put on in one go, never a single item.
            (e, _, reason) = InvPick.Named(model, rest, x => x is InvFolder { IsVirtual: false, IsSystem: false }, here);
        else
            (e, _, reason) = InvPick.Named(model, rest, x => IsWearable(model, x), here);
        // When there is no single match, Named's reason becomes the note.
        if (e == null) return reason;

        if (act == WearAction.TakeOff)
        {
            // Body parts are refused before any dialog, whether named directly or reached through
            // a link whose target is a body part.
            if (e is InvItem { Type: "bodypart" }
                || e is InvItem { IsLink: true } link && model.Items.TryGetValue(link.AssetId, out InvItem? target)
                   && target.Type == "bodypart")
                return e.Name + " is a body part: those can't be taken off, only replaced (/wear another).";
            // The question differs for a folder, which takes off only what is worn from it, and a
            // single item.
            bool ok = await MessageDialog.Confirm(this, "Take off",
                e is InvFolder
                    ? "Take off whatever is worn from " + e.Name + "?\n\n"
                      + "What RLV holds on stays on."
                    : "Take off " + e.Name + "?\n\nWhat RLV holds on stays on.");
            _active.Focus();
            if (!ok) return "Nothing taken off.";
        }

        if (act == WearAction.ReplaceOutfit)
        {
            bool ok = await MessageDialog.Confirm(this, "Replace outfit",
                "Wear " + e.Name + " in place of your outfit?\n\n"
                + "Your other clothing and attachments come off first. Body parts stay, and HUDs too,"
                + " unless the outfit brings another of the same name.");
            _active.Focus();
            if (!ok) return "Nothing changed.";
        }

        string name = act switch
        {
            WearAction.Add => "Add",
            WearAction.TakeOff => "Take off",
            WearAction.ReplaceOutfit => "Replace outfit",
            _ => "Wear",
        };
        // WearPickedAsync takes a collection, so the one match goes in a one-element list.
        await WearPickedAsync(av, av.Session, [e], act, 0, name, e.Name);
        return null;
    }


    /// <summary>"/attach <object> to <point>": the object goes to that point, alongside what's there.</summary>
    private async Task<string?> AttachCommandAsync(string rest)
    {
        Avatar? av = Cur;
        if (av is not { Session.Online: true })
            return "/attach needs this panel's avatar online (F2 logs in).";
        if (av.Session.Rlv.HidesInventory)
            return "The inventory is hidden by " + av.Session.Rlv.Holder("showinv") + " (RLV).";

        // As in SplitTo, the last " to " splits the text: "Hat to go to skull" gives the object
        // "Hat to go" and the point "skull".
        int at = rest.LastIndexOf(" to ", StringComparison.OrdinalIgnoreCase);
        if (at <= 0)
            return "/attach <object> to <point>: /attach Hat to skull, /attach Radar to top left (a HUD point).";
        string thing = rest[..at];
        string point = rest[(at + 4)..].Trim();
        // PointOf turns the point's name into a point value. For an unknown name the note lists
        // RlvCommands.Points from its second entry on.
        if (ApiCommands.PointOf(point) is not { } pt)
            return $"No attachment point \"{point}\". The points: "
                   + string.Join(", ", RlvCommands.Points.Skip(1)) + ".";

        InventoryModel model = av.Model;
        (InvEntry? e, bool _, string? reason) = InvPick.Named(model, thing,
            x => x is InvItem { Type: "object" }
                 || x is InvItem { IsLink: true } l && model.Items.TryGetValue(l.AssetId, out InvItem? it)
                 && it.Type == "object", _active.CurrentFolder);
        if (e == null) return reason;
        // The Add action is used so that whatever is already at the point stays on, while pt
        // chooses the point.
        await WearPickedAsync(av, av.Session, [e], WearAction.Add, pt,
            "Attach to " + WearReplace.PointName(pt), e.Name);
        return null;
    }

    /// <summary>The note a command says when the panel's inventory is out of reach.</summary>
    private string? InventoryNotReady(string cmd, out Avatar? av)
    {
        // av is set before any check, so the out value is assigned on every path.
        av = Cur;
        if (Cur == null || CurQueue == null) return cmd + " needs an avatar in this panel (Alt+F1, Alt+F2).";
        // A null Session slips past this pattern, so the RLV check passes when there is no
        // session.
        if (Cur.Session?.Rlv is { HidesInventory: true } r)
            return "The inventory is hidden by " + r.Holder("showinv") + " (RLV).";
        return null;
    }

    private async Task<string?> FindCommandAsync(string rest)
    {
        string? off = InventoryNotReady("/find", out _);
        if (off != null) return off;
        if (rest.Trim().Length == 0)
        {
            await ShowFind();
            return null;
        }

        // The words are kept before searching so that /savesearch can start from them.
        _lastFindWords = rest.Trim();
        FindNow(rest.Trim());
        return null;
    }

    /// <summary>
    ///     Commands → Give to…: the picked things, offered to a resident found by name; with the
    ///     person given (a chat's give with no thing named), straight to them.
    /// </summary>
    private async Task GiveToNamedAsync(UUID to = default, string toName = "", Avatar? giver = null)
    {
        // With no giver passed, the panel's own avatar gives.
        giver ??= Cur;
        if (giver?.Session is not { Online: true } s) { SetStatus("Giving needs this panel's avatar online (F2 logs in)."); return; }
        // The default id means no person is known yet, so a name is asked for and looked up.
        if (to == UUID.Zero)
        {
            // A cancelled dialog yields null, which becomes "" and ends the method quietly at the
            // next check.
            toName = (await InputDialog.Ask(this, "Give to", "Give the picked things to whom? (their name)", ""))?.Trim() ?? "";
            _active.Focus();
            if (toName.Length == 0) return;
            SetStatus("Looking for " + toName + "…");
            if (await s.FindAvatarAsync(toName) is not { } found) { SetStatus("No avatar called \"" + toName + "\" found."); return; }
            to = found;
        }
        // Only the active panel's marks can be meant, so another avatar's giving starts empty.
        var picked = giver == Cur ? Picked() : new List<InvEntry>();
        if (picked.Count == 0) { SetStatus("Mark what to give in " + NameOf(giver) + "'s panel first, then give it to " + toName + "."); return; }
        await GiveToPersonAsync(giver, to, toName, picked);
    }

    /// <summary>
    ///     Gives a person the thing named; with no thing named, the giving starts from the person.
    /// </summary>
    private async Task<string?> GiveCommandAsync(Avatar giver, UUID to, string toName, string? thing)
    {
        if (thing == null)
        {
            await GiveToNamedAsync(to, toName, giver);
            return null;
        }

        if (giver.Session?.Rlv is { HidesInventory: true } r)
            return "The inventory is hidden by " + r.Holder("showinv") + " (RLV).";
        (InvEntry? e, bool _, string? reason) = InvPick.Named(giver.Model, thing, x => !x.IsVirtual,
            giver == Cur ? Here : null);
        if (e == null) return reason;
        await GiveToPersonAsync(giver, to, toName, [e]);
        return null;
    }

    /// <summary>/cleanup [name]: the active panel walks the list, or a named thing goes on it.</summary>
    private async Task<string?> CleanupCommandAsync(string rest)
    {
        string? off = InventoryNotReady("/cleanup", out Avatar? av);
        if (off != null) return off;
        if (rest.Trim().Length == 0)
        {
            // With nothing on the list, the note explains how to add things instead of opening an
            // empty folder.
            if (av!.Cleanup.Count == 0)
                return "The cleanup list is empty: /cleanup <name> (or Ctrl+K) puts things on it.";
            _active.Navigate(av.Cleanup.Folder);
            return null;
        }

        (InvEntry? e, bool _, string? reason) = InvPick.Named(av!.Model, rest,
            x => !x.IsVirtual && x is not InvFolder { IsSystem: true }, Here);
        if (e == null) return reason;
        await CleanupAddAsync([e]);
        return null;
    }

    /// <summary>
    ///     /file [rule]: the same filing the rules' OK runs, either every switched-on rule or the
    ///     one you name, even a switched-off one.
    /// </summary>
    private async Task<string?> FileCommandAsync(string rest)
    {
        string? off = InventoryNotReady("/file", out Avatar? av);
        if (off != null) return off;
        // Rules are loaded for this avatar's agent id, so each avatar has its own set.
        List<FilingRule> rules = Filing.Load(av!.AgentId);
        if (rules.Count == 0) return "No filing rules yet: /filing (Ctrl+Shift+F) makes them.";

        // Surrounding quotes are stripped, so /file "Old notes" finds the same rule as /file Old
        // notes.
        string name = rest.Trim().Trim('"');
        if (name.Length > 0)
        {
            // A rule's exact name outranks one it is part of.
            List<FilingRule> hit = rules.Where(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count == 0) hit = rules.Where(r => r.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
            // Anything but exactly one match is refused. For example, "note" that matches both
            // "Notecards" and "Old notes" gives "2 rules fit" followed by every rule's name.
            if (hit.Count != 1)
                return (hit.Count == 0 ? "No filing rule is called \"" + name + "\". "
                        : $"{hit.Count} rules fit \"{name}\". ")
                       + "The rules: " + string.Join(", ", rules.Select(r => r.Name)) + ".";
            // The named rule, passed through RunAlone, replaces the whole list, so only that rule
            // is filed.
            rules = [hit[0].RunAlone()];
        }
        else if (!rules.Any(r => r.Enabled))
            return "Every filing rule is switched off: /filing switches them on, or /file <a rule's"
                   + " name> runs one.";

        await FileAsync(av, rules);
        return null;
    }

    /// <summary>
    /// The work is synchronous, so it is wrapped in a finished task to fit the async command
    /// handlers.
    /// </summary>
    private Task<string?> SearchesCommandAsync(string rest) => Task.FromResult(Searches(rest));

    /// <summary>/searches [name]: the folder, or what a saved search finds now, as Enter does.</summary>
    private string? Searches(string rest)
    {
        string? off = InventoryNotReady("/searches", out Avatar? av);
        if (off != null) return off;
        string name = rest.Trim().Trim('"');
        if (name.Length == 0)
        {
            _active.Navigate(av!.Searches.Folder);
            return null;
        }

        // Only subfolders that carry a saved search count. As with /file, an exact name is tried
        // first, and a partial one only when no exact name fits.
        List<InvFolder> all = av!.Searches.Folder.Folders.Where(f => SearchesSpace.SearchOf(f) != null).ToList();
        List<InvFolder> hit = all.Where(f => SearchesSpace.SearchOf(f)!.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hit.Count == 0) hit = all.Where(f => SearchesSpace.SearchOf(f)!.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly one match opens it, which shows what it finds now; otherwise the note lists
        // every saved search's name.
        if (hit.Count == 1)
        {
            _active.Navigate(hit[0]);
            return null;
        }
        return (hit.Count == 0 ? "No saved search is called \"" + name + "\". "
                : $"{hit.Count} saved searches fit \"{name}\". ")
               + "The searches: " + string.Join(", ", all.Select(f => SearchesSpace.SearchOf(f)!.Name)) + ".";
    }

    /// <summary>/savesearch [name]: keep the last /find's words in the Searches folder, as F7 there does.</summary>
    private async Task<string?> SaveSearchCommandAsync(string rest)
    {
        string? off = InventoryNotReady("/savesearch", out Avatar? av);
        if (off != null) return off;
        // The new search takes its name from the argument and its query from the last /find's
        // words, and both go to the same editor that F7 opens.
        await EditSearchAsync(av!, null, new SavedSearch { Name = rest.Trim().Trim('"'), Query = _lastFindWords });
        return null;
    }

    private Task<string?> GotoCommandAsync(string rest) => Task.FromResult(Goto(rest));
}
