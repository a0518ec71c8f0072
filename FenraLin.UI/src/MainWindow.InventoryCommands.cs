/*
 * Registers the inventory's commands on the command line, each with its description, its handler,
 * its usage hint and any aliases. Some handlers are methods on a scope object that carries both
 * the list and this window; the others are async lambdas that pass the argument text to the
 * window's own command methods. Each handler returns a note to show, or null when there is nothing
 * to say. Two helpers serve these handlers: Here gives the folder the active panel shows, and
 * SplitTo cuts "A to B" arguments in two.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.UI;

public sealed partial class MainWindow
{
    /// <summary>
    ///     The inventory as commands: finding, folder changes, the cleanup list, filing, saved
    ///     searches and what's worn, on the command line.
    /// </summary>
    private void AddInventoryCommands(CommandList list)
    {
        // The scope bundles the list with this window, so its own handlers (MkdirCommand and the
        // rest) can reach both. Every registration below goes through its Add.
        var l = new InventoryCommandScope { l = list, owner = this };
        // The words after the command name arrive as call.Rest. With none, FindCommandAsync opens
        // the Find window instead of searching.
        l.Add("/find", "find things by name, listed in the active panel (words, * and ? wildcards, /regex/); alone, the Find window (Alt+F7)",
            async call => await FindCommandAsync(call.Rest), "[words]");
        l.Add("/goto", "the active panel goes to a folder, or to where something is with the cursor on it, by name or path; /goto .. goes up",
            async call => await GotoCommandAsync(call.Rest), "name", "/cd");

        // After the handler come the usage hint and then the aliases, so /md runs the same handler
        // as /mkdir.
        l.Add("/mkdir", "a new folder in the folder the panel shows (as F7)", l.MkdirCommand, "name", "/md");

        l.Add("/rename", "rename something: /rename Old name to New name (as F6)", l.RenameCommand, "name to new name");

        l.Add("/move", "move something into a folder: /move Shopping list to Notecards (as F6)", l.MoveCommand, "name to folder", "/mv");

        l.Add("/copy", "copy something into a folder (as F5; asks first as set in Preferences)",
            l.CopyCommand, "name to folder", "/cp");

        l.Add("/link", "put a link to something in a folder; the original stays where it is (as Alt+F6)", l.LinkCommand, "name to folder");

        l.Add("/delete", "move something to Trash (as F8; asks first as set in Preferences). Nothing is purged",
            l.DeleteCommand, "name", "/del", "/trash");

        l.Add("/undo", "take back the newest inventory change (asks first); /history lists them all",
            l.UndoCommand, "");

        l.Add("/cleanup", "put something on the cleanup list by name, asking what's to be done with it (as Ctrl+K); alone, the Cleanup folder",
            async call => await CleanupCommandAsync(call.Rest), "[name]");

        // This handler checks Cur itself instead of calling InventoryNotReady. So /filing needs
        // only an avatar in the panel: it asks for no command queue, and an RLV hidden inventory
        // doesn't stop it.
        l.Add("/filing", "the filing rules (Ctrl+Shift+F)", async _ =>
        {
            if (Cur == null) return "/filing needs an avatar in this panel (Alt+F1, Alt+F2).";
            await FilingAsync();
            return null;
        }, "");

        l.Add("/file", "run the filing rules: what they'd move is shown first, then moved (as the filing rules' OK); with a rule's name, only that one, even if it's switched off",
            async call => await FileCommandAsync(call.Rest), "[rule]");

        l.Add("/searches", "the Searches folder; with a saved search's name, what it finds now (as Enter on it)",
            async call => await SearchesCommandAsync(call.Rest), "[name]");

        l.Add("/savesearch", "save a search in the Searches folder (as F7 there), starting from the last /find's words",
            async call => await SaveSearchCommandAsync(call.Rest), "[name]");

        // The four wearing commands share WearCommandAsync and differ only in the WearAction they
        // pass.
        l.Add("/wear", "put on clothing, a body part, an object or a folder of them by name; also replaces what's on the same layer or attachment point (as Ctrl+W → Wear, asking first about attachments as set in Preferences)",
            async call => await WearCommandAsync(call.Rest, WearAction.Wear), "name");
        l.Add("/add", "put it on alongside what you're wearing, taking nothing off (as Ctrl+W → Add)",
            async call => await WearCommandAsync(call.Rest, WearAction.Add), "name");
        l.Add("/takeoff", "take off something worn, or whatever is worn from a folder, by name (asks first)",
            async call => await WearCommandAsync(call.Rest, WearAction.TakeOff), "name", "/off");
        l.Add("/replaceoutfit", "wear an outfit's folder in place of your other clothing and attachments (body parts stay; HUDs too, unless it brings another of the same name); asks first",
            async call => await WearCommandAsync(call.Rest, WearAction.ReplaceOutfit), "folder");
        l.Add("/attach", "put an object on an attachment point of your choosing, alongside what's there (/attach Hat to skull)",
            async call => await AttachCommandAsync(call.Rest), "object to point");
        l.Add("/wearing", "what you're wearing: the Wearing folder in the active panel", async _ =>
        {
            // InventoryNotReady gives a note when the panel has no avatar or queue, or when RLV
            // hides the inventory; the pattern returns that note and otherwise goes on with av
            // set.
            if (InventoryNotReady("/wearing", out Avatar? av) is { } off) return off;
            _active.Navigate(av!.Wearing.Folder);
            return null;
        }, "");
    }

    /// <summary>The folder the active panel shows; none while it lists results.</summary>
    private InvFolder? Here => _active.InResults ? null : _active.CurrentFolder;

    /// <summary>
    /// Only real folders pass: items fail, and so do folders flagged IsVirtual. WearCommandAsync
    /// uses this as its fallback filter when taking things off.
    /// </summary>
    private static bool IsFolder(InvEntry e) => e is InvFolder { IsVirtual: false };

    /// <summary>"A to B" into its two halves; null without a usable "to".</summary>
    private static (string Thing, string To)? SplitTo(string rest)
    {
        // The last " to " counts, so a name that contains " to " stays whole: "Trip to Paris to
        // Travel" gives "Trip to Paris" and "Travel". A result of -1 (no " to ") or 0 (nothing
        // before it) means there is no usable split.
        int at = rest.LastIndexOf(" to ", StringComparison.OrdinalIgnoreCase);
        if (at <= 0) return null;
        string thing = rest[..at].Trim();
        // Adding 4 skips the length of " to " itself.
        string to = rest[(at + 4)..].Trim();
        // If either half is blank after trimming, as with "Hat to   ", the result is null.
        return thing.Length > 0 && to.Length > 0 ? (thing, to) : null;
    }
}
