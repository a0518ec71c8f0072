/*
 * Handles inventory reports, saved searches and queued outgoing IMs for the main window. Reports
 * and searches run on a background task while holding a lock on the avatar's inventory model.
 * Their results then go to a pane or a text viewer. Saved searches live in the SearchesSpace list.
 * After any add, replace or delete, Changed is called and every avatar is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using LibreMetaverse;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    private async Task OpenReportAsync(Avatar av, ReportKind kind, bool enter)
    {
        InventoryModel model = av.Model;
        string folderName = NameOf(av);
        SetStatus("Making the report…");
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Wait);
        LeaveOut leaveOut = new LeaveOut(_settings.DuplicateLeaveOut);
        Report report;
        // The work runs off the UI thread under a lock on the model, so it waits on other code
        // locking that model; the finally restores the cursor even if Make throws.
        try { report = await Task.Run(() => { lock (model) { return Reports.Make(model, kind, folderName, leaveOut); } }); }
        finally { Cursor = Avalonia.Input.Cursor.Default; }
        SetStatus("");
        // A report with entries is entered as a list; with no entries, or when not entering, it
        // falls through to the text viewer.
        if (enter && report.Entries.Count > 0) {
            List<DupGroup> dups = report.Groups;
            // Non-null Groups marks a duplicates report, shown grouped; otherwise the entries
            // appear as a flat result list.
            if (dups != null) _active.ShowDuplicates(report.EntriesTitle, dups, []);
            else _active.ShowResults(report.Title, report.Entries.ToList(), "Report");
            SetStatus($"{report.Entries.Count:N0} {report.EntriesTitle}. The usual keys work on them; Esc returns.");
            return;
        }
        if (enter) SetStatus("Nothing to list for this report. F3 reads it.");
        TextViewWindow viewer = new TextViewWindow(report.Title, "/Reports · " + folderName, report.Text, "made just now from the local cache");
        await viewer.ShowDialog(this);
        _active.Focus();
    }

    private async Task RunSearchAsync(PaneControl pane, Avatar av, SavedSearch search, InvFolder folder)
    {
        // When the restriction blocks viewing inventory, the pane steps back up instead of showing
        // results.
        if (RlvBlocksView("showinv", "Your inventory")) { pane.GoUp(); return; }
        InventoryModel model = av.Model;
        List<InvEntry> found;
        try { found = await Task.Run(() => { lock (model) { return search.Run(model); } }); }
        catch (ArgumentException ex) {
            SetStatus(search.Name + ": bad pattern (" + ex.Message + "). F4 on it fixes it.");
            pane.Navigate(av.Searches.Folder, folder.Id);
            return;
        }
        // The pane may have moved during the await; stale results are dropped.
        if (pane.CurrentFolder != folder) return;
        pane.ShowResults(search.Name, found, "Search", av.Searches.Folder, folder.Id);
        SetStatus($"{found.Count:N0} match: {search.Describe()}. Esc returns.");
    }

    private async Task EditSearchAsync(Avatar av, SavedSearch search, SavedSearch start = null)
    {
        InventoryModel model = av.Model;
        // The type choices are the distinct, sorted labels of item types actually present in this
        // inventory.
        List<string> types = model.Items.Values.Select(i => TypeNames.Label(i.Type)).Distinct().OrderBy(t => t).ToList();
        string here;
        InvFolder Current = Other.CurrentFolder;
        // The other pane's folder path is offered only for a real folder, not a virtual one or a
        // result list.
        here = Current != null && !Current.IsVirtual && !Other.InResults ? model.PathOf(Current) : null;
        SavedSearch editing = search ?? start ?? new SavedSearch();
        SearchDialog dialog = new SearchDialog(editing, types, here, creating: search == null);
        if (!await dialog.ShowAsync(this)) { _active.Focus(); return; }
        // A fresh object carries the same Id, so nothing in the list changes if the pattern check
        // below fails.
        SavedSearch updated = new SavedSearch { Id = editing.Id };
        dialog.Apply(updated);
        try { NameMatcher.Build(updated.Query); }
        catch (ArgumentException ex) { SetStatus("Bad pattern: " + ex.Message); return; }
        if (search == null) SearchesSpace.All.Add(updated);
        else SearchesSpace.All[SearchesSpace.All.IndexOf(search)] = updated;
        SearchesSpace.Changed();
        foreach (Avatar other in _avatars) RefreshAvatar(other);
        InvFolder slot = av.Searches.Folder.Folders.FirstOrDefault(x => SearchesSpace.SearchOf(x)?.Id == updated.Id);
        // The view is redrawn only if the active pane shows the searches folder or one of its
        // children, reselecting the saved search.
        if (_active.CurrentFolder == av.Searches.Folder || _active.CurrentFolder?.ParentId == av.Searches.Folder.Id) _active.Navigate(av.Searches.Folder, slot?.Id);
        _active.Focus();
        SetStatus($"Saved \"{updated.Name}\": {updated.Describe()}. Enter runs it.");
    }

    private async Task DeleteSearchesAsync(List<SavedSearch> searches)
    {
        string names = string.Join(", ", searches.Select(s => s.Name));
        if (!await MessageDialog.Confirm(this, "Delete searches", "Delete " + names + "? Only the saved search goes; nothing in your inventory changes.")) return;
        // Every saved search in the given list is removed.
        SearchesSpace.All.RemoveAll(searches.Contains);
        SearchesSpace.Changed();
        foreach (Avatar av in _avatars) RefreshAvatar(av);
        SetStatus("Deleted.");
    }

    private async Task EditOutboxAsync(Avatar av, OutgoingIm im)
    {
        string text = await InputDialog.Ask(this, "IM to " + im.ToName, "Sent when you next log in:", im.Text);
        // Null means the dialog was cancelled; blank text deletes the message instead.
        if (text == null) return;
        if (string.IsNullOrWhiteSpace(text)) av.Outbox.Remove([im]);
        else av.Outbox.Edit(im, text.Trim());
        RefreshAvatar(av);
    }
}
