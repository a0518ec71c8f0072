/*
 * Drives a headless main window through key presses and slash commands to exercise in-world
 * features, then polls the window's messages, its dialogs and the session's state until the
 * expected result shows. Each test logs in through the window's IAvatarHosts side, keeps the
 * returned SlSession, and then alternates actions (Press, Command, Row, Pick, Click) with waits
 * (Until, Dialog, Confirm, Answer). Some helpers reach private fields by reflection: the command
 * box and message list of MainWindow, and the arrival quiet time of SlSession. Every wait gives up
 * after 15 seconds with a TimeoutException that quotes the window's last messages and the titles
 * of its visible windows. Pane(w) is looked up again on every call, so it always means whichever
 * pane is active at that moment.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using FenraLin.UI;

namespace FenraLin.Tests;

/// <summary>
/// The window's in-world jobs on a stand-in avatar: places, land and teleports; objects nearby and HUDs; wearing,
/// gestures, animations and RLV. Each test drives the key (or the command) and checks the screen and the world.
/// </summary>
public class DesktopWorldTests
{
    // ---- places, land, teleports ----

    [Fact]
    public Task GoToHomeAndSetHomeMoveTheAvatar() => Desktop.Run(async w =>
    {
        // Login returns only once the avatar's inventory has a Notecards folder, so the pane's
        // model is ready for the keys that follow.
        var s = await Login(w, "Ada Lovelace");
        Press(w, Key.G, RawInputModifiers.Control);
        await Answer(w, "Go to", "Nowhere Atoll");
        // The refusal is matched by its prefix only, and the region check after it shows that a
        // failed teleport leaves the avatar where it was.
        await Until(w, () => Said(w, m => m.StartsWith("Teleport failed: Nowhere Atoll isn't on the grid")), "the refusal");
        Assert.Contains("Ada Isle", s.RegionName);

        Press(w, Key.G, RawInputModifiers.Control);
        // The answer is a region name followed by three coordinates, the same shape the Slurl
        // values in other tests take.
        await Answer(w, "Go to", "Builder Bay 128 128 25");
        await Until(w, () => s.RegionName == "Builder Bay", "the teleport");
        await Until(w, () => Said(w, m => m.EndsWith("in Builder Bay.")), "the arrival said");

        // Ctrl+H asks before going home; Confirm finds that question by its title and clicks its
        // Yes button.
        Press(w, Key.H, RawInputModifiers.Control);
        await Confirm(w, "Teleport");
        await Until(w, () => s.RegionName == "Ada Isle", "going home");

        // Only the request message is checked here; the test does not wait for the home position
        // itself to change.
        await Command(w, "/sethome");
        await Confirm(w, "Set home");
        await Until(w, () => Said(w, m => m.StartsWith("Asked to make")), "set home");
    });

    [Fact]
    public Task LandmarkHereWhereAmIAndAboutLandShowThePlace() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // A six-character random suffix makes the name unique, so the wait below can only match
        // the landmark made by this run.
        var name = "Landmark " + Guid.NewGuid().ToString("N")[..6];
        Press(w, Key.L, RawInputModifiers.Control);
        await Answer(w, "Landmark here", name);
        // The landmark is looked for among all inventory items by name and by the type string
        // "landmark", not in any given folder.
        await Until(w, () => Pane(w).Model!.Items.Values.Any(i => i.Name == name && i.Type == "landmark"), "the landmark in Landmarks");

        Press(w, Key.I, RawInputModifiers.Control);
        // The dialog is accepted by a title containing "Where" or by any text containing "Region",
        // so either form passes.
        var where = await Dialog(w, d => d.Title?.Contains("Where") == true || Text(d).Contains("Region"));
        Assert.Contains("Ada Isle", Text(where));
        where.Close();

        Press(w, Key.L, RawInputModifiers.Control | RawInputModifiers.Shift);
        var land = await Dialog(w, d => d.GetType().Name == "AboutLandWindow");
        // The parcel name can arrive after the window opens, hence a wait; with no current parcel
        // the check waits for a literal "?".
        await Until(w, () => Text(land).Contains(s.CurrentParcel?.Name ?? "?"), "the parcel in About Land");
        // Each tab is selected in turn so that every tab's content is shown once before closing;
        // nothing on the tabs is asserted.
        foreach (var tab in land.GetVisualDescendants().OfType<TabItem>().ToList()) tab.IsSelected = true;
        land.Close();
    });

    [Fact]
    public Task PlacesFolderTeleportsAndForgets() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var p = Pane(w);
        // Virtual matches the first virtual root whose name starts with "Places".
        var places = Virtual(p, "Places");
        // This teleport goes through the session, not the window; the wait that follows shows the
        // visited region listed in Places.
        await s.TeleportAsync(new Slurl("Builder Bay", 128, 128, 25));
        await Until(w, () => places.Items.Any(i => i.Name.Contains("Builder Bay")), "Builder Bay in Places");
        // Going back to the first region gives the teleport from Places somewhere to go.
        await s.TeleportAsync(new Slurl("Ada Isle", 100, 100, 25));
        // Navigate with a folder and an item id opens the folder and puts the cursor on that row,
        // so Enter acts on it.
        p.Navigate(places, places.Items.First(i => i.Name.Contains("Builder Bay")).Id);
        Press(w, Key.Enter);
        await Confirm(w, "Teleport");
        await Until(w, () => s.RegionName == "Builder Bay", "the teleport from Places");

        // The parcel is asked for again two seconds after an arrival, and would book the place anew.
        await Task.Delay(2500);
        // The count is read after the delay, so a place booked again by that late parcel request
        // is already included.
        var count = places.Items.Count;
        // The first listed place is forgotten, whatever it is; the wait then needs exactly one
        // fewer entry, e.g. 5 before and 4 after.
        p.Navigate(places, places.Items.First().Id);
        Press(w, Key.F8);
        await Until(w, () => places.Items.Count == count - 1, "the place forgotten");
    });

    // ---- objects nearby ----

    [Fact]
    public Task NearbyEnterTouchesF3ShowsAndF4ListsWhatToDo() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // Row opens the Nearby folder and puts the cursor on the first row whose name starts with
        // the given text.
        await Row(w, "Nearby", "Welcome Board");
        Press(w, Key.Enter);
        await Until(w, () => Said(w, m => m.StartsWith("Touched Welcome Board")), "the touch");
        // F3 opens a details window titled with the object's name, and its text must carry the
        // object's description.
        Press(w, Key.F3);
        var details = await Dialog(w, "Welcome Board");
        Assert.Contains("Touch for a welcome.", Text(details));
        details.Close();

        // F4 opens a menu titled with the object's name; Pick walks down to the named line and
        // takes it with Enter.
        Press(w, Key.F4);
        await Pick(w, "Welcome Board", "Sit here");
        // A non-zero SittingOn is taken to mean the avatar is seated; zero after /stand means it
        // is up again.
        await Until(w, () => s.Client.Self.SittingOn != 0, "sitting on the board");
        await Command(w, "/stand");
        await Until(w, () => s.Client.Self.SittingOn == 0, "standing up");

        await Row(w, "Nearby", "Tip Jar");
        Press(w, Key.F4);
        await Pick(w, "Tip Jar", "Pay…");
        var pay = await Dialog(w, d => d is PayDialog);
        // The balance is read just before paying, so the wait expects that value minus 10, e.g.
        // 500 becomes 490.
        var before = s.Balance;
        Click(pay, "Pay L$10");
        await Until(w, () => s.Balance == before - 10, "L$10 paid into the jar");
    });

    [Fact]
    public Task SitTouchAndBuyByNameAndTheirRefusals() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // Each refusal is checked by its message, so these commands must leave the world unchanged
        // and only answer.
        await Command(w, "/buy Welcome Board");
        await Until(w, () => Said(w, m => m == "Welcome Board isn't for sale."), "the not-for-sale refusal");
        await Command(w, "/touch Nothing Such");
        await Until(w, () => Said(w, m => m.Contains("Nothing Such")), "the no-such-object refusal");

        await Command(w, "/touch Welcome Board");
        await Until(w, () => Said(w, m => m.StartsWith("Touched Welcome Board")), "the touch by name");
        await Command(w, "/sit Ada's bench");
        await Until(w, () => s.Client.Self.SittingOn != 0, "sitting on the bench");
        await Command(w, "/stand");
        await Until(w, () => s.Client.Self.SittingOn == 0, "standing up");

        // Existing chairs are counted first, so the check needs one more than before, e.g. 2
        // becomes 3, however many earlier runs bought.
        var chairs = Pane(w).Model!.Items.Values.Count(i => i.Name == "Chair for sale");
        await Command(w, "/buy Chair for sale");
        // This confirmation is found by the price in its text rather than by its title.
        await Confirm(w, d => Text(d).Contains("L$25"));
        await Until(w, () => Pane(w).Model!.Items.Values.Count(i => i.Name == "Chair for sale") == chairs + 1, "the chair in inventory");
    });

    [Fact]
    public Task NearbyTakeCopyDeleteFilterBlockAndReport() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var model = Pane(w).Model!;
        // InRegion asks the session's nearby list, with 256 as its argument, for an object of that
        // name.
        bool InRegion(string name) => s.NearbyObjects(256).Any(o => o.Name == name);
        // Have counts inventory items of that name whose folder has no trash system ancestor; it
        // needs each matching item's parent folder to be in the model.
        int Have(string name) => model.Items.Values.Count(i => i.Name == name && model.SystemAncestor(model.FindFolder(i.ParentId)!, "trash") is null);

        await Row(w, "Nearby", "Garden lantern");
        Press(w, Key.F6);
        await Confirm(w, "Take");
        // A take must do both: the object leaves the region and exactly one copy lands outside the
        // trash.
        await Until(w, () => !InRegion("Garden lantern") && Have("Garden lantern") == 1, "the lantern taken into inventory");

        await Row(w, "Nearby", "Garden gnome");
        // The count before the copy makes the check relative, and the gnome must still be in the
        // region afterwards.
        var gnomes = Have("Garden gnome");
        Press(w, Key.F5);
        await Confirm(w, "Take a copy");
        await Until(w, () => InRegion("Garden gnome") && Have("Garden gnome") == gnomes + 1, "a copy of the gnome");

        await Row(w, "Nearby", "Old newspaper");
        Press(w, Key.F8);
        await Confirm(w, "Delete");
        // No trash check here: an item of that name anywhere in inventory, along with its absence
        // from the region, is enough.
        await Until(w, () => !InRegion("Old newspaper") && model.Items.Values.Any(i => i.Name == "Old newspaper"), "the newspaper in the Trash");

        // Not Ada's: F6 takes nothing and says why.
        await Row(w, "Nearby", "Noisy parrot");
        // The parrot belongs to another avatar, so F6 must answer with a refusal instead of
        // asking.
        Press(w, Key.F6);
        await Until(w, () => Said(w, m => m.StartsWith("Nothing there you may take")), "the refusal to take Bob's parrot");
        Press(w, Key.F4);
        await Pick(w, "Noisy parrot", "Report abuse…");
        var report = await Dialog(w, d => d is ReportAbuseDialog);
        // The first entry of the first combo box is chosen, so the report has a category.
        report.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 0;
        var boxes = report.GetVisualDescendants().OfType<TextBox>().ToList();
        // The last two text boxes are filled, counting from the end, so any boxes before them are
        // left as they are.
        boxes[^2].Text = "It squawks"; boxes[^1].Text = "All day long.";
        Click(report, "Send");
        await Until(w, () => Said(w, m => m == "Report about Noisy parrot sent to Linden Lab."), "the report sent");
        Press(w, Key.F4);
        await Pick(w, "Noisy parrot", "Block…");
        await Confirm(w, "Block");
        // The block is checked by the parrot's object id, looked up in the nearby list, so the
        // parrot must still be in range.
        await Until(w, () => s.IsBlocked(s.NearbyObjects(256).First(o => o.Name == "Noisy parrot").Id), "the parrot blocked");

        Press(w, Key.F7);
        var filter = await Dialog(w, d => d is NearbyFilterDialog);
        // The filter text goes into the last text box of the filter dialog.
        filter.GetVisualDescendants().OfType<TextBox>().Last().Text = "gnome";
        Click(filter, "List");
        var near = Virtual(Pane(w), "Nearby");
        // The list must be non-empty, because All on an empty list would pass without any gnome
        // shown.
        await Until(w, () => near.Items.Count > 0 && near.Items.All(i => i.Name.Contains("gnome", StringComparison.OrdinalIgnoreCase)), "only gnomes listed");
    });

    [Fact]
    public Task ObjectContentsOpenChangeCopyOutAndDelete() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // Two panes are in use here; the inactive one is pointed at Notecards before the object is
        // opened.
        var panes = Desktop.Panes(w);
        var model = Pane(w).Model!;
        var notecards = model.Folders.Values.First(f => f.Name == "Notecards");
        // The copy out later is expected to land in Notecards, the folder shown in this other
        // pane.
        panes.First(p => !p.IsActive).Navigate(notecards);
        await Row(w, "Nearby", "Sewing box");
        Press(w, Key.F4);
        // The menu line's label includes its shortcut, so Pick must be given the whole text.
        await Pick(w, "Sewing box", "Look inside (Ctrl+PgDn)");
        InvEntry? pattern = null;
        // The assignment inside the lambda keeps the row once it appears, so the next line can
        // navigate to it.
        await Until(w, () => (pattern = Pane(w).CurrentFolder?.Items.FirstOrDefault(i => i.Name == "Pattern")) != null, "the box's contents");
        Pane(w).Navigate(Pane(w).CurrentFolder!, pattern!.Id);
        Press(w, Key.Enter);
        // Enter on a notecard inside the object opens it, and the dialog is found by the card's
        // text.
        var card = await Dialog(w, d => Text(d).Contains("A pattern for a shawl."), "the notecard read");
        card.Close();

        Press(w, Key.F4);
        // F4 on an item inside the object opens its properties; its first text box holds the name.
        var props = await Dialog(w, d => d is ContentPropsDialog);
        props.GetVisualDescendants().OfType<TextBox>().First().Text = "Shawl pattern";
        Click(props, "Save");
        // The box folder is kept here so the later checks look at the object's contents even if
        // the pane moves.
        var box = Pane(w).CurrentFolder!;
        await Until(w, () => box.Items.Any(i => i.Name == "Shawl pattern"), "the pattern renamed inside the box");

        Pane(w).Navigate(box, box.Items.First(i => i.Name == "Shawl pattern").Id);
        Press(w, Key.F5);
        await Confirm(w, "Copy out");
        // The copy must sit directly in Notecards, matched by parent id.
        await Until(w, () => model.Items.Values.Any(i => i.Name == "Shawl pattern" && i.ParentId == notecards.Id), "the pattern copied out into Notecards");

        Pane(w).Navigate(box, box.Items.First(i => i.Name == "Old receipt").Id);
        Press(w, Key.F8);
        await Confirm(w, "Delete from the object");
        // The check also needs the renamed pattern still present, so deleting removed only the
        // receipt.
        await Until(w, () => !box.Items.Any(i => i.Name == "Old receipt") && box.Items.Any(i => i.Name == "Shawl pattern"), "the receipt gone from the box");
    });

    // ---- wearing, gestures, animations, RLV ----

    [Fact]
    public Task CtrlWWearsTakesOffAndAttachesToAPoint() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var model = Pane(w).Model!;
        // The non-library Objects folder is used, since the library has one of the same name.
        var objects = model.Folders.Values.First(f => f.Name == "Objects" && !f.IsLibrary);
        var box = objects.Items.First(i => i.Name == "Music box");
        // Without Settled, a removal just after login would be ignored for the session's quiet
        // time and the take-off checks would wait in vain.
        Settled(s);
        Pane(w).Navigate(objects, box.Id);
        Press(w, Key.W, RawInputModifiers.Control);
        // Ctrl+W opens a Wear dialog whose buttons choose adding, taking off or attaching to a
        // point.
        Click(await Dialog(w, "Wear"), "Add");
        await Until(w, () => s.Attachments().Any(a => a.Item == box.Id), "the music box worn");
        Press(w, Key.W, RawInputModifiers.Control);
        Click(await Dialog(w, "Wear"), "Take off");
        await Until(w, () => s.Attachments().All(a => a.Item != box.Id), "the music box taken off");

        Press(w, Key.W, RawInputModifiers.Control);
        Click(await Dialog(w, "Wear"), "Attach to…");
        await Pick(w, "Attach to", "Skull");
        // After picking Skull the attachment must be on point 2 and the window must report the
        // attach.
        await Until(w, () => s.Attachments().Any(a => a.Item == box.Id && a.Point == 2) && Said(w, m => m.StartsWith("Attach to Skull")), "the music box on the skull");
        await Command(w, "/takeoff Music box");
        // The take-off question is accepted whether titled Take off or Wear.
        await Confirm(w, d => d.Title is "Take off" or "Wear", "the take-off question");
        // Its report (the second take-off's) ends the wear, before the test logs Ada out.
        await Until(w, () => s.Attachments().All(a => a.Item != box.Id) && Messages(w).Count(m => m.StartsWith("Take off: Music box: 0 on, 1 off")) == 2, "the music box off again");
    });

    [Fact]
    public Task WearCommandsAndTheWearingFolder() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var model = Pane(w).Model!;
        // Worn maps the model's worn item ids to names; ids not found in the model are skipped.
        bool Worn(string name) => model.WornItemIds().Any(id => model.Items.TryGetValue(id, out var i) && i.Name == name);
        Settled(s);
        await Command(w, "/wear Nothing Such");
        await Until(w, () => Said(w, m => m.Contains("Nothing Such")), "the refusal of a name that isn't there");

        // Names are given as a folder and an item joined by a slash.
        await Command(w, "/wear Clothing/Blue shirt");
        await Until(w, () => Worn("Blue shirt"), "the blue shirt worn");
        // /add must keep the blue shirt on, which the check for both shirts shows.
        await Command(w, "/add Clothing/Lace shirt");
        await Until(w, () => Worn("Lace shirt") && Worn("Blue shirt"), "both shirts worn");
        await Command(w, "/attach Objects/Wooden chair to left hand");
        await Until(w, () => s.Attachments().Any(a => model.Items.TryGetValue(a.Item, out var i) && i.Name == "Wooden chair"), "the chair in the left hand");

        await Row(w, "Wearing", "Lace shirt");
        Press(w, Key.F6);
        var layers = await Dialog(w, d => d is LayerOrderDialog, "the layer order");
        // Ctrl+Down moves the selected lace shirt one step, and Enter applies the new order; the
        // last entry from WornLayers.Of must then be the blue shirt.
        layers.KeyPress(Key.Down, RawInputModifiers.Control, PhysicalKey.None, null);
        layers.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
        await Until(w, () => WornLayers.Of(model, 4).Last().Item2.Name == "Blue shirt", "the blue shirt over the lace one");


        // The cursor is put on the lace shirt again before F8 so that shirt is what is taken off.
        await Row(w, "Wearing", "Lace shirt");
        Press(w, Key.F8);
        await Confirm(w, "Take off");
        await Until(w, () => !Worn("Lace shirt"), "the lace shirt taken off");

        await Command(w, "/replaceoutfit Sunday best");
        await Confirm(w, "Replace outfit");
        // The outfit must put on its linen shirt and remove the blue shirt that was worn before.
        await Until(w, () => Worn("Linen shirt") && !Worn("Blue shirt"), "the Sunday best outfit in place of the blue shirt");
        // Attachments whose items are not in the model count as not the chair, so only a worn
        // chair fails the check.
        await Until(w, () => s.Attachments().All(a => !model.Items.TryGetValue(a.Item, out var i) || i.Name != "Wooden chair"), "the chair gone with the new outfit");
        // A wear ends with its report; the test ends after it, so no wear is cut short by the logout.
        await Until(w, () => Said(w, m => m.StartsWith("Replace outfit: Sunday best:")), "the outfit's report");
    });

    [Fact]
    public Task HudButtonsTouchShowLabelAndForget() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // The HUD is attached by command; the wait needs point 34 and an attach message.
        await Command(w, "/attach Objects/Colour HUD to top left");
        await Until(w, () => s.Attachments().Any(a => a.Point == 34) && Said(w, m => m.StartsWith("Attach to")), "the HUD worn");
        await Row(w, "Wearing", "Colour HUD");
        // Ctrl+PgDn on the worn HUD opens its buttons as a folder in the active pane.
        Press(w, Key.PageDown, RawInputModifiers.Control);
        InvFolder? hud = null;
        // The folder is kept once its name shows the HUD's buttons, and it must report one part.
        await Until(w, () => (hud = Pane(w).CurrentFolder)?.Name.StartsWith("Buttons of Colour HUD (1 part") == true, "the HUD's buttons");
        // A row whose HudSpace tag has a Part is a button of the HUD, as opposed to a label.
        var button = hud!.Items.First(i => HudSpace.TagOf(i) is { Part: not null });
        Pane(w).Navigate(hud, button.Id);
        Press(w, Key.Enter);
        await Until(w, () => Said(w, m => m.StartsWith("Touched ")), "the HUD touched");
        var menu = await Dialog(w, d => Text(d).Contains("Which colour for the HUD?"), "the HUD's menu");
        menu.Close();

        Pane(w).Navigate(hud, button.Id);
        Press(w, Key.F8);
        // F8 on a part is refused; only labels may be forgotten.
        await Until(w, () => Said(w, m => m == "Only labels can be forgotten here; a HUD's parts are its own."), "the refusal to forget a part");
        Press(w, Key.F3);
        var details = await Dialog(w, d => Text(d).Contains("touches it"), "the button's details");
        details.Close();

        Press(w, Key.F4);
        // F4 opens the spot dialog; its last text box takes the label, and Touch both labels and
        // touches the spot.
        var spot = await Dialog(w, d => d is HudSpotDialog, "the spot dialog");
        spot.GetVisualDescendants().OfType<TextBox>().Last().Text = "Pick a colour";
        Click(spot, "Touch");
        await Until(w, () => hud.Items.Any(i => i.Name.Contains("Pick a colour")), "the labelled button listed");
        Pane(w).Navigate(hud, hud.Items.First(i => i.Name.Contains("Pick a colour")).Id);
        Press(w, Key.F8);
        // Forgetting a label asks first, then the label's row must vanish from the HUD folder.
        await Confirm(w, "Forget");
        await Until(w, () => Said(w, m => m == "Forgot \"Pick a colour\"."), "the label forgotten");
        await Until(w, () => !hud.Items.Any(i => i.Name.Contains("Pick a colour")), "the label gone from the HUD");
    });

    [Fact]
    public Task GesturesRunShowAndSwitchOffAndAnAnimationPlays() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var model = Pane(w).Model!;
        var curtsey = model.Items.Values.First(i => i.Name == "Curtsey");
        // Playing asks the session's signalled animations for the curtsey's asset id; the gesture
        // is expected to play that same animation.
        bool Playing() => s.Client.Self.SignaledAnimations.ContainsKey(curtsey.AssetId);
        // The real Gestures folder is chosen, not the virtual one that Row uses further down.
        var gestures = model.Folders.Values.First(f => f.Name == "Gestures" && !f.IsVirtual);
        var wave = gestures.Items.First(i => i.Name == "Hello wave");
        Pane(w).Navigate(gestures, wave.Id);
        // Ctrl+W on a gesture switches it on, checked by the session.
        Press(w, Key.W, RawInputModifiers.Control);
        await Until(w, () => s.IsGestureActive(wave.Id), "the gesture switched on");

        await Row(w, "Gestures", "Hello wave");
        Press(w, Key.F3);
        var steps = await Dialog(w, d => Text(d).Contains("Hello, everyone!"), "the gesture's steps");
        steps.Close();
        // Enter on the gesture in the virtual list runs it.
        Press(w, Key.Enter);
        await Until(w, () => Playing(), "the gesture's animation playing");
        Press(w, Key.F8);
        await Until(w, () => !s.IsGestureActive(wave.Id), "the gesture switched off");

        Pane(w).Navigate(model.FindFolder(curtsey.ParentId)!, curtsey.Id);
        // The animation is stopped first, so the Playing check below can only be met by the Play
        // in world button.
        s.Client.Self.AnimationStop(curtsey.AssetId, true);
        Press(w, Key.F3);
        var window = await Dialog(w, "Animation: Curtsey");
        Click(window, "Play in world");
        await Until(w, () => Playing(), "the curtsey playing");
        Click(window, "Stop");
        await Until(w, () => !Playing(), "the curtsey stopped");
    });

    [Fact]
    public Task OutfitWindowShowsWhatSomeoneElseWears() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // The window itself is the avatar host, so a second avatar can log in beside the first.
        IAvatarHosts hosts = w;
        // A null result means the login worked.
        Assert.Null(await hosts.LoginAsync("Bob Builder", "last", true));
        var bob = hosts.Find(EventLog.Key("Bob Builder"))!.Session;
        // The second avatar is moved into the first one's region, one step beside the spot used
        // elsewhere.
        await bob.TeleportAsync(new Slurl(s.RegionName, 101, 100, 25));
        await Until(w, () => Desktop.Panes(w).Any(p => p.Model?.AgentId == bob.AgentId), "Bob in a pane");
        // Commands go to the active pane's avatar, so the second avatar's pane is made active for
        // the attach.
        ActivatePaneOf(w, bob);
        await Command(w, "/attach Objects/Toolbox to chest");
        await Until(w, () => bob.Attachments().Count > 0 && Said(w, m => m.StartsWith("Attach to")), "Bob wearing his toolbox");
        ActivatePaneOf(w, s);
        await Command(w, "/outfit Bob Builder");
        var outfit = await Dialog(w, d => d is OutfitWindow, "Bob's outfit");
        await Until(w, () => Text(outfit).Contains("Toolbox"), "the toolbox in Bob's outfit");
        // Enter in the outfit window touches the selected line.
        outfit.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);   // the selected line: touched, or why not
        // Either answer passes: a touch or a stated reason why not.
        await Until(w, () => Text(outfit).Contains("Touched Toolbox.") || Text(outfit).Contains("Not touched: "), "the touch's answer");
        outfit.Close();
    });

    [Fact]
    public Task RadarTellsOfArrivalsAndDepartures() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // Radar arrivals and departures are both sent to chat; the finally block turns them off
        // again whatever happens.
        await Command(w, "/set radar chat in chat");
        await Command(w, "/set radar chat out chat");
        try
        {
            IAvatarHosts hosts = w;
            var ada = hosts.Find(EventLog.Key("Ada Lovelace"))!;
            // The first avatar's local chat conversation is where the radar lines are looked for.
            var local = ada.Chat.Conversations.First(c => c.Kind == ConversationKind.Local);
            // Bob starts at home, out of her sight: an API test may have left him standing beside her, and a login
            // where he stood is no arrival. Ada's radar first takes in a region sweep without him, then he comes.
            Assert.Null(await hosts.LoginAsync("Bob Builder", "home", true));
            var bob = hosts.Find(EventLog.Key("Bob Builder"))!.Session;
            var swept = false;
            // The flag is set through the avatar's thread after the nearby change, so the radar
            // has already handled that sweep.
            s.NearbyChanged += () => ada.Thread.Post(() => swept = true);   // after the radar's own turn with it
            await Until(w, () => swept, "the region's sweep");
            // Only lines added after this count are searched, so older lines cannot satisfy the
            // wait.
            var seen = local.Lines.Count;
            await bob.TeleportAsync(new Slurl(s.RegionName, 101, 100, 25));
            // The description carries all local lines, so a timeout shows what the radar did say.
            await Until(w, () => local.Lines.Skip(seen).Any(l => (l.FromName + l.Text).Contains("Bob") && l.Text.Contains("into chat range")), "Bob's arrival in Ada's chat" + " || " + string.Join(" | ", local.Lines.Select(l => l.FromName + ": " + l.Text)));
            seen = local.Lines.Count;
            await bob.TeleportAsync(new Slurl("Builder Bay", 128, 128, 25));
            await Until(w, () => local.Lines.Skip(seen).Any(l => (l.FromName + l.Text).Contains("Bob") && l.Text.Contains("left chat range")), "Bob's departure in Ada's chat");
        }
        finally
        {
            await Command(w, "/set radar chat in off");
            await Command(w, "/set radar chat out off");
        }
    });

    [Fact]
    public Task RlvOnInPreferencesAndTheRlvFolderReleasesASource() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        // RLV is turned on through Preferences, and the finally block turns it off again even if a
        // step fails.
        await SetRlvAsync(w, true);
        try
        {
            await Until(w, () => s.Rlv.Enabled, "RLV on for Ada");
            await Command(w, "/touch Leash Post");
            await Until(w, () => s.Rlv.Has("fly"), "the leash post's restriction");
            // An object's @tplocal holds Ctrl+G to a spot in this region.
            var fence = LibreMetaverse.UUID.Random();
            s.Rlv.Handle(fence, "Fence", "@tplocal=n", s.AgentId);
            Press(w, Key.G, RawInputModifiers.Control);
            await Answer(w, "Go to", s.RegionName + " 60 60 25");
            await Until(w, () => Said(w, m => m.EndsWith("Teleporting within the region is blocked by Fence (RLV).")), "tplocal holding");
            // The fence's restriction is dropped by the session directly, so only the leash post
            // is left for the RLV folder to release.
            s.Rlv.Release(fence);
            await Row(w, "RLV", "Leash Post");
            Press(w, Key.F8);
            await Confirm(w, "Release RLV");
            // Releasing the leash post must both clear fly and report it by name.
            await Until(w, () => !s.Rlv.Has("fly") && Said(w, m => m == "Released Leash Post."), "the restriction released");
        }
        finally { await SetRlvAsync(w, false); }
        await Until(w, () => !s.Rlv.Enabled, "RLV off for Ada");
    });

    // ---- helpers: the window as a user drives it ----

    static async Task<SlSession> Login(MainWindow w, string who)
    {
        // The window is the avatar host; logins go through it, not through the UI.
        IAvatarHosts hosts = w;
        // A new window reopens the last caches first; the login waits for that, as its message asks.
        string? error = null;
        // A login that answers with "busy" is retried every 100 ms, at most 100 times; success or
        // any other error ends the loop.
        for (var i = 0; i < 100 && (error = await hosts.LoginAsync(who, "last", true)) is { } e && e.Contains("busy"); i++) await Task.Delay(100);
        Assert.True(error is null, error);
        // The inventory wait makes the pane's model usable by callers as soon as Login returns.
        await Until(w, () => Pane(w).Model?.Folders.Values.Any(f => f.Name == "Notecards") == true, who + "'s inventory");
        // The session is found by the avatar's key in the event log.
        return hosts.Find(EventLog.Key(who))!.Session;
    }

    /// <summary>Waits for <paramref name="done"/>; a timeout tells the window's last message.</summary>
    static async Task Until(MainWindow w, Func<bool> done, string what)
    {
        // The deadline is fixed once at the start; done is checked every 50 ms, and a done already
        // true returns without any delay.
        for (var t = DateTime.UtcNow.AddSeconds(15); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > t)
                throw new TimeoutException($"Timed out waiting for {what} (the window said: {string.Join(" | ", Messages(w).TakeLast(6))}; open: {string.Join(", ", Windows(w).Where(x => x.IsVisible).Select(x => x.Title))})");
    }

    /// <summary>
    /// The session ignores objects going away for 20 s after it arrives in a region (they would be the old region's);
    /// a test that takes something off right after logging in has no old region, so that wait is skipped.
    /// </summary>
    static void Settled(SlSession s) =>
        typeof(SlSession).GetField("_quietUntil", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(s, DateTime.UtcNow);

    /// <summary>Ctrl+, and the RLV box for the first avatar listed (Ada), then OK.</summary>
    static async Task SetRlvAsync(MainWindow w, bool on)
    {
        // Ctrl+comma opens Preferences, found by its title.
        Press(w, Key.OemComma, RawInputModifiers.Control);
        var prefs = await Dialog(w, "Preferences");
        // The first check box whose content is the text "RLV on" is set.
        prefs.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "RLV on").IsChecked = on;
        Click(prefs, "OK");
    }

    /// <summary>Makes the pane showing this avatar the active one.</summary>
    static void ActivatePaneOf(MainWindow w, SlSession s)
    {
        // Tab is pressed once at most; the assertion fails if that does not land on this avatar's
        // pane.
        if (Pane(w).Model?.AgentId != s.AgentId) Press(w, Key.Tab);
        Assert.Equal(s.AgentId, Pane(w).Model?.AgentId);
    }

    /// <summary>
    /// The active pane, looked up afresh on each call.
    /// </summary>
    static PaneControl Pane(MainWindow w) => Desktop.Panes(w).First(p => p.IsActive);

    /// <summary>
    /// VirtualRoots is a delegate called each time, and the first root whose name starts with the
    /// text is taken.
    /// </summary>
    static InvFolder Virtual(PaneControl p, string name) => p.Model!.VirtualRoots!().First(f => f.Name.StartsWith(name));

    /// <summary>Opens a virtual folder in the active pane and puts the cursor on the row named so.</summary>
    static async Task<InvEntry> Row(MainWindow w, string folder, string name)
    {
        var p = Pane(w);
        var f = Virtual(p, folder);
        // The folder is opened only when the pane is not on it already.
        if (p.CurrentFolder != f) p.Navigate(f);
        InvEntry? row = null;
        // Rows are matched by name prefix, so a longer name beginning with the text also matches.
        await Until(w, () => (row = f.Items.FirstOrDefault(i => i.Name.StartsWith(name))) != null, name + " in " + folder);
        p.Navigate(f, row!.Id);
        return row;
    }

    /// <summary>Goes down to a line of a menu dialog (the F4 lists) and takes it with Enter.</summary>
    static async Task Pick(MainWindow w, string title, string line)
    {
        // The menu dialog is found by its exact title.
        var d = await Dialog(w, title);
        var list = d.GetVisualDescendants().OfType<ListBox>().First();
        // Lines are compared by their ToString text.
        var labels = list.ItemsSource!.Cast<object>().Select(o => o.ToString()).ToList();
        Assert.Contains(line, labels);
        // Down is pressed as many times as the line's index, which assumes the selection starts on
        // the first line; the assertion checks it.
        for (var i = 0; i < labels.IndexOf(line); i++) d.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.Equal(line, list.SelectedItem);
        d.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
    }

    static void Press(MainWindow w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        // The window is activated and the pane focused so the key reaches the pane's handlers.
        w.Activate();
        Pane(w).Focus();
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// <summary>Types a /command into the window's command line ("/" in a pane opens it) and runs it with Enter.</summary>
    static async Task Command(MainWindow w, string line)
    {
        // The command line text box is read from a private field of MainWindow.
        var box = (TextBox)typeof(MainWindow).GetField("_cmd", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
        w.Activate();
        Pane(w).Focus();
        // A typed "/" in a focused pane moves focus to the command line.
        w.KeyTextInput("/");
        await Until(w, () => box.IsFocused, "the command line");
        box.Text = line;
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
        // The command counts as taken once the box is empty or has lost focus.
        await Until(w, () => box.Text?.Length is null or 0 || !box.IsFocused, "the command taken");
    }

    /// <summary>Whether the window said so since it opened: its bottom line keeps a backlog (Ctrl+M).</summary>
    static bool Said(MainWindow w, Func<string, bool> what) => Messages(w).Any(what);

    /// <summary>
    /// The private message list is read and its texts copied to a new list, so messages added later
    /// do not change it.
    /// </summary>
    static IEnumerable<string> Messages(MainWindow w) =>
        ((List<(DateTime when, string text)>)typeof(MainWindow).GetField("_messages", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!)
            .Select(m => m.text).ToList();

    /// <summary>
    /// Owned windows and the windows they own in turn, two levels deep.
    /// </summary>
    static IEnumerable<Window> Windows(MainWindow w) =>
        w.OwnedWindows.SelectMany(o => new[] { o }.Concat(o.OwnedWindows));

    static async Task<Window> Dialog(MainWindow w, Func<Window, bool> which, string what = "the dialog")
    {
        Window? d = null;
        // The last visible match in that order is taken, and it is kept by the lambda.
        await Until(w, () => (d = Windows(w).LastOrDefault(x => x.IsVisible && which(x))) != null, what);
        return d!;
    }

    /// <summary>
    /// Matches the title exactly and uses it as the timeout description.
    /// </summary>
    static Task<Window> Dialog(MainWindow w, string title) => Dialog(w, d => d.Title == title, title);

    /// <summary>Every text the window shows, for checks.</summary>
    static string Text(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
        .Concat(d.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)));

    /// <summary>
    /// Underscores are removed from labels before comparing, and Click is raised directly on the
    /// first matching button.
    /// </summary>
    static void Click(Window d, string label) =>
        d.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string)?.Replace("_", "") == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The answer goes into the dialog's first text box, then OK is clicked.
    /// </summary>
    static async Task Answer(MainWindow w, string title, string text)
    {
        var d = await Dialog(w, title);
        d.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Click(d, "OK");
    }

    /// <summary>
    /// Matches the question by its exact title.
    /// </summary>
    static Task Confirm(MainWindow w, string title) => Confirm(w, d => d.Title == title, title);

    /// <summary>
    /// Confirm always clicks Yes on the matching dialog.
    /// </summary>
    static async Task Confirm(MainWindow w, Func<Window, bool> which, string what = "the question") => Click(await Dialog(w, which, what), "Yes");
}
