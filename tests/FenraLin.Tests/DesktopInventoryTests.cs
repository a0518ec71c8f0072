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

        Go(left, "Scripts");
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

    // ---- helpers: the window as a user drives it ----

    static async Task<InventoryModel> Login(MainWindow w, string who)
    {
        IAvatarHosts hosts = w;
        var error = await hosts.LoginAsync(who, "last", true);
        Assert.True(error is null, error);
        var session = hosts.Find(EventLog.Key(who))!.Session;
        await Desktop.Until(() => Pane(w).Model is { } m && m.AgentId == session.AgentId && m.Folders.Values.Any(f => f.Name == "Notecards"), who + "'s inventory");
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
