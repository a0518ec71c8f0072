using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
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
        var s = await Login(w, "Ada Lovelace");
        Press(w, Key.G, RawInputModifiers.Control);
        await Answer(w, "Go to", "Nowhere Atoll");
        await Until(w, () => Status(w).StartsWith("Teleport failed"), "the refusal");
        Assert.Contains("Ada Isle", s.RegionName);

        Press(w, Key.G, RawInputModifiers.Control);
        await Answer(w, "Go to", "Builder Bay 128 128 25");
        await Until(w, () => s.RegionName == "Builder Bay", "the teleport");
        await Until(w, () => Status(w).Contains("is in Builder Bay"), "the status");

        Press(w, Key.H, RawInputModifiers.Control);
        await Confirm(w, "Teleport");
        await Until(w, () => s.RegionName == "Ada Isle", "going home");

        await Command(w, "/sethome");
        await Confirm(w, "Set home");
        await Until(w, () => Status(w).StartsWith("Asked to make"), "set home");
    });

    [Fact]
    public Task LandmarkHereWhereAmIAndAboutLandShowThePlace() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var name = "Landmark " + Guid.NewGuid().ToString("N")[..6];
        Press(w, Key.L, RawInputModifiers.Control);
        await Answer(w, "Landmark here", name);
        await Until(w, () => Pane(w).Model!.Items.Values.Any(i => i.Name == name && i.Type == "landmark"), "the landmark in Landmarks");

        Press(w, Key.I, RawInputModifiers.Control);
        var where = await Dialog(w, d => d.Title?.Contains("Where") == true || Text(d).Contains("Region"));
        Assert.Contains("Ada Isle", Text(where));
        where.Close();

        Press(w, Key.L, RawInputModifiers.Control | RawInputModifiers.Shift);
        var land = await Dialog(w, d => d.GetType().Name == "AboutLandWindow");
        await Until(w, () => Text(land).Contains(s.CurrentParcel?.Name ?? "?"), "the parcel in About Land");
        foreach (var tab in land.GetVisualDescendants().OfType<TabItem>().ToList()) tab.IsSelected = true;
        land.Close();
    });

    [Fact]
    public Task PlacesFolderTeleportsAndForgets() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        var p = Pane(w);
        var places = Virtual(p, "Places");
        await s.TeleportAsync(new Slurl("Builder Bay", 128, 128, 25));
        await Until(w, () => places.Items.Any(i => i.Name.Contains("Builder Bay")), "Builder Bay in Places");
        await s.TeleportAsync(new Slurl("Ada Isle", 100, 100, 25));
        p.Navigate(places, places.Items.First(i => i.Name.Contains("Builder Bay")).Id);
        Press(w, Key.Enter);
        await Confirm(w, "Teleport");
        await Until(w, () => s.RegionName == "Builder Bay", "the teleport from Places");

        var count = places.Items.Count;
        p.Navigate(places, places.Items.First().Id);
        Press(w, Key.F8);
        await Until(w, () => places.Items.Count == count - 1, "the place forgotten");
    });

    // ---- objects nearby ----

    [Fact]
    public Task NearbyEnterTouchesF3ShowsAndF4ListsWhatToDo() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        await Row(w, "Nearby", "Welcome Board");
        Press(w, Key.Enter);
        await Until(w, () => Status(w).StartsWith("Touched Welcome Board"), "the touch");
        Press(w, Key.F3);
        var details = await Dialog(w, "Welcome Board");
        Assert.Contains("Touch for a welcome.", Text(details));
        details.Close();

        Press(w, Key.F4);
        await Pick(w, "Welcome Board", "Sit here");
        await Until(w, () => s.Client.Self.SittingOn != 0, "sitting on the board");
        await Command(w, "/stand");
        await Until(w, () => s.Client.Self.SittingOn == 0, "standing up");

        await Row(w, "Nearby", "Tip Jar");
        Press(w, Key.F4);
        await Pick(w, "Tip Jar", "Pay…");
        var pay = await Dialog(w, d => d is PayDialog);
        var before = s.Balance;
        Click(pay, "Pay L$10");
        await Until(w, () => s.Balance == before - 10, "L$10 paid into the jar");
    });

    [Fact]
    public Task SitTouchAndBuyByNameAndTheirRefusals() => Desktop.Run(async w =>
    {
        var s = await Login(w, "Ada Lovelace");
        await Command(w, "/buy Welcome Board");
        await Until(w, () => Status(w).Contains("sale", StringComparison.OrdinalIgnoreCase), "the not-for-sale refusal");
        await Command(w, "/touch Nothing Such");
        await Until(w, () => Status(w).Contains("Nothing Such"), "the no-such-object refusal");

        await Command(w, "/touch Welcome Board");
        await Until(w, () => Status(w).StartsWith("Touched Welcome Board"), "the touch by name");
        await Command(w, "/sit Ada's bench");
        await Until(w, () => s.Client.Self.SittingOn != 0, "sitting on the bench");
        await Command(w, "/stand");
        await Until(w, () => s.Client.Self.SittingOn == 0, "standing up");

        var chairs = Pane(w).Model!.Items.Values.Count(i => i.Name == "Chair for sale");
        await Command(w, "/buy Chair for sale");
        await Confirm(w, d => Text(d).Contains("L$25"));
        await Until(w, () => Pane(w).Model!.Items.Values.Count(i => i.Name == "Chair for sale") == chairs + 1, "the chair in inventory");
    });

    // ---- helpers: the window as a user drives it ----

    static async Task<SlSession> Login(MainWindow w, string who)
    {
        IAvatarHosts hosts = w;
        // A new window reopens the last caches first; the login waits for that, as its message asks.
        string? error = null;
        for (var i = 0; i < 100 && (error = await hosts.LoginAsync(who, "last", true)) is { } e && e.Contains("busy"); i++) await Task.Delay(100);
        Assert.True(error is null, error);
        await Until(w, () => Pane(w).Model?.Folders.Values.Any(f => f.Name == "Notecards") == true, who + "'s inventory");
        return hosts.Find(EventLog.Key(who))!.Session;
    }

    /// <summary>Waits for <paramref name="done"/>; a timeout tells the window's last message.</summary>
    static async Task Until(MainWindow w, Func<bool> done, string what)
    {
        for (var t = DateTime.UtcNow.AddSeconds(15); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > t) throw new TimeoutException($"Timed out waiting for {what} (the window says: {Status(w)})");
    }

    static PaneControl Pane(MainWindow w) => Desktop.Panes(w).First(p => p.IsActive);

    static InvFolder Virtual(PaneControl p, string name) => p.Model!.VirtualRoots!().First(f => f.Name.StartsWith(name));

    /// <summary>Opens a virtual folder in the active pane and puts the cursor on the row named so.</summary>
    static async Task<InvEntry> Row(MainWindow w, string folder, string name)
    {
        var p = Pane(w);
        var f = Virtual(p, folder);
        if (p.CurrentFolder != f) p.Navigate(f);
        InvEntry? row = null;
        await Until(w, () => (row = f.Items.FirstOrDefault(i => i.Name.StartsWith(name))) != null, name + " in " + folder);
        p.Navigate(f, row!.Id);
        return row;
    }

    /// <summary>Picks a line of a menu dialog (the F4 lists) and presses OK.</summary>
    static async Task Pick(MainWindow w, string title, string line)
    {
        var d = await Dialog(w, title);
        var list = d.GetVisualDescendants().OfType<ListBox>().First();
        var labels = list.ItemsSource!.Cast<object>().Select(o => o.ToString()).ToList();
        Assert.Contains(line, labels);
        list.SelectedIndex = labels.IndexOf(line);
        Click(d, "OK");
    }

    static void Press(MainWindow w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        Pane(w).Focus();
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// <summary>Types a /command into the active pane's command line and runs it.</summary>
    static async Task Command(MainWindow w, string line)
    {
        Pane(w).Focus();
        w.KeyTextInput("/");
        await Until(w, () => w.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsFocused), "the command line");
        var box = w.GetVisualDescendants().OfType<TextBox>().First(t => t.IsFocused);
        box.Text = line;
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
    }

    static string Status(MainWindow w) =>
        ((TextBlock)typeof(MainWindow).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Text ?? "";

    static IEnumerable<Window> Windows(MainWindow w) =>
        w.OwnedWindows.SelectMany(o => new[] { o }.Concat(o.OwnedWindows));

    static async Task<Window> Dialog(MainWindow w, Func<Window, bool> which, string what = "the dialog")
    {
        Window? d = null;
        await Until(w, () => (d = Windows(w).LastOrDefault(x => x.IsVisible && which(x))) != null, what);
        return d!;
    }

    static Task<Window> Dialog(MainWindow w, string title) => Dialog(w, d => d.Title == title, title);

    /// <summary>Every text the window shows, for checks.</summary>
    static string Text(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
        .Concat(d.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)));

    static void Click(Window d, string label) =>
        d.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string)?.Replace("_", "") == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Answer(MainWindow w, string title, string text)
    {
        var d = await Dialog(w, title);
        d.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Click(d, "OK");
    }

    static async Task Confirm(MainWindow w, string title) => Click(await Dialog(w, title), "Yes");

    static async Task Confirm(MainWindow w, Func<Window, bool> which) => Click(await Dialog(w, which), "Yes");
}
