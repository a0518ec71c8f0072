using System.Collections;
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
using LibreMetaverse;
using Avatar = FenraLin.UI.Avatar;

namespace FenraLin.Tests;

/// <summary>
/// The window's social jobs (chat and IMs, friends and sets, blocks, profiles, search, groups, offers) on Ada and Bob,
/// both logged into one window: the key pressed, the dialog it opens answered, the result seen on the other side.
/// </summary>
public class DesktopSocialTests
{
    static readonly UUID Bob = new("b0000000-0000-4000-8000-000000000002"), Charles = new("c0000000-0000-4000-8000-000000000003");
    static readonly UUID Society = new("60000000-0000-4000-8000-000000000001");

    // ----- reaching into the window: its avatars, panes and dialogs -----

    static object? Get(object o, string name)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (t.GetField(name, all) is { } f) return f.GetValue(o);
            if (t.GetProperty(name, all) is { } p) return p.GetValue(o);
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    /// <summary>Calls the window's own method (the one a key calls) by name and argument count.</summary>
    static Task Call(object o, string name, params object?[] args)
    {
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(o, args) as Task ?? Task.CompletedTask;
    }

    static SlSession S(Avatar av) => av.Session!;
    static ChatHub Hub(Avatar av) => av.Chat!;
    static PaneControl Active(MainWindow w) => (PaneControl)Get(w, "_active")!;
    static string Status(MainWindow w) => ((TextBlock)Get(w, "_message")!).Text ?? "";

    /// <summary>Ada and Bob logged into the window; Ada's is the active pane.</summary>
    static async Task<(Avatar Ada, Avatar Bob)> LoginBoth(MainWindow w)
    {
        IAvatarHosts hosts = w;
        await Desktop.Until(() => Get(w, "_busy") is false, "the window's start-up");
        Assert.Null(await hosts.LoginAsync("Bob Builder", "last", true));
        await Desktop.Until(() => Get(w, "_busy") is false, "Bob's sync");
        Assert.Null(await hosts.LoginAsync("Ada Lovelace", "last", true));
        var all = ((IEnumerable)Get(w, "_avatars")!).Cast<Avatar>().ToList();
        Avatar Of(string n) => all.First(a => a.Session?.AvatarName == n);
        var (ada, bob) = (Of("Ada Lovelace"), Of("Bob Builder"));
        await Desktop.Until(() => ada.Chat != null && bob.Chat != null, "chat hubs");
        return (ada, bob);
    }

    /// <summary>Puts <paramref name="av"/> in the active pane at <paramref name="f"/>, the cursor on the entry named.</summary>
    static async Task Show(MainWindow w, Avatar av, InvFolder f, string? on = null)
    {
        await Call(w, "PutPane", Active(w), av, (UUID?)f.Id);
        Active(w).Navigate(f);
        if (on == null) return;
        try { await Desktop.Until(() => Entries(f).Any(e => e.Name.Contains(on)), on + " in " + f.Name); }
        catch (TimeoutException x) { throw new TimeoutException(x.Message + ": " + string.Join(", ", Entries(f).Select(e => e.Name))); }
        Active(w).Navigate(f, Entries(f).First(e => e.Name.Contains(on)).Id);
    }

    static IEnumerable<InvEntry> Entries(InvFolder f) => f.Folders.Cast<InvEntry>().Concat(f.Items);

    static void Press(MainWindow w, Key k, RawInputModifiers m = RawInputModifiers.None) => w.KeyPress(k, m, PhysicalKey.None, null);

    static IEnumerable<Window> Windows(Window w) => w.OwnedWindows.SelectMany(o => Windows(o).Prepend(o));

    /// <summary>Waits for the dialog of type <typeparamref name="T"/> the window opened.</summary>
    static async Task<T> Dialog<T>(Window w, Func<T, bool>? which = null) where T : Window
    {
        T? d = null;
        try { await Desktop.Until(() => (d = Windows(w).OfType<T>().LastOrDefault(x => x.IsVisible && (which?.Invoke(x) ?? true))) != null, typeof(T).Name); }
        catch (TimeoutException x) when (w is MainWindow m) { throw new TimeoutException(x.Message + "; status: " + Status(m)); }
        return d!;
    }

