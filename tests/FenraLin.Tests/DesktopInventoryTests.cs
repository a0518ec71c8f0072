/*
 * Drives the main window through Avalonia's headless input: each test logs an avatar in, steers
 * the two panes with key presses or /commands, and checks pane state, dialog text, the status
 * line, or the model after a relog. The helpers at the bottom are the driving layer. Press
 * activates the window and sends key down, optional text, then key up. Opens presses a key, then
 * Dialog waits for a matching owned window, and Settled waits on the status line and the private
 * busy flag. The private fields _busy, _message and _quick are read by reflection, so renaming
 * them breaks the helpers. Tests share one inventory, so names they make carry a random Tag.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.UI;

namespace FenraLin.Tests;

/// <summary>
/// The window's two inventory panes on a logged-in stand-in avatar: moving about, viewing and editing notecards,
/// scripts and textures, copy/move/link/delete, the bulk tools, and the command line. Each test presses the key (or
/// types the command) and checks the panes, the dialog, or the grid after logging out and in again.
/// </summary>
public class DesktopInventoryTests
{
    // ---- moving about ----

    [Fact]
    public Task TabEnterBackspaceTopTakeSwapSortAndThumbnailsMoveThePanes() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        // Panes(w) is indexed left then right; both are captured once and still checked after the
        // second login changes the right pane's model.
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        Go(left, "My Inventory", "Notecards");
        // With the cursor resting on the Notecards folder, Enter opens it and Backspace returns to
        // its parent, My Inventory.
        Press(w, Key.Enter);
        Assert.Equal("Notecards", left.CurrentFolder?.Name);
        Press(w, Key.Back);
        Assert.Equal("My Inventory", left.CurrentFolder?.Name);
        // Ctrl with OemPipe leaves the pane at the very top, where no folder is current, hence the
        // null check.
        Press(w, Key.OemPipe, RawInputModifiers.Control);
        Assert.Null(left.CurrentFolder);
        Go(left, "My Inventory", "Scripts");
        Press(w, Key.Enter);
        Press(w, Key.Tab);
        Assert.True(right.IsActive);
        // With the right pane now active, Ctrl with OemCloseBrackets must leave it showing
        // Scripts, the folder the left pane opened.
        Press(w, Key.OemCloseBrackets, RawInputModifiers.Control);
        Assert.Equal("Scripts", right.CurrentFolder?.Name);
        await Login(w, "Bob Builder");         // a second avatar goes into the active pane
        // Bob's login goes to the active right pane, so the wait is for that pane to hold a model
        // other than the left one's.
        await Desktop.Until(() => right.Model != left.Model, "Bob in the right pane");
        var bobs = right.Model;
        // After Ctrl+U the left pane holds the very same model instance the right one had, which
        // Assert.Same checks.
        Press(w, Key.U, RawInputModifiers.Control);
        Assert.Same(bobs, left.Model);
        // Each /sort takes the lower-case enum name, e.g. SortMode.Date becomes "/sort date", and
        // must set the active right pane's Sort to that value.
        foreach (var sort in new[] { SortMode.Type, SortMode.Date, SortMode.Name })
        {
            await Command(w, "/sort " + sort.ToString().ToLowerInvariant());
            Assert.Equal(sort, right.Sort);
        }
        // Ctrl+T is pressed twice; only the first press is checked, turning ThumbView on.
        Press(w, Key.T, RawInputModifiers.Control);
        Assert.True(right.ThumbView);
        Press(w, Key.T, RawInputModifiers.Control);
    });

    // ---- viewing and editing ----

    [Fact]
    public Task F3ViewsNotecardScriptAndTextureAndCtrlF3ShowsDetails() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var p = Pane(w);
        Go(p, "My Inventory", "Notecards", "Welcome to Ada Isle");
        // Opens matches a title by prefix; the notecard's body can arrive after the window, hence
        // the wait on its text.
        var view = await Opens(w, Key.F3, "Welcome to Ada Isle");
        await Desktop.Until(() => Text(view).Contains("The garden is open to friends."), "the notecard's text");
        view.Close();
        Go(p, "My Inventory", "Scripts", "Hello script");
        var script = await Opens(w, Key.F3, "Hello script");
        Assert.Contains("touch_start", Text(script));
        script.Close();
        Go(p, "My Inventory", "Textures", "Gradient");
        // The texture viewer is picked by its type name rather than its title.
        var picture = await Opens(w, Key.F3, d => d.GetType().Name == "TextureViewWindow", "the texture viewer");
        // The "=" key goes by physical key, then F2; afterwards the viewer's text names the zoom
        // as "fit (N%)".
        picture.KeyPressQwerty(PhysicalKey.Equal, RawInputModifiers.None);
        picture.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);     // fit: as large as the status line says
        var image = picture.GetVisualDescendants().OfType<Image>().Single();
        string fit = "";
        // The regex captures the number, e.g. "fit (50%)" yields "50"; the lambda assigns fit so
        // the next wait can use it.
        await Desktop.Until(() => (fit = System.Text.RegularExpressions.Regex.Match(Text(picture), @"fit \((\d+)%\)").Groups[1].Value) != "", "the fit");
        // The drawn width must be within 2 pixels of the source width scaled by that percentage: a
        // 512-wide source at 50% must be drawn between 254 and 258 wide, exclusive.
        await Desktop.Until(() => Math.Abs(image.Bounds.Width - image.Source!.Size.Width * int.Parse(fit) / 100) < 2, "the picture at " + fit + "%");
        picture.Close();
        // Ctrl+F3 goes to the main window with the cursor still on Gradient, after the viewer has
        // closed.
        var info = await Opens(w, Key.F3, RawInputModifiers.Control, d => d.GetType().Name == "InfoDialog", "the details");
        Assert.Contains("Gradient", Text(info));
        info.Close();
        Go(p, "My Inventory", "Animations", "Curtsey");
        (await Opens(w, Key.F3, "Animation: Curtsey")).Close();
        Go(p, "My Inventory", "Gestures", "Hello wave");
        var gesture = await Opens(w, Key.F3, "Hello wave");
        await Desktop.Until(() => Text(gesture).Contains("/wave"), "the gesture's trigger");
        gesture.Close();
    });

    [Fact]
    public Task F3OnANotecardWithAnEmbeddedLandmarkTakesItOut() => Desktop.Run(async w =>
    {
        var m = await Login(w, "Ada Lovelace");
        // The landmark is counted first because earlier runs may already have copied it out; the
        // later check wants more than this count.
        int before = m.Items.Values.Count(i => i.Name == "Ada's Garden");
        Go(Pane(w), "My Inventory", "Notecards", "Places to visit");
        var view = await Opens(w, Key.F3, "Places to visit");
        await Desktop.Until(() => Text(view).Contains("embedded item"), "the embedded items note");
        // F5 inside the notecard viewer opens the embedded items dialog, whose Copy to inventory
        // button takes the landmark out.
        view.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Click(await Dialog(w, d => d.GetType().Name == "EmbeddedItemsDialog", "the embedded items"), "Copy to inventory");
        await Desktop.Until(() => m.Items.Values.Count(i => i.Name == "Ada's Garden") > before, "the landmark copied out", 20);
        view.Close();
    });

    [Fact]
    public Task F4EditsANotecardAndAScriptWhoseCompileErrorsAreListed() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        // The tag makes the line unique, so the later Contains check can't pass on a line an
        // earlier run left.
        var line = "Edited " + Tag();
        var note = Go(Pane(w), "My Inventory", "Notecards", "Shopping list");
        var editor = await Opens(w, Key.F4, "Editing Shopping list");
        await Desktop.Until(() => Text(editor).Contains("Punched cards"), "the notecard in the editor");
        Boxes(editor).First().Text += "\n" + line;     // added to, so the list keeps what other tests read
        // Ctrl+S saves from inside the editor window; Settled then waits for the main status line
        // to start with Done.
        editor.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        await Settled(w, "Done");
        Go(Pane(w), "My Inventory", "Scripts", "Hello script");
        var script = await Opens(w, Key.F4, "Editing Hello script");
        await Desktop.Until(() => Text(script).Contains("touch_start"), "the script in the editor");
        // This source opens two braces and closes one, so saving must produce a compile error.
        Boxes(script).First().Text = "default\n{\n    touch_start(integer n)\n    {\n}\n";
        script.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        // The first ListBox in the script editor is taken as the error list, and is only read once
        // visible and non-empty.
        var errors = script.GetVisualDescendants().OfType<ListBox>().First();
        await Desktop.Until(() => errors.IsVisible && errors.ItemCount > 0, "the compile error");
        // The error text may show in the editor's own text or in the list rows, so both are joined
        // before the check.
        Assert.Contains("Syntax error", Text(script) + string.Join("", errors.Items.OfType<ListBoxItem>().Select(i => i.Content)));
        script.Close();
        // The notecard is read back from the grid after a relog, so the check proves the save
        // reached the grid, not only the local model.
        var view = await ReadAsync(w, "Ada Lovelace", note.Id);
        Assert.Contains(line, view);
    });

    [Fact]
    public Task CtrlF4PropertiesAndShiftF4NewNotecardScriptAndGestureReachTheGrid() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var tag = Tag();
        Go(Pane(w), "My Inventory", "Projects", "Engine notes", "Note G");
        var props = await Opens(w, Key.F4, RawInputModifiers.Control, d => d.GetType().Name == "PropertiesDialog", "the properties");
        // The second text box of the properties dialog is the description that the relog check
        // compares with Desc.
        Boxes(props).ElementAt(1).Text = "Desc " + tag;
        Click(props, "Save");
        await Settled(w, "Done");
        foreach (var (kind, label) in new[] { ("script", "Script"), ("gesture", "Gesture"), ("notecard", "Notecard") })
        {
            // Shift+F4 opens the New in dialog each time round the loop; the radio button whose
            // label starts with the kind's label is checked.
            var d = await Opens(w, Key.F4, RawInputModifiers.Shift, "New in");
            d.GetVisualDescendants().OfType<RadioButton>().First(r => (r.Content as string)!.StartsWith(label)).IsChecked = true;
            var boxes = Boxes(d).ToList();
            boxes[0].Text = label + " " + tag;
            // For a gesture the second box gets a trigger, "/g" plus the tag.
            if (kind == "gesture") boxes[1].Text = "/g" + tag;
            // A notecard goes through Write…, which opens an editor to save from; script and
            // gesture use Make.
            Click(d, kind == "notecard" ? "Write…" : "Make");
            if (kind == "notecard")
            {
                var editor = await Dialog(w, "Editing");
                Boxes(editor).First().Text = "Written " + tag;
                editor.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
            }
            if (kind == "script") (await Dialog(w, "Editing " + label)).Close();   // a new script opens in the editor
            else await Settled(w, "Done");
        }
        // One relog checks all four changes: Note G's description, and one item per kind named
        // with the tag, e.g. "Gesture 1a2b3c".
        await Relog(w, "Ada Lovelace", m => m.Items.Values.Any(i => i.Name == "Note G" && ((InvItem)i).Desc == "Desc " + tag)
            && new[] { "Script", "Gesture", "Notecard" }.All(k => m.Items.Values.Any(i => i.Name == k + " " + tag)));
    });

    // ---- copy, move, link, make, delete, marks ----

    [Fact]
    public Task F7F5F6AltF6AndF8MakeCopyRenameMoveLinkAndDelete() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        var tag = Tag();
        // In opens Engine notes itself, so F7 makes the folder inside it.
        In(left, "My Inventory", "Projects", "Engine notes");
        Press(w, Key.F7);
        await Answer(w, "Make folder", "");               // an empty name makes nothing
        Press(w, Key.F7);
        await Answer(w, "Make folder", "Box " + tag);
        await Settled(w, "Done");
        // box keeps the InvFolder reference, so later checks see the same folder after it is
        // renamed and moved.
        var box = left.Model!.Folders.Values.First(f => f.Name == "Box " + tag);
        right.Navigate(box);                               // the other pane shows the new folder
        Go(left, "My Inventory", "Notecards", "Shopping list");
        // F5 copies the item under the cursor into the folder the other pane shows, after Yes in
        // the Copy confirmation.
        Press(w, Key.F5);
        await Confirm(w, "Copy");
        await Settled(w, "Done");
        Assert.Contains(box.Items, i => i.Name == "Shopping list");
        Go(left, "My Inventory", "Projects", "Engine notes", "Note G");
        // Alt+F6 links Note G into the other pane's folder with no confirmation; IsLink tells the
        // link from a copy.
        Press(w, Key.F6, RawInputModifiers.Alt);
        await Settled(w, "Done");
        Assert.Contains(box.Items, i => i.Name == "Note G" && i.IsLink);
        Go(left, "My Inventory", "Projects", "Engine notes", "Box " + tag);
        // The cursor is on the very folder the other pane shows, so F6 warns about moving into
        // itself; the test only renames it.
        var renmov = await Opens(w, Key.F6, "Rename or move");
        Assert.Contains("into itself", Text(renmov));
        Boxes(renmov).First().Text = "Crate " + tag;
        Click(renmov, "OK");
        await Settled(w, "Done");
        // The right pane moves to Projects, so the next F6, with the name untouched, moves the
        // crate there, and box.ParentId then names Projects.
        In(right, "My Inventory", "Projects");
        Go(left, "My Inventory", "Projects", "Engine notes", "Crate " + tag);
        Click(await Opens(w, Key.F6, "Rename or move"), "OK");
        await Settled(w, "Done");
        Assert.Equal("Projects", left.Model!.FindFolder(box.ParentId)?.Name);
        Go(left, "My Inventory", "Projects", "Crate " + tag);
        // F8 deletes after Yes; the relog checks that the crate sits in Trash with the Note G link
        // still inside.
        Press(w, Key.F8);
        await Confirm(w, "Delete");
        await Settled(w, "Done");
        await Relog(w, "Ada Lovelace", m => m.Folders.Values.Any(f => f.Name == "Crate " + tag && m.FindFolder(f.ParentId) == m.Trash)
            && m.Folders.Values.First(f => f.Name == "Crate " + tag).Items.Any(i => i.Name == "Note G" && i.IsLink));
    });

    [Fact]
    public Task F5GivesToTheOtherAvatarsPaneAndToAFriend() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        // The Friends virtual folder must list two entries, one being Bob Builder, before the
        // other is picked.
        await Desktop.Until(() => Virtual(right, "Friends")!.Items.Count == 2, "the friends");
        var friends = Virtual(right, "Friends")!;     // Charles, shown by his display name
        // Navigate's second argument puts the right pane's cursor on that friend, so F5 in the
        // left pane gives to them.
        right.Navigate(friends, friends.Items.First(i => i.Name != "Bob Builder").Id);
        Go(left, "My Inventory", "Notecards", "Welcome to Ada Isle");
        Press(w, Key.F5);
        await Confirm(w, "Give");
        await Settled(w, "Done");
        // Tab makes the right pane active, so Bob's login loads there.
        Press(w, Key.Tab);
        await Login(w, "Bob Builder");
        In(right, "My Inventory", "Notecards");
        // Bob's count of Shopping list notecards is taken before the gift, since each run adds
        // another.
        int had = right.Model!.Folders.Values.First(f => f.Name == "Notecards").Items.Count(i => i.Name == "Shopping list");
        // Tab goes back to Ada's left pane, so F5 gives the notecard to the avatar in the other
        // pane, Bob.
        Press(w, Key.Tab);
        Go(left, "My Inventory", "Notecards", "Shopping list");
        Press(w, Key.F5);
        await Confirm(w, "Give");
        await Settled(w, "Done");
        await Relog(w, "Bob Builder", m => m.Folders.Values.First(f => f.Name == "Notecards").Items.Count(i => i.Name == "Shopping list") > had);
    });

    [Fact]
    public Task InsGreyPlusMinusAndStarMarkEntries() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var p = Pane(w);
        Go(p, "My Inventory", "Notecards", "Shopping list");
        Press(w, Key.Insert);
        // Insert marks only the entry under the cursor.
        Assert.Single(p.Marked);
        Press(w, Key.Multiply, text: "*");                            // invert: the other notecards
        // After inverting, every other entry in Notecards is marked: with 5 entries, 4.
        Assert.Equal(p.CurrentFolder!.Items.Count - 1, p.Marked.Count);
        Press(w, Key.Subtract, text: "-");
        // Grey minus asks for a pattern to unmark; "*" clears every mark.
        await Answer(w, "Unselect", "*");
        Assert.Empty(p.Marked);
        Press(w, Key.Add, text: "+");
        await Answer(w, "Select", "*list*");
        // The marks must equal exactly the ids of the entries whose names contain "list".
        Assert.True(p.Marked.SetEquals(p.CurrentFolder.Items.Where(i => i.Name.Contains("list")).Select(i => i.Id)), "the marks of *list*");
        PaneControl.SuppressNextText = false;   // headless, the key's text went to the dialog the key opened
    });

    [Fact]
    public Task MistakesAreRefusedWithTheReason() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        // Go with a single step navigates with a null folder, the cursor on the My Inventory root,
        // so F7 and Shift+F4 have no folder to act in.
        Go(left, "My Inventory");                          // the top level
        Press(w, Key.F7);
        Assert.Equal("Open a folder first, then F7 makes a folder inside it.", Status(w));
        Press(w, Key.F4, RawInputModifiers.Shift);
        Assert.StartsWith("Open a folder first", Status(w));
        // Navigating to null puts the right pane at the top level, so copy and move have nowhere
        // to go.
        right.Navigate(null!);
        Go(left, "My Inventory", "Notecards", "Shopping list");
        Press(w, Key.F5);
        Assert.StartsWith("Can't copy: the other panel is at the top level", Status(w));
        var renmov = await Opens(w, Key.F6, "Rename or move");
        Assert.Contains("Can't move: the other panel is at the top level", Text(renmov));
        // An empty name with no target must change nothing, and the cursor must stay on Shopping
        // list.
        Boxes(renmov).First().Text = "";
        Click(renmov, "OK");
        await Desktop.Until(() => Status(w) == "Nothing changed.", "the refusal");
        Assert.Equal("Shopping list", left.Current?.Name);
        // The right pane shows Trash's contents while the left pane's cursor rests on Trash
        // itself; F8 there is refused.
        In(right, "My Inventory", "Trash");
        Go(left, "My Inventory", "Trash");
        Press(w, Key.F8);
        Assert.StartsWith("Nothing to delete.", Status(w));
    });

    // ---- the bulk tools ----

    [Fact]
    public Task CtrlF6RenamesInBulkAndCtrlZUndoesIt() => Desktop.Run(async w =>
    {
        var m = await Login(w, "Ada Lovelace");
        var p = Pane(w);
        var tag = Tag();
        Go(p, "My Inventory", "Projects", "Engine notes", "Note G");
        // The third box takes the pattern: "[N] " plus the tag turns Note G into "Note G 1a2b3c"
        // for tag 1a2b3c.
        var bulk = await Opens(w, Key.F6, RawInputModifiers.Control, "Bulk rename");
        Boxes(bulk).ElementAt(2).Text = "[N] " + tag;
        Click(bulk, "Rename");
        await Settled(w, "Done");
        Assert.Contains(m.Items.Values, i => i.Name == "Note G " + tag);
        var undo = await Opens(w, Key.Z, RawInputModifiers.Control, "Undo history");
        var list = undo.GetVisualDescendants().OfType<ListBox>().First();
        // The first row of the history is undone; the relog then demands the old name back and no
        // tagged one.
        list.SelectedIndex = 0;
        Click(undo, "Undo selected");
        await Settled(w, "Done");
        await Relog(w, "Ada Lovelace", m => m.Items.Values.Any(i => i.Name == "Note G") && !m.Items.Values.Any(i => i.Name == "Note G " + tag));
    });

    [Fact]
    public Task AltF7FindsCtrlDFindsDuplicatesAndCtrlRResyncs() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var p = Pane(w);
        Go(p, "My Inventory", "Notecards");
        Press(w, Key.F7, RawInputModifiers.Alt);
        await Answer(w, "Find in inventory", "Shopping list", "Find");   // not "list": other tests make folders named Lists
        await Desktop.Until(() => p.InResults, "the results");
        // Down puts the cursor on the first result, checked to be Shopping list; Escape then
        // leaves the results.
        Press(w, Key.Down);
        Assert.Equal("Shopping list", p.Current?.Name);
        Press(w, Key.Escape);
        Assert.False(p.InResults);
        Click(await Opens(w, Key.D, RawInputModifiers.Control, "Find duplicates"), "Find");
        // Either a duplicates view or a "No duplicates" status ends the wait, as the inventory may
        // have none.
        await Desktop.Until(() => p.InDuplicates || Status(w).StartsWith("No duplicates"), "the duplicates");
        // Ctrl+R re-syncs with the grid, and its status starts with "Re-synced".
        Press(w, Key.R, RawInputModifiers.Control);
        await Settled(w, "Re-synced");
    });

    [Fact]
    public Task CtrlShiftFFilesByARuleAfterAPreview() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        var tag = Tag();
        In(left, "My Inventory", "Projects");
        // Two tagged folders are made in Projects: Filed is the target and Loose is what the rule
        // moves.
        foreach (var name in new[] { "Filed ", "Loose " })
        {
            Press(w, Key.F7);
            await Answer(w, "Make folder", name + tag);
            await Settled(w, "Done");
        }
        // The left pane is put back on Projects, where the rule's match is looked for, while the
        // right pane opens the target Filed folder.
        In(left, "My Inventory", "Projects");
        In(right, "My Inventory", "Projects", "Filed " + tag);
        var rules = await Opens(w, Key.F, RawInputModifiers.Control | RawInputModifiers.Shift, "Filing rules");
        Click(rules, "New…");
        var rule = await Dialog(w, "Filing rule");
        var boxes = Boxes(rule).ToList();
        // The rule's name is Notes plus the tag, its match text is the Loose folder's name, and
        // index 1 of the second combo box makes it match folders.
        boxes[0].Text = "Notes " + tag;
        boxes[1].Text = "Loose " + tag;
        rule.GetVisualDescendants().OfType<ComboBox>().ElementAt(1).SelectedIndex = 1;    // folders
        Click(rule, "OK");
        await Desktop.Until(() => Text(rules).Contains("Notes " + tag), "the rule in the list");
        Click(rules, "Preview…");
        var preview = await Dialog(w, "Filing: what would move");
        // Rows gathers every list row of the preview, which must include the Loose folder.
        Assert.Contains("Loose " + tag, Rows(preview));
        Click(preview, "Move them");
        await Settled(w, "Done");
        // After the relog, Loose must sit inside Filed.
        await Relog(w, "Ada Lovelace", m => m.Folders.Values.First(f => f.Name == "Filed " + tag).Folders.Any(f => f.Name == "Loose " + tag));
    });

    [Fact]
    public Task CtrlKListsForCleanupAndSavedSearchesAndReportsOpen() => Desktop.Run(async w =>
    {
        var m = await Login(w, "Ada Lovelace");
        var p = Pane(w);
        Go(p, "My Inventory", "Notecards", "Shopping list");
        // Ctrl+K lists the item under the cursor for cleanup, after which a virtual folder whose
        // name starts "Cleanup (" appears.
        Click(await Opens(w, Key.K, RawInputModifiers.Control, "Cleanup list"), "OK");
        await Desktop.Until(() => Status(w).StartsWith("Cleanup list:"), "the cleanup note");
        await Desktop.Until(() => Virtual(p, "Cleanup (") != null, "the Cleanup folder");
        var tag = Tag();
        // F7 inside the Searches virtual folder opens New saved search rather than Make folder.
        p.Navigate(Virtual(p, "Searches"));
        var search = await Opens(w, Key.F7, "New saved search");
        var boxes = Boxes(search).ToList();
        boxes[0].Text = "Lists " + tag;
        boxes[1].Text = "Shopping list";
        Click(search, "Save");
        // Save leaves the cursor on the new search, found by its title prefix; Enter then runs it.
        await Desktop.Until(() => p.Current?.Name.StartsWith("Lists " + tag) == true, "the saved search");
        Press(w, Key.Enter);
        await Desktop.Until(() => p.InResults, "the search's results");
        Press(w, Key.Down);
        Assert.Equal("Shopping list", p.Current?.Name);
        var reports = Virtual(p, "Reports");
        // The cursor is put on the Summary report, which F3 opens in a TextViewWindow.
        p.Navigate(reports, reports.Items.First(i => i.Name == "Summary").Id);
        (await Opens(w, Key.F3, d => d.GetType().Name == "TextViewWindow", "the report")).Close();
    });

    [Fact]
    public Task ChangesMadeOfflineWaitInPendingUntilApplied() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var tag = Tag();
        IAvatarHosts hosts = w;
        // The window is used through IAvatarHosts; a null result from LogoutAsync is taken as no
        // error.
        Assert.Null(await hosts.LogoutAsync(EventLog.Key("Ada Lovelace")));
        In(Pane(w), "My Inventory", "Projects");
        Press(w, Key.F7);
        await Answer(w, "Make folder", "Offline " + tag);
        // Logged out, F7 makes nothing on the grid; the status says one change is queued.
        await Desktop.Until(() => Status(w).StartsWith("Queued 1 change"), "the queued change");
        await Login(w, "Ada Lovelace");
        // After logging back in, /pending lists the queued change, and Apply ready changes sends
        // it.
        await Command(w, "/pending");
        var pending = await Dialog(w, "Pending changes");
        Assert.Contains("Offline " + tag, Rows(pending));
        Click(pending, "Apply ready changes");
        await Settled(w, "Done");
        await Relog(w, "Ada Lovelace", m => m.Folders.Values.Any(f => f.Name == "Offline " + tag));
    });

    [Fact]
    public Task ThePanelMenusAvatarAndTheHoverPreviewShowWhatIsAsked() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var left = Desktop.Panes(w)[0];
        Go(left, "My Inventory", "Textures", "Gradient");       // the cursor resting on a picture
        // _quick is read by reflection, and its Overlay property gives the hover preview's
        // control.
        var quick = (Control)Field<object>(w, "_quick").GetType().GetProperty("Overlay")!.GetValue(Field<object>(w, "_quick"))!;
        // The preview counts as shown once one of its visible texts holds a '×'.
        await Desktop.Until(() => quick.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.Contains('×') == true), "the preview");
        Press(w, Key.Tab);
        var bob = await Login(w, "Bob Builder");
        Press(w, Key.Tab);
        // Alt+F1 acts on the left pane, active again after the second Tab.
        var caches = await Opens(w, Key.F1, RawInputModifiers.Alt, "Open an inventory cache");
        var list = caches.GetVisualDescendants().OfType<ListBox>().First();
        // The row whose shown text mentions Bob is selected; Describe joins every text in a row,
        // so a row made of several texts still matches.
        list.SelectedIndex = list.Items.Cast<object>().Select(Describe).ToList().FindIndex(t => t.Contains("Bob"));
        Click(caches, "Open");
        // Opening the cache loads Bob's inventory into the left pane, checked by agent id.
        await Desktop.Until(() => left.Model?.AgentId == bob.AgentId, "Bob's inventory in the left pane");
    });

    // ---- the command line, the menu bar, quitting ----

    [Fact]
    public Task TheCommandLineCompletesHelpsAndSets() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        Pane(w).Focus();
        // "/" typed into the focused pane opens its command line, which then holds the keyboard
        // focus.
        w.KeyTextInput("/");
        var line = w.GetVisualDescendants().OfType<TextBox>().First(t => t.IsFocused);
        line.Text = "/pend";
        // The caret goes after the 5 characters of "/pend", so Tab completes to "/pending " with a
        // trailing space.
        line.CaretIndex = 5;
        Press(w, Key.Tab);
        Assert.Equal("/pending ", line.Text);
        Press(w, Key.Escape);
        await Command(w, "/help mkdir");
        Assert.Contains("folder", Status(w));
        await Command(w, "/help");
        (await Dialog(w, d => Text(d).Contains("/mkdir"), "the command list")).Close();
        // /set lynx motion on and off switch the active pane's LynxMotion.
        await Command(w, "/set lynx motion on");
        Assert.True(Pane(w).LynxMotion);
        await Command(w, "/set lynx motion off");
        Assert.False(Pane(w).LynxMotion);
        // An unknown command still writes something to the status line.
        await Command(w, "/nonsense");
        Assert.NotEmpty(Status(w));
    });

    [Fact]
    public Task F9OpensTheMenuBarAndF10AndAltXQuit() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        Press(w, Key.F9);
        // F9 opens the menu bar with its "_Left" menu open, the underscore marking the access key.
        Assert.True(w.GetVisualDescendants().OfType<MenuItem>().First(m => m.Header as string == "_Left").IsSubMenuOpen);
        Press(w, Key.Escape);
        var (closes, keep) = (0, true);
        w.Closing += (_, e) => { closes++; e.Cancel = keep; };   // the window stays for the test's end
        Press(w, Key.F10);
        // Ada must have no session once the two Closing events have arrived.
        await Desktop.Until(() => closes == 2, "the close that follows logging Ada out");
        Assert.Null(((IAvatarHosts)w).Find(EventLog.Key("Ada Lovelace"))?.Session);
        // Alt+X raises one more close request at once, so the count is 3 right after the press.
        Press(w, Key.X, RawInputModifiers.Alt);
        Assert.Equal(3, closes);
        // keep goes false so the window can close for real afterwards.
        keep = false;
    });

    // ---- helpers: the window as a user drives it ----

    /// <summary>Logs in through the window's own path (after the cache it opens first) and waits for the inventory.</summary>
    static async Task<InventoryModel> Login(MainWindow w, string who)
    {
        // The window must be idle first, or the login would run alongside work it already has in
        // hand.
        await Desktop.Until(() => !Busy(w), "the window at rest");
        // The returned string is an error message, null when the login worked, and it becomes the
        // assertion's message.
        var error = await ((IAvatarHosts)w).LoginAsync(who, "last", true);
        Assert.True(error is null, error);
        var agent = ((IAvatarHosts)w).Find(EventLog.Key(who))!.Session.AgentId;
        // The active pane must hold this avatar's model with more than one folder, and the window
        // must be idle again.
        await Desktop.Until(() => Pane(w).Model is { } m && m.AgentId == agent && m.Folders.Count > 1 && !Busy(w), who + "'s inventory");
        w.Activate();
        Pane(w).Focus();       // as the login dialog leaves it
        // The returned model is the one the pane uses, so tests see the window's changes in it.
        return Pane(w).Model!;
    }

    /// <summary>Logs <paramref name="who"/> out and in again, and waits until the grid's copy shows <paramref name="stayed"/>.</summary>
    static async Task Relog(MainWindow w, string who, Func<InventoryModel, bool> stayed)
    {
        // A null result from LogoutAsync is required before logging in again.
        Assert.Null(await ((IAvatarHosts)w).LogoutAsync(EventLog.Key(who)));
        await Login(w, who);
        await Desktop.Until(() => stayed(Pane(w).Model!), "the change, after logging in again");
    }

    /// <summary>After logging out and in again, the notecard's text as F3 shows it, read from the grid.</summary>
    static async Task<string> ReadAsync(MainWindow w, string who, LibreMetaverse.UUID id)
    {
        // The relog waits until the item's id is in the reloaded model; the session then reads its
        // text, and a null first element becomes an empty string.
        await Relog(w, who, m => m.Items.ContainsKey(id));
        var item = Pane(w).Model!.Items[id];
        var s = ((IAvatarHosts)w).Find(EventLog.Key(who))!.Session;
        return (await s.ReadTextAsync(item)).Item1 ?? "";
    }

    /// <summary>
    /// The active pane; First throws if no pane is active.
    /// </summary>
    static PaneControl Pane(MainWindow w) => Desktop.Panes(w).First(p => p.IsActive);

    /// <summary>Opens the folder path in <paramref name="p"/>, the cursor on its last step (a folder or an item).</summary>
    static InvEntry Go(PaneControl p, params string[] path)
    {
        // at tracks the folder that holds here; with a one-step path it stays null and Navigate
        // gets null.
        InvFolder? at = null;
        InvEntry here = p.Model!.Roots.First(f => f.Name == path[0]);
        foreach (var step in path.Skip(1))
            here = (InvEntry?)(at = (InvFolder)here).Folders.FirstOrDefault(f => f.Name == step) ?? at.Items.First(e => e.Name == step);
        p.Navigate(at!, here.Id);
        return here;
    }

    static InvFolder? Virtual(PaneControl p, string name) => p.Model!.VirtualRoots!().FirstOrDefault(f => f.Name.StartsWith(name));

    /// <summary>
    /// Unlike Go, which rests the cursor on the last step, this opens it; a path that ends on an
    /// item fails the cast.
    /// </summary>
    static void In(PaneControl p, params string[] path) => p.Navigate((InvFolder)Go(p, path));

    /// <summary>A key, and the text a keyboard sends with it where it has one.</summary>
    static void Press(MainWindow w, Key key, RawInputModifiers mods = RawInputModifiers.None, string? text = null)
    {
        w.Activate();          // after a dialog closes, the keys would go to it
        // Every key goes with PhysicalKey.None and no key symbol; text, when given, is sent
        // between key down and key up.
        w.KeyPress(key, mods, PhysicalKey.None, null);
        if (text != null) w.KeyTextInput(text);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// <summary>Types a /command into the active pane's command line and runs it.</summary>
    static async Task Command(MainWindow w, string line)
    {
        w.Activate();          // the keyboard's focus may still be in a dialog that closed
        Pane(w).Focus();
        w.KeyTextInput("/");
        // The wait ends once some TextBox has focus, and that box receives the whole line.
        await Desktop.Until(() => w.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsFocused), "the command line");
        w.GetVisualDescendants().OfType<TextBox>().First(t => t.IsFocused).Text = line;
        Press(w, Key.Enter);
        // A 100 ms pause follows Enter before the caller checks the result.
        await Task.Delay(100);
    }

    /// <summary>Waits until the window is done with the change and its status line starts so.</summary>
    static async Task Settled(MainWindow w, string starts)
    {
        // A timeout from Desktop.Until becomes a failure quoting the actual status, e.g. The
        // status line says "Queued 1 change", not "Done…".
        try { await Desktop.Until(() => Status(w).StartsWith(starts) && !Busy(w), "the change"); }
        catch (TimeoutException) { Assert.Fail("The status line says \"" + Status(w) + "\", not \"" + starts + "…\""); }
    }

    /// <summary>
    /// Reads a private instance field of MainWindow by name; a renamed field makes GetField return
    /// null, and the dereference then throws.
    /// </summary>
    static T Field<T>(MainWindow w, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;

    static bool Busy(MainWindow w) => Field<bool>(w, "_busy");

    /// <summary>
    /// The first 6 hex digits of a new Guid in N format, so names made by different runs differ.
    /// </summary>
    static string Tag() => Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Confirmations are answered through their Yes button.
    /// </summary>
    static async Task Confirm(MainWindow w, string title) => Click(await Dialog(w, title), "Yes");

    /// <summary>What a list row shows.</summary>
    static string Describe(object row) => row is Control c ? string.Join(" ", c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)) + (row as TextBlock)?.Text : row.ToString() ?? "";

    /// <summary>
    /// All rows of all list boxes in the window, one per line.
    /// </summary>
    static string Rows(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<ListBox>().SelectMany(l => l.Items.Cast<object>()).Select(Describe));

    /// <summary>
    /// The status line is the private _message TextBlock; null text reads as empty.
    /// </summary>
    static string Status(MainWindow w) => Field<TextBlock>(w, "_message").Text ?? "";

    static async Task<Window> Dialog(MainWindow w, Func<Window, bool> which, string what = "the dialog")
    {
        Window? d = null;
        // Walks the windows the main window owns, each followed by its own owned windows, and
        // takes the last visible match, so a nested dialog wins over its owner.
        await Desktop.Until(() => (d = w.OwnedWindows.SelectMany(o => o.OwnedWindows.Prepend(o)).LastOrDefault(x => x.IsVisible && which(x))) != null, what);
        return d!;
    }

    /// <summary>
    /// The title must start with the given text, so "Editing" matches "Editing Hello script".
    /// </summary>
    static Task<Window> Dialog(MainWindow w, string title) => Dialog(w, d => d.Title?.StartsWith(title) == true, title);

    /// <summary>Presses the key and waits for the dialog it opens.</summary>
    static Task<Window> Opens(MainWindow w, Key key, RawInputModifiers mods, string title) { Press(w, key, mods); return Dialog(w, title); }

    /// <summary>
    /// Same as the overload above, with no modifiers.
    /// </summary>
    static Task<Window> Opens(MainWindow w, Key key, string title) => Opens(w, key, RawInputModifiers.None, title);

    static Task<Window> Opens(MainWindow w, Key key, RawInputModifiers mods, Func<Window, bool> which, string what)
    { Press(w, key, mods); return Dialog(w, which, what); }

    /// <summary>
    /// Same as the overload above, with no modifiers.
    /// </summary>
    static Task<Window> Opens(MainWindow w, Key key, Func<Window, bool> which, string what) => Opens(w, key, RawInputModifiers.None, which, what);

    /// <summary>The window's text boxes, in order (not those inside a combo box).</summary>
    static IEnumerable<TextBox> Boxes(Visual d) => d.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ComboBox>() == null);

    /// <summary>Every text the window shows, for checks.</summary>
    static string Text(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
        .Concat(d.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)));

    /// <summary>
    /// Button labels are compared with underscores removed, so "_Yes" matches "Yes"; the click is
    /// raised as a routed event, not through pointer input.
    /// </summary>
    static void Click(Window d, string label) =>
        d.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string)?.Replace("_", "") == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Answer(MainWindow w, string title, string text, string ok = "OK")
    {
        // Fills the dialog's first text box and presses the button named ok, "OK" unless another
        // is given.
        var d = await Dialog(w, title);
        Boxes(d).First().Text = text;
        Click(d, ok);
    }
}
