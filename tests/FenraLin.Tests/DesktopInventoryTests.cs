using System.Reflection;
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
        var (left, right) = (Desktop.Panes(w)[0], Desktop.Panes(w)[1]);
        Go(left, "My Inventory", "Notecards");
        Press(w, Key.Enter);
        Assert.Equal("Notecards", left.CurrentFolder?.Name);
        Press(w, Key.Back);
        Assert.Equal("My Inventory", left.CurrentFolder?.Name);
        Press(w, Key.OemPipe, RawInputModifiers.Control);
        Assert.Null(left.CurrentFolder);

        Go(left, "My Inventory", "Scripts");
        Press(w, Key.Enter);
        Press(w, Key.Tab);
        Assert.True(right.IsActive);
        Press(w, Key.OemCloseBrackets, RawInputModifiers.Control);
        Assert.Equal("Scripts", right.CurrentFolder?.Name);

        await Login(w, "Bob Builder");         // a second avatar goes into the active pane
        await Desktop.Until(() => right.Model != left.Model, "Bob in the right pane");
        var bobs = right.Model;
        Press(w, Key.U, RawInputModifiers.Control);
        Assert.Same(bobs, left.Model);

        await Command(w, "/sort date");
        Assert.Equal(SortMode.Date, right.Sort);
        await Command(w, "/sort name");
        Assert.Equal(SortMode.Name, right.Sort);
        Press(w, Key.T, RawInputModifiers.Control);
        Assert.True(right.ThumbView);
        Press(w, Key.T, RawInputModifiers.Control);
        Assert.False(right.ThumbView);
    });

    // ---- viewing and editing ----

    [Fact]
    public Task F3ViewsNotecardScriptAndTextureAndCtrlF3ShowsDetails() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var p = Pane(w);
        Go(p, "My Inventory", "Notecards", "Welcome to Ada Isle");
        Press(w, Key.F3);
        var view = await Dialog(w, "Welcome to Ada Isle");
        await Desktop.Until(() => Text(view).Contains("The garden is open to friends."), "the notecard's text");
        view.Close();

        Go(p, "My Inventory", "Scripts", "Hello script");
        Press(w, Key.F3);
        var script = await Dialog(w, "Hello script");
        Assert.Contains("touch_start", Text(script));
        script.Close();

        Go(p, "My Inventory", "Textures", "Gradient");
        Press(w, Key.F3);
        var picture = await Dialog(w, d => d.GetType().Name == "TextureViewWindow", "the texture viewer");
        picture.KeyPressQwerty(PhysicalKey.Equal, RawInputModifiers.None);
        picture.Close();

        Press(w, Key.F3, RawInputModifiers.Control);
        var info = await Dialog(w, d => d.GetType().Name == "InfoDialog", "the details");
        Assert.Contains("Gradient", Text(info));
        info.Close();
    });

    [Fact]
    public Task F3OnANotecardWithAnEmbeddedLandmarkTakesItOut() => Desktop.Run(async w =>
    {
        var m = await Login(w, "Ada Lovelace");
        int before = m.Items.Values.Count(i => i.Name == "Ada's Garden");
        Go(Pane(w), "My Inventory", "Notecards", "Places to visit");
        Press(w, Key.F3);
        var view = await Dialog(w, "Places to visit");
        await Desktop.Until(() => Text(view).Contains("embedded item"), "the embedded items note");
        view.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Click(await Dialog(w, d => d.GetType().Name == "EmbeddedItemsDialog", "the embedded items"), "OK");
        await Desktop.Until(() => m.Items.Values.Count(i => i.Name == "Ada's Garden") > before, "the landmark copied out", 20);
        view.Close();
    });

    [Fact]
    public Task F4EditsANotecardAndAScriptWhoseCompileErrorsAreListed() => Desktop.Run(async w =>
    {
        await Login(w, "Ada Lovelace");
        var line = "Edited " + Guid.NewGuid().ToString("N")[..6];
        Go(Pane(w), "My Inventory", "Notecards", "Shopping list");
        Press(w, Key.F4);
        var editor = await Dialog(w, "Editing Shopping list");
        await Desktop.Until(() => Text(editor).Contains("Punched cards"), "the notecard in the editor");
        editor.GetVisualDescendants().OfType<TextBox>().First().Text = line;
        editor.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        await Desktop.Until(() => !editor.IsVisible, "the editor closing on save");
        await Desktop.Until(() => Status(w).Contains("Done") || Status(w).Contains("Saved") || Status(w).Contains("1 change"), "the save");

        Go(Pane(w), "My Inventory", "Scripts", "Hello script");
        Press(w, Key.F4);
        var script = await Dialog(w, "Editing Hello script");
        await Desktop.Until(() => Text(script).Contains("touch_start"), "the script in the editor");
        script.GetVisualDescendants().OfType<TextBox>().First().Text = "default\n{\n    touch_start(integer n)\n    {\n}\n";
        script.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        var errors = script.GetVisualDescendants().OfType<ListBox>().First();
        await Desktop.Until(() => errors.IsVisible && errors.ItemCount > 0, "the compile error");
        Assert.Contains("Syntax error", Text(script) + string.Join("", errors.Items.OfType<ListBoxItem>().Select(i => i.Content)));
        script.Close();

        var view = await ReadAsync(w, "Ada Lovelace", "Shopping list");
        Assert.Contains(line, view);
    });

    // ---- helpers: the window as a user drives it ----

    static async Task<InventoryModel> Login(MainWindow w, string who)
    {
        IAvatarHosts hosts = w;
        var error = await hosts.LoginAsync(who, "last", true);
        Assert.True(error is null, error);
        var session = hosts.Find(EventLog.Key(who))!.Session;
        await Desktop.Until(() => Pane(w).Model is { } m && m.AgentId == session.AgentId && m.Folders.Values.Any(f => f.Name == "Notecards"), who + "'s inventory");
        Pane(w).Focus();       // as the login dialog leaves it
        return Pane(w).Model!;
    }

    /// <summary>Logs <paramref name="who"/> out and in again, and waits until the grid's copy shows <paramref name="stayed"/>.</summary>
    static async Task Relog(MainWindow w, string who, Func<InventoryModel, bool> stayed)
    {
        IAvatarHosts hosts = w;
        Assert.Null(await hosts.LogoutAsync(EventLog.Key(who)));
        var m = await Login(w, who);
        await Desktop.Until(() => stayed(Pane(w).Model!), "the change, after logging in again");
    }

    /// <summary>After logging out and in again, the notecard's text as F3 shows it, read from the grid.</summary>
    static async Task<string> ReadAsync(MainWindow w, string who, string name)
    {
        await Relog(w, who, m => m.Items.Values.Any(i => i.Name == name));
        var item = Pane(w).Model!.Items.Values.First(i => i.Name == name);
        var s = ((IAvatarHosts)w).Find(EventLog.Key(who))!.Session;
        return (await s.ReadTextAsync(item)).Item1 ?? "";
    }

    static PaneControl Pane(MainWindow w) => Desktop.Panes(w).First(p => p.IsActive);

    /// <summary>Opens the folder path in <paramref name="p"/> and puts the cursor on <paramref name="name"/> (the last
    /// step: a folder or an item).</summary>
    static InvEntry Go(PaneControl p, params string[] path)
    {
        InvFolder? at = null;
        InvEntry here = null!;
        for (var i = 0; i < path.Length; i++)
        {
            here = at == null
                ? p.Model!.Roots.First(f => f.Name == path[i])
                : (InvEntry?)at.Folders.FirstOrDefault(f => f.Name == path[i]) ?? at.Items.First(e => e.Name == path[i]);
            if (i < path.Length - 1) at = (InvFolder)here;
        }
        p.Navigate(at!, here.Id);
        return here;
    }

    static void Press(MainWindow w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// <summary>Types a /command into the active pane's command line and runs it.</summary>
    static async Task Command(MainWindow w, string line)
    {
        Pane(w).Focus();
        w.KeyTextInput("/");
        await Desktop.Until(() => w.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsFocused), "the command line");
        w.GetVisualDescendants().OfType<TextBox>().First(t => t.IsFocused).Text = line;
        Press(w, Key.Enter);
        await Task.Delay(100);
    }

    static string Status(MainWindow w) =>
        ((TextBlock)typeof(MainWindow).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Text ?? "";

    static async Task<Window> Dialog(MainWindow w, Func<Window, bool> which, string what = "the dialog")
    {
        Window? d = null;
        await Desktop.Until(() => (d = w.OwnedWindows.SelectMany(o => o.OwnedWindows.Prepend(o))
            .LastOrDefault(x => x.IsVisible && which(x))) != null, what);
        return d!;
    }

    static Task<Window> Dialog(MainWindow w, string title) => Dialog(w, d => d.Title?.StartsWith(title) == true, title);

    /// <summary>Every text the window shows, for checks.</summary>
    static string Text(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
        .Concat(d.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)));

    static void Click(Window d, string label) =>
        d.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string)?.Replace("_", "") == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Answer(MainWindow w, string title, string text, string ok = "OK")
    {
        var d = await Dialog(w, title);
        d.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Click(d, ok);
    }
}