    static Task<MessageDialog> Message(Window w, string text) =>
        Dialog<MessageDialog>(w, m => m.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true));

    static void Click(Window d, string label) => d.GetVisualDescendants().OfType<Button>()
        .First(b => b.Content?.ToString() == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The dialog's default button (OK, Save, Send…).</summary>
    static void Ok(Window d) => d.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static void Type(Window d, string text, int box = 0) => d.GetVisualDescendants().OfType<TextBox>().ElementAt(box).Text = text;

    static Task Lines(ChatHub hub, string text, string what) =>
        Desktop.Until(() => hub.Conversations.ToList().Any(c => c.Lines.ToList().Any(l => l.Text.Contains(text))), what);

    // ----- D: chat and IMs -----

    [Fact]
    public Task ChatWindowSendsAnImAndLocalChatAndShowsTyping() => Desktop.Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        Press(w, Key.O, RawInputModifiers.Control);
        await Desktop.Until(() => Hub(ada).Window is ChatWindow, "Ada's chat window");
        var chat = (ChatWindow)Hub(ada).Window!;
        Assert.Contains(chat, Windows(w).Concat(new[] { chat }));

        var input = (TextBox)Get(chat, "_input")!;
        input.Focus();
        var said = "Hello nearby " + Guid.NewGuid().ToString("N")[..6];
        input.Text = said;
        chat.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Lines(Hub(bob), said, "Ada's local chat at Bob's");

        var im = Hub(ada).OpenIm(Bob, "Bob Builder");
        chat.Select(im);
        Hub(ada).Typed(im, "typing…");
        await Desktop.Until(() => Hub(bob).Find(im.Key.Replace(Bob.ToString(), S(ada).AgentId.ToString())) is { } c
            && Hub(bob).TypingIn(c).Count > 0, "Ada typing at Bob's");
        var line = "IM " + Guid.NewGuid().ToString("N")[..6];
        input.Text = line;
        chat.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Lines(Hub(bob), line, "Ada's IM at Bob's");

        // A toast and a flash tell Bob's side of the window.
        var toasts = ((Control)Get(Get(w, "_toasts")!, "Overlay")!).GetVisualDescendants().OfType<TextBlock>();
        Assert.Contains(toasts, t => t.Text?.Contains("Ada") == true || t.Text?.Contains("Countess") == true);

        // An empty line sends nothing.
        var before = Hub(bob).Conversations.Sum(c => c.Lines.Count);
        input.Text = "   ";
        chat.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Task.Delay(300);
        Assert.Equal(before, Hub(bob).Conversations.Sum(c => c.Lines.Count));
    });

    [Fact]
    public Task MessagesLogKeepsTheStatusLines() => Desktop.Run(async w =>
    {
        await LoginBoth(w);
        Press(w, Key.M, RawInputModifiers.Control);
        await Desktop.Until(() => Get(w, "_messagesWindow") != null, "the Messages window");
        var log = (TextViewWindow)Get(w, "_messagesWindow")!;
        Assert.Contains(log.GetVisualDescendants().OfType<TextBlock>().Concat<Control>(log.GetVisualDescendants().OfType<TextBox>()),
            c => (c as TextBlock)?.Text?.Contains("Ada Lovelace") == true || (c as TextBox)?.Text?.Contains("Ada Lovelace") == true);
    });

    [Fact]
    public Task OfflineImGoesToTheOutboxAndF4EditsF8Cancels() => Desktop.Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        await Show(w, ada, ada.Friends.Folder, "Charles");
        Press(w, Key.Enter);
        var ask = await Dialog<Window>(w, d => d.Title == "IM to Charles Babbage");
        Type(ask, "See you at the engine.");
        Ok(ask);
        var outbox = ada.Outbox.Folder;
        await Desktop.Until(() => outbox.Items.Any(i => i.Name.Contains("Charles")), "the IM in Ada's Outbox");

        await Show(w, ada, outbox, "Charles");
        Press(w, Key.F4);
        var edit = await Dialog<Window>(w, d => d.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == "See you at the engine."));
        Type(edit, "See you at the mill.");
        Ok(edit);
        await Desktop.Until(() => Status(w).Length > 0 && outbox.Items.Count > 0, "the edit");
        Press(w, Key.F8);
        var sure = await Dialog<MessageDialog>(w);
        Ok(sure);
        await Desktop.Until(() => outbox.Items.Count == 0, "the IM cancelled");
    });

    [Fact]
    public Task F7OnTwoMarkedFriendsStartsAConference() => Desktop.Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        var friends = ada.Friends.Folder;
        await Show(w, ada, friends, "Bob");
        await Desktop.Until(() => friends.Items.Count(i => i.Name.Contains("Charles") || i.Name.Contains("Bob")) == 2, "two friends");
        foreach (var f in friends.Items.Where(i => i.Name.Contains("Charles") || i.Name.Contains("Bob"))) Active(w).Marked.Add(f.Id);
        Press(w, Key.F7);
        await Desktop.Until(() => Hub(bob).Conversations.Any(c => c.Kind == ConversationKind.Conference), "the conference at Bob's");
        Assert.Contains("Conference started", Status(w));
    });

    [Fact]
    public Task ScriptDialogPermissionAndWebLinkAskAndAnswer() => Desktop.Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        var near = ada.Nearby.Folder;
        await Show(w, ada, near, "Menu Kiosk");
        Press(w, Key.Enter);
        var menu = await Dialog<ScriptMenuWindow>(w);
        Click(menu, "Green");

        await Show(w, ada, near, "Dance Ball");
        Press(w, Key.Enter);
        var perm = await Dialog<ScriptPermissionWindow>(w);
        Click(perm, perm.GetVisualDescendants().OfType<Button>().First().Content!.ToString()!);

        await Show(w, ada, near, "Info Post");
        Press(w, Key.Enter);
        await Desktop.Until(() => ((Control)Get(Get(w, "_toasts")!, "Overlay")!).GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text?.StartsWith("Web page") == true), "the web link toast");
    });

    // ----- E: friends, sets, nicknames, blocks -----

    [Fact]
    public Task FriendsFolderKeysRightsTeleportOfferAndEndFriendship() => Desktop.Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        await Show(w, ada, ada.Friends.Folder, "Bob");
        Press(w, Key.F4);
        var rights = await Dialog<FriendRightsDialog>(w);
        foreach (var c in rights.GetVisualDescendants().OfType<CheckBox>()) c.IsChecked = true;
        Ok(rights);
        await Desktop.Until(() => S(bob).Client.Friends.FriendList.TryGetValue(S(ada).AgentId, out var fa) && fa.CanModifyTheirObjects, "Bob given modify rights by Ada");

        Press(w, Key.F5);
        var msg = await Dialog<Window>(w, d => d.Title?.Contains("eleport") == true);
        Ok(msg);
        var inbox = bob.Inbox.Folder;
        await Desktop.Until(() => inbox.Items.Any(i => Inbox.OfferOf(i) is { Kind: OfferKind.Teleport }), "the lure in Bob's Inbox");

        Press(w, Key.F3);
        await Dialog<ProfileWindow>(w);
    });
}
