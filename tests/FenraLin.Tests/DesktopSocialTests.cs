/*
 * Runs the window's social features end to end, with Ada and Bob logged into one headless main
 * window against the test grid. Get and Call reach the window's private fields, properties and
 * methods by reflection. Simulated key presses and routed click events drive the window, and
 * dialogs are waited for among its owned windows. Most tests put an avatar's folder in the active
 * pane with the cursor on an entry, press a key and answer the dialog that opens. They then poll
 * the other avatar's session, chat hub or inbox until the effect shows. Run wraps Desktop.Run so
 * that ownerless chat and Messages windows close even when a test fails.
 */
using System.Collections;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FenraLin.Data;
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
    /// <summary>
    /// Fixed agent ids for Bob and Charles, who is the friend listed as Babbage below. Contact sets
    /// store their members as the string form of these ids.
    /// </summary>
    static readonly UUID Bob = new("b0000000-0000-4000-8000-000000000002"), Charles = new("c0000000-0000-4000-8000-000000000003");
    /// <summary>
    /// The Analytical Society's group id, used to ask Bob's session for that group's roles, profile
    /// and notices.
    /// </summary>
    static readonly UUID Society = new("60000000-0000-4000-8000-000000000001");

    // ----- reaching into the window: its avatars, panes and dialogs -----

    static object? Get(object o, string name)
    {
        // Looks for an instance field first, then a property of the same name, public or not. A
        // name that matches neither gives null.
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        return o.GetType().GetField(name, all)?.GetValue(o) ?? o.GetType().GetProperty(name, all)?.GetValue(o);
    }

    /// <summary>Calls the window's own method (the one a key calls) by name and argument count.</summary>
    static Task Call(object o, string name, params object?[] args)
    {
        // The first method that matches both the name and the parameter count is taken, so
        // overloads with the same count can't be told apart. A method that returns no Task, void
        // included, yields a completed task.
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(o, args) as Task ?? Task.CompletedTask;
    }

    static SlSession S(Avatar av) => av.Session!;
    static ChatHub Hub(Avatar av) => av.Chat!;
    /// <summary>
    /// Read from the private _active field on every call, so it follows pane switches.
    /// </summary>
    static PaneControl Active(MainWindow w) => (PaneControl)Get(w, "_active")!;
    /// <summary>
    /// The status bar text, or an empty string when the TextBlock holds null.
    /// </summary>
    static string Status(MainWindow w) => ((TextBlock)Get(w, "_message")!).Text ?? "";

    /// <summary>Desktop.Run, closing the chat and Messages windows the test opened (they have no owner).</summary>
    static Task Run(Func<MainWindow, Task> work) => Desktop.Run(async w =>
    {
        // The finally block closes each avatar's chat window and the Messages window. The as-cast
        // skips the ones that were never opened, so a failing test doesn't leave them open.
        try { await work(w); }
        finally { foreach (var c in ((IEnumerable)Get(w, "_avatars")!).Cast<Avatar>().Select(a => a.Chat?.Window).Append(Get(w, "_messagesWindow"))) (c as Window)?.Close(); }
    });

    /// <summary>Ada and Bob logged into the window; Ada's is the active pane.</summary>
    static async Task<(Avatar Ada, Avatar Bob)> LoginBoth(MainWindow w)
    {
        IAvatarHosts hosts = w;
        // Each login waits for _busy to go false first: start-up before Bob's login, and Bob's
        // sync before Ada's. That way the second login starts on an idle window.
        await Desktop.Until(() => Get(w, "_busy") is false, "the window's start-up");
        Assert.Null(await hosts.LoginAsync("Bob Builder", "last", true));
        await Desktop.Until(() => Get(w, "_busy") is false, "Bob's sync");
        Assert.Null(await hosts.LoginAsync("Ada Lovelace", "last", true));
        var all = ((IEnumerable)Get(w, "_avatars")!).Cast<Avatar>().ToList();
        // Avatars are matched by session name, so the order of the window's list doesn't matter.
        Avatar Of(string n) => all.First(a => a.Session?.AvatarName == n);
        var (ada, bob) = (Of("Ada Lovelace"), Of("Bob Builder"));
        // Chat hubs appear after login, so both must exist before the tests call Hub.
        await Desktop.Until(() => ada.Chat != null && bob.Chat != null, "chat hubs");
        return (ada, bob);
    }

    /// <summary>Puts <paramref name="av"/> in the active pane at <paramref name="f"/>, the cursor on the entry named.</summary>
    static async Task Show(MainWindow w, Avatar av, InvFolder f, string? on = null)
    {
        // The folder id is passed as a nullable UUID, and Call finds PutPane by its name and its
        // three arguments.
        await Call(w, "PutPane", Active(w), av, (UUID?)f.Id);
        Active(w).Navigate(f);
        Active(w).Focus();
        // Without a name, the cursor stays where Navigate put it.
        if (on == null) return;
        // Entries arrive asynchronously, so the test waits for one whose name contains the text,
        // then puts the cursor on the first such entry. Because the match is by substring, "Bob"
        // finds Bob Builder.
        await Wait(w, () => Entries(f).Any(e => e.Name.Contains(on)), on + " in " + f.Name);
        Active(w).Navigate(f, Entries(f).First(e => e.Name.Contains(on)).Id);
    }

    /// <summary>The key pressed on the entry named in <paramref name="f"/>, shown in the active pane.</summary>
    static async Task Press(MainWindow w, Avatar av, InvFolder f, string? on, Key k, RawInputModifiers m = RawInputModifiers.None)
    {
        // The two Press overloads differ: this one shows the folder first, while the other only
        // sends the key to the window.
        await Show(w, av, f, on);
        Press(w, k, m);
    }

    /// <summary>
    /// Subfolders come before items, so the name search in Show meets folders first.
    /// </summary>
    static IEnumerable<InvEntry> Entries(InvFolder f) => f.Folders.Cast<InvEntry>().Concat(f.Items);

    /// <summary>
    /// The key goes through the headless window to whatever has focus, which after Show is the
    /// active pane.
    /// </summary>
    static void Press(MainWindow w, Key k, RawInputModifiers m = RawInputModifiers.None) => w.KeyPress(k, m, PhysicalKey.None, null);

    /// <summary>
    /// Walks the owned windows depth first, listing each window before the windows it owns in turn,
    /// so a dialog opened from a profile window is found too.
    /// </summary>
    static IEnumerable<Window> Windows(Window w) => w.OwnedWindows.SelectMany(o => Windows(o).Prepend(o));

    /// <summary>Waits for the dialog of type <typeparamref name="T"/> the window opened.</summary>
    static async Task<T> Dialog<T>(Window w, Func<T, bool>? which = null) where T : Window
    {
        T? d = null;
        // The last visible match is taken, so the newest dialog wins when an older one of the same
        // type is still open. The assignment inside the lambda keeps the dialog that was found.
        await Desktop.Until(() => (d = Windows(w).OfType<T>().LastOrDefault(x => x.IsVisible && (which?.Invoke(x) ?? true))) != null, typeof(T).Name);
        return d!;
    }

    /// <summary>
    /// Finds a message dialog by a fragment of its text, not by its title.
    /// </summary>
    static Task<MessageDialog> Message(Window w, string text) =>
        Dialog<MessageDialog>(w, m => m.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true));

    /// <summary>
    /// Matches buttons on the string form of their content and clicks the first one with that
    /// label.
    /// </summary>
    static void Click(Window d, string label) => d.GetVisualDescendants().OfType<Button>()
        .First(b => b.Content?.ToString() == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The dialog's default button (OK, Save, Send…).</summary>
    static void Ok(Window d) => d.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Fills the dialog's first plain text box, then presses its default button.
    /// </summary>
    static void Answer(Window d, string text) { Type(d, text); Ok(d); }

    /// <summary>
    /// Text boxes inside a combo box are skipped, so box 0 is the dialog's first free text field
    /// and box 1 its second.
    /// </summary>
    static void Type(Window d, string text, int box = 0) =>
        d.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ComboBox>() == null).ElementAt(box).Text = text;

    /// <summary>Waits for <paramref name="done"/>; a timeout tells the window's last status lines.</summary>
    static async Task Wait(MainWindow w, Func<bool> done, string what)
    {
        // On timeout, the last six entries of the window's _messages list are added to the
        // exception message, so a failure shows what the window last reported.
        try { await Desktop.Until(done, what); }
        catch (TimeoutException x) { throw new TimeoutException(x.Message + "; said: " + string.Join(" | ", ((IEnumerable)Get(w, "_messages")!).Cast<object>().TakeLast(6))); }
    }

    /// <summary>Types a line into the chat window's input and presses Enter.</summary>
    static void Say(ChatWindow chat, string text)
    {
        var input = (TextBox)Get(chat, "_input")!;
        // The input gets focus before its text is set and Enter is pressed, so the Enter press
        // reaches it.
        input.Focus();
        input.Text = text;
        chat.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    /// <summary>Asks the grid (as the other avatar) until the answer shows the change.</summary>
    static async Task Asks(Func<Task<bool>> seen, string what)
    {
        // Polls every 200 ms for up to 15 seconds, asking the grid through the other avatar's
        // session. The check runs before the first delay, so a change that is already visible
        // returns at once.
        for (var t = DateTime.UtcNow.AddSeconds(15); !await seen(); await Task.Delay(200))
            if (DateTime.UtcNow > t) throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>
    /// The toast overlay inside the window's _toasts object, which the tests search for toast text
    /// and buttons.
    /// </summary>
    static Control Toasts(MainWindow w) => (Control)Get(Get(w, "_toasts")!, "Overlay")!;

    /// <summary>
    /// Passes as soon as any conversation in the hub, of any kind, holds a line that contains the
    /// text.
    /// </summary>
    static Task Lines(ChatHub hub, string text, string what) =>
        Desktop.Until(() => hub.Conversations.ToList().Any(c => c.Lines.ToList().Any(l => l.Text.Contains(text))), what);

    // ----- D: chat and IMs -----

    [Fact]
    public Task ChatWindowSendsAnImAndLocalChatAndShowsTyping() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        await Hub(bob).SendAsync(Hub(bob).Local, "Ada, tea at four?");  // a mention: a toast at Ada's
        // The toast text starts with the conversation and the sender, which tells this toast apart
        // from the others.
        await Desktop.Until(() => Toasts(w).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Local chat: Bob") == true), "the mention's toast");
        // Ctrl+O opens Ada's chat window, and the hub's Window property is set once that window
        // exists.
        Press(w, Key.O, RawInputModifiers.Control);
        await Desktop.Until(() => Hub(ada).Window is ChatWindow, "Ada's chat window");
        var chat = (ChatWindow)Hub(ada).Window!;
        // A random suffix makes the line unique, so only this send can satisfy the wait.
        var said = "Hello nearby " + Guid.NewGuid().ToString("N")[..6];
        Say(chat, said);
        await Lines(Hub(bob), said, "Ada's local chat at Bob's");
        // OpenIm returns the IM conversation with Bob, and Select puts it on show so the next line
        // goes to him.
        chat.Select(Hub(ada).OpenIm(Bob, "Bob Builder"));
        var line = "IM " + Guid.NewGuid().ToString("N")[..6];
        Say(chat, line);
        await Lines(Hub(bob), line, "Ada's IM at Bob's");
        // Typed reports typing in the conversation on show. Bob's hub must then list a typist in
        // the IM whose id is Ada's agent id.
        Hub(ada).Typed(chat.Showing, "typing…");
        await Desktop.Until(() => Hub(bob).Conversations.FirstOrDefault(c => c.Kind == ConversationKind.Im && c.Id == S(ada).AgentId) is { } c
            && Hub(bob).TypingIn(c).Count > 0, "Ada typing at Bob's");
        // A toast and a flash tell Bob's side of the window.
        Assert.Contains(Toasts(w).GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("Countess Ada") == true);
        // An empty line sends nothing.
        var before = Hub(bob).Conversations.Sum(c => c.Lines.Count);
        Say(chat, "   ");
        // A fixed pause, since nothing is sent and so there is no event to wait for.
        await Task.Delay(300);
        Assert.Equal(before, Hub(bob).Conversations.Sum(c => c.Lines.Count));
        // Ctrl+Tab goes to the next tab, Ctrl+W closes the one on show.
        var im = chat.Showing;
        chat.KeyPress(Key.Tab, RawInputModifiers.Control, PhysicalKey.Tab, null);
        Assert.NotSame(im, chat.Showing);
        // Ctrl+W acts on the tab on show, so the IM is selected again before it is closed.
        chat.Select(im);
        chat.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, null);
        Assert.False(im.Open);
    });

    [Fact]
    public Task MessagesLogKeepsTheStatusLines() => Run(async w =>
    {
        await LoginBoth(w);
        // Ctrl+M creates the Messages window and stores it in _messagesWindow.
        Press(w, Key.M, RawInputModifiers.Control);
        await Desktop.Until(() => Get(w, "_messagesWindow") != null, "the Messages window");
        var log = (TextViewWindow)Get(w, "_messagesWindow")!;
        // The log also holds status lines from before it was opened, such as the sync line written
        // at login.
        Assert.Contains(log.GetVisualDescendants().OfType<TextBox>(), t => t.Text?.Contains("Synced Ada Lovelace") == true);
    });

    [Fact]
    public Task OfflineImGoesToTheOutboxAndOutAtTheNextLogin() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        IAvatarHosts hosts = w;
        // With Ada logged out, IMs sent from her Friends folder wait in her Outbox.
        Assert.Null(await hosts.LogoutAsync(EventLog.Key("Ada Lovelace")));
        await Press(w, ada, ada.Friends.Folder, "Babbage", Key.Enter);
        Ok(await Dialog<InputDialog>(w));  // an empty IM queues nothing
        var outbox = ada.Outbox.Folder;
        Assert.Empty(ada.Outbox.Waiting);
        // Two IMs to Babbage are queued in this order, so the first Outbox entry matching Babbage
        // is "Never mind."
        foreach (var text in new[] { "Never mind.", "See you at the engine." })
        {
            await Press(w, ada, ada.Friends.Folder, "Babbage", Key.Enter);
            Answer(await Dialog<InputDialog>(w), text);
            await Wait(w, () => ada.Outbox.Waiting.Any(m => m.Text == text), "the IM in Ada's Outbox");
        }
        // F3 reads, F8 cancels, F4 edits.
        await Press(w, ada, outbox, "Babbage", Key.F3);
        Ok(await Message(w, "Never mind."));
        // F8 acts on the entry still under the cursor, which leaves the second IM as the only one.
        Press(w, Key.F8);
        await Wait(w, () => ada.Outbox.Waiting.Count == 1, "one cancelled");
        // F4 now opens the one remaining IM for editing.
        await Press(w, ada, outbox, "Babbage", Key.F4);
        var edit = await Dialog<InputDialog>(w);
        Answer(edit, "See you at the mill.");
        await Wait(w, () => ada.Outbox.Waiting.Single().Text == "See you at the mill.", "the edit");
        // Logging in again sends whatever is waiting in the Outbox.
        Assert.Null(await hosts.LoginAsync("Ada Lovelace", "last", true));
        await Wait(w, () => ada.Outbox.Waiting.Count == 0, "the Outbox sent");
        // The library's current World object is reached by reflection. Its OfflineIMs entry for
        // Charles must hold the edited line, which shows the IM went out to an avatar who is away.
        var world = System.Type.GetType("LibreMetaverse.World, LibreMetaverse")!.GetProperty("Current")!.GetValue(null)!;
        Assert.Contains(((IEnumerable)((IDictionary)Get(world, "OfflineIMs")!)[Charles]!).Cast<InstantMessage>(), m => m.Message == "See you at the mill.");
    });

    [Fact]
    public Task F7OnTwoMarkedFriendsStartsAConference() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        var friends = ada.Friends.Folder;
        await Show(w, ada, friends, "Babbage");
        await Press(w, ada, friends, "Bob", Key.Insert);  // Bob Builder, then Mr. Babbage under him
        // The second Insert needs no Show, because the cursor already stands on the next entry.
        Press(w, Key.Insert);
        // With two friends marked, F7 starts a conference and reports it in the status line.
        Press(w, Key.F7);
        await Wait(w, () => Status(w).Contains("Conference started"), "the conference");
        // The others hear of it with its first line, said in the chat window it opened on.
        var chat = (ChatWindow)Hub(ada).Window!;
        // The conference tab is the one on show, so Say sends into it.
        Assert.Equal(ConversationKind.Conference, chat.Showing.Kind);
        Say(chat, "Engines at noon");
        await Wait(w, () => Hub(bob).Conversations.Any(c => c.Kind == ConversationKind.Conference
            && c.Lines.Any(l => l.Text.Contains("Engines at noon"))), "the conference at Bob's");
    });

    [Fact]
    public Task ScriptDialogPermissionAndWebLinkAskAndAnswer() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        var near = ada.Nearby.Folder;
        // Enter on each of these nearby objects brings up a different prompt: a script menu, a
        // permission request and a web link toast.
        await Press(w, ada, near, "Menu Kiosk", Key.Enter);
        var menu = await Dialog<ScriptMenuWindow>(w);
        Click(menu, "Green");
        await Press(w, ada, near, "Dance Ball", Key.Enter);
        var perm = await Dialog<ScriptPermissionWindow>(w);
        // Clicks the permission dialog's first button, whatever its label is.
        Click(perm, perm.GetVisualDescendants().OfType<Button>().First().Content!.ToString()!);
        await Press(w, ada, near, "Info Post", Key.Enter);
        var toasts = Toasts(w);
        await Desktop.Until(() => toasts.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Web page") == true), "the web link toast");
        // The last Open… button belongs to the newest toast.
        toasts.GetVisualDescendants().OfType<Button>().Last(b => b.Content as string == "Open…").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Opening asks for confirmation with the host named, and the test declines it.
        Click(await Message(w, "ada-isle.standin.invalid"), "Don't open");
    });

    [Fact]
    public Task ALinkInChatAsksAndTrustsTheSite() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // A fresh host name on every run, so the trust check can't pass on a host saved earlier.
        var host = "tea-" + Guid.NewGuid().ToString("N")[..4] + ".standin.invalid";
        Press(w, Key.O, RawInputModifiers.Control);
        await Desktop.Until(() => Hub(ada).Window is ChatWindow, "Ada's chat window");
        var chat = (ChatWindow)Hub(ada).Window!;
        chat.Select(Hub(ada).Local);
        await Hub(bob).SendAsync(Hub(bob).Local, "Menu at https://" + host + "/menu");
        TextBlock? link = null;
        // The link is a TextBlock whose tooltip holds the URL, and the last match is the newest
        // line.
        await Desktop.Until(() => (link = chat.GetVisualDescendants().OfType<TextBlock>()
            .LastOrDefault(t => ToolTip.GetTip(t) is string tip && tip.Contains(host))) != null, "the link in Ada's chat");
        // A left-button press with a new pointer id is raised on the link, which opens a
        // LinkDialog owned by the chat window.
        link!.RaiseEvent(new PointerPressedEventArgs(link, new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true), chat, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        // The dialog is sought among the chat window's owned windows, not the main window's.
        var ask = await Dialog<LinkDialog>(chat);
        // Ticking the only visible check box and pressing OK must add the host to the window's
        // Prefs.TrustedSites.
        ask.GetVisualDescendants().OfType<CheckBox>().Single(c => c.IsVisible).IsChecked = true;
        Ok(ask);
        await Desktop.Until(() => ((Preferences)Get(w, "Prefs")!).TrustedSites.Contains(host), host + " trusted");
    });

    // ----- E: friends, sets, nicknames, blocks -----

    [Fact]
    public Task FriendsFolderKeysRightsTeleportOfferProfileAndIm() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // F4 on Bob opens the rights dialog. Every box is ticked, and the test waits until Bob's
        // friend list shows that Ada lets him modify her objects.
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.F4);
        var rights = await Dialog<FriendRightsDialog>(w);
        foreach (var c in rights.GetVisualDescendants().OfType<CheckBox>()) c.IsChecked = true;
        Ok(rights);
        await Desktop.Until(() => S(bob).Client.Friends.FriendList.TryGetValue(S(ada).AgentId, out var fa) && fa.CanModifyTheirObjects, "Bob given modify rights by Ada");
        // F5 on the same entry offers a teleport. The dialog is matched on "eleport" in its title,
        // so either capitalisation passes.
        Press(w, Key.F5);
        Ok(await Dialog<Window>(w, d => d.Title?.Contains("eleport") == true));
        await Desktop.Until(() => bob.Inbox.Offers.Any(o => o.Kind == OfferKind.Teleport), "the lure in Bob's Inbox");
        // F3 opens Bob's profile, which is closed at once. Focus goes back to the pane so that
        // Enter reaches it and opens an IM tab with Bob.
        Press(w, Key.F3);
        (await Dialog<ProfileWindow>(w)).Close();
        Active(w).Focus();
        Press(w, Key.Enter);
        await Wait(w, () => Hub(ada).Window is ChatWindow { Showing.Kind: ConversationKind.Im } c && c.Showing.Id == Bob, "the IM tab");
    });

    [Fact]
    public Task ContactSetsNicknameAndTheirKeys() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        // A function rather than a value, so each check calls ContactBook.For again instead of
        // holding one book object.
        var book = () => ContactBook.For(ada.AgentId);
        var set = "Engineers " + Guid.NewGuid().ToString("N")[..4];
        var sets = book().Sets.Count;
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        var adding = await Dialog<AddToSetDialog>(w);
        // Each list's selection is cleared, so no existing set is picked.
        foreach (var list in adding.GetVisualDescendants().OfType<ListBox>()) list.SelectedIndex = -1;
        Answer(adding, "");                                  // no name: nothing is added
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        Answer(await Dialog<AddToSetDialog>(w), set);
        await Wait(w, () => book().Find(set)?.Members.Contains(Bob.ToString()) == true, "Bob in the new set");
        // There must be exactly one more set than before: the one just named.
        Assert.Equal(sets + 1, book().Sets.Count);
        // The new set gets its own folder under SetsFolder, and it must not be the Searches
        // folder.
        await Wait(w, () => ada.Friends.SetsFolder.Folders.Any(f => f.Name.StartsWith(set) && f.Id != ada.Searches.Folder.Id), "the set's own folder");
        // Ctrl+Shift+N acts on the entry under the cursor, still Bob here, and asks for his
        // nickname.
        Press(w, Key.N, RawInputModifiers.Control | RawInputModifiers.Shift);
        Answer(await Dialog<InputDialog>(w), "Bobby");
        await Wait(w, () => book().Nickname(Bob) == "Bobby", "Bob's nickname");
        Press(w, Key.N, RawInputModifiers.Control | RawInputModifiers.Shift);
        Answer(await Dialog<InputDialog>(w), "");            // empty: the nickname goes
        await Wait(w, () => book().Nickname(Bob) == null, "no nickname");
        // F7 in Contact sets makes a set; F5 from Friends into the set shown in the other pane; F8 deletes it.
        var tea = "Tea " + Guid.NewGuid().ToString("N")[..4];
        await Press(w, ada, ada.Friends.SetsFolder, null, Key.F7);
        Answer(await Dialog<ContactSetDialog>(w), tea);
        await Wait(w, () => book().Find(tea) != null, "the new set " + tea);
        await Press(w, ada, ada.Friends.SetsFolder, tea, Key.Enter);
        // Activates whichever of _left and _right isn't active. The set stays shown in the other
        // pane while Friends comes up in this one.
        await Call(w, "ActivatePane", (PaneControl)Get(w, Active(w) == Get(w, "_left") ? "_right" : "_left")!);
        await Press(w, ada, ada.Friends.Folder, "Babbage", Key.F5);
        await Wait(w, () => book().Find(tea)?.Members.Contains(Charles.ToString()) == true, "Charles put into " + tea);
        await Press(w, ada, ada.Friends.SetsFolder.Folders.First(f => f.Name.StartsWith(tea)), null, Key.F7);  // a conference with the set: only Charles, and he's away
        await Wait(w, () => Status(w).StartsWith("Fewer than two of " + tea), "the refusal");
        // F8 on Babbage inside a set asks to take him out of that set, and doesn't end the
        // friendship.
        await Press(w, ada, ada.Friends.SetsFolder.Folders.First(f => f.Name.StartsWith(tea)), "Babbage", Key.F8);
        Ok(await Message(w, "out of " + tea));
        await Wait(w, () => book().Find(tea)?.Members.Count == 0, "Charles out of " + tea);
        // Ctrl+Shift+S on Charles: the arrows go through the sets, and Enter adds him to the one they stop on, not the first.
        await Press(w, ada, ada.Friends.Folder, "Babbage", Key.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        var picking = await Dialog<AddToSetDialog>(w);
        // Reads the set names from the dialog's single list, in display order.
        var names = picking.GetVisualDescendants().OfType<ListBox>().Single().Items.Cast<ListBoxItem>().Select(i => (string)i.Content!).ToList();
        // Pressing Down once per name is meant to reach the last set, and Up then steps back to
        // the target. With 4 names and tea at index 1, that is 4 presses of Down to index 3 and 2
        // of Up to index 1.
        for (var i = 0; i < names.Count; i++) picking.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.None, null);
        for (var i = names.IndexOf(tea); i < names.Count - 1; i++) picking.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.None, null);
        picking.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
        await Wait(w, () => book().Find(tea)?.Members.Contains(Charles.ToString()) == true, "Charles in " + tea);
        await Press(w, ada, ada.Friends.SetsFolder, tea, Key.F4);
        // The += renames the local variable as well, so the later lookups use the new name.
        Answer(await Dialog<ContactSetDialog>(w), tea += " and cake");
        await Wait(w, () => book().Find(tea) != null, "the set renamed");
        await Press(w, ada, ada.Friends.SetsFolder, tea, Key.F8);
        Ok(await Dialog<MessageDialog>(w));
        await Wait(w, () => book().Find(tea) == null, tea + " deleted");
        // A book whose file doesn't read is never saved over that file.
        var stranger = UUID.Random();
        var file = Path.Combine(ContactBook.Dir, stranger + ".json");
        // Writes a file that isn't valid JSON, under an id that no book has used.
        File.WriteAllText(file, "{ hand-edited");
        ContactBook.For(stranger).Save(stranger);
        // Loading and saving that book must leave the file exactly as it was written.
        Assert.Equal("{ hand-edited", File.ReadAllText(file));
    });

    [Fact]
    public Task ImportsFirestormsContactSets() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        // HOME is pointed at a temporary directory that holds another viewer's per-account
        // settings file. The finally block restores it and deletes the directory even when the
        // import fails.
        var home = Environment.GetEnvironmentVariable("HOME");
        var fake = Directory.CreateTempSubdirectory("fenralin-home").FullName;
        var set = "Firestorm set " + Guid.NewGuid().ToString("N")[..4];
        Directory.CreateDirectory(Path.Combine(fake, ".firestorm_x64", "ada_lovelace"));
        // The file lists one set whose friends map holds Charles's id, so the import should bring
        // in one set that contains him.
        File.WriteAllText(Path.Combine(fake, ".firestorm_x64", "ada_lovelace", "settings_friends_groups.xml"),
            $"<llsd><map><key>{set}</key><map><key>friends</key><map><key>{Charles}</key><boolean>1</boolean></map></map></map></llsd>");
        try
        {
            Environment.SetEnvironmentVariable("HOME", fake);
            await Show(w, ada, ada.Friends.Folder);
            // Started without awaiting, because the import waits on the confirmation dialog the
            // test answers first.
            var importing = Call(w, "ImportSetsAsync");
            Ok(await Message(w, "Bring in Ada Lovelace's contact sets"));
            await importing;
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); Directory.Delete(fake, true); }
        // The status and the book are checked after HOME is restored, once the import has
        // finished.
        Assert.StartsWith("Imported from Firestorm: 1 set(s)", Status(w));
        Assert.Contains(Charles.ToString(), ContactBook.For(ada.AgentId).Find(set)!.Members);
    });

    [Fact]
    public Task CtrlBBlocksAndTheBlockedFolderUnblocks() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        await Press(w, ada, ada.Friends.SetsFolder, null, Key.B, RawInputModifiers.Control);  // no one under the cursor: asked for a name
        Answer(await Dialog<InputDialog>(w), "Ada Lovelace");
        // Blocking one's own name is refused in the status line.
        await Wait(w, () => Status(w) == "You can't block yourself.", "the refusal");
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.B, RawInputModifiers.Control);
        Ok(await Message(w, "Block Bob"));
        await Wait(w, () => S(ada).IsBlocked(Bob), "Bob blocked");
        // F8 in the Blocked folder unblocks, after a confirmation.
        await Press(w, ada, ada.Blocked.Folder, "Bob", Key.F8);
        Ok(await Message(w, "Unblock"));
        await Wait(w, () => !S(ada).IsBlocked(Bob), "Bob unblocked");
    });

    [Fact]
    public Task ProfileWindowImsPaysAndAsksForATeleport() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.F3);
        var profile = await Dialog<ProfileWindow>(w);
        Click(profile, "Pay…");
        var pay = await Dialog<PayDialog>(w);
        // One more than Ada's balance makes the dialog show an error and disable its default
        // button.
        Type(pay, (S(ada).Balance + 1).ToString());  // more than the balance: refused in the dialog
        await Wait(w, () => pay.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "That's more than your balance."), "the refusal");
        Assert.False(pay.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).IsEnabled);
        // Bob's balance is read before paying, so the check is relative: 7 more than he had.
        var had = S(bob).Balance;
        Answer(pay, "7");
        await Wait(w, () => S(bob).Balance == had + 7, "L$7 at Bob's");
        // The profile window stays open, so its buttons can be clicked again after each
        // sub-dialog.
        Click(profile, "Request teleport");
        Ok(await Dialog<InputDialog>(w));
        await Wait(w, () => bob.Inbox.Offers.Any(o => o.Kind == OfferKind.TeleportRequest), "the request in Bob's Inbox");
        Click(profile, "Outfit");  // Bob wears nothing an outfit window could show
        // Either outcome passes: a status saying Bob wears nothing, or an outfit window.
        await Wait(w, () => Status(w).StartsWith("Nothing Bob") || Windows(w).OfType<OutfitWindow>().Any(), "the outfit");
        Click(profile, "IM");
        await Wait(w, () => Hub(ada).Window is ChatWindow { Showing.Kind: ConversationKind.Im } c && c.Showing.Id == Bob, "the IM tab");
    });

    [Fact]
    public Task F8EndsAFriendshipAndTheInboxAcceptsItOfferedAgain() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // F8 in Friends ends the friendship after a confirmation. Bob's session and then his
        // folders must show it, with Ada moved to his former friends.
        await Press(w, ada, ada.Friends.Folder, "Bob", Key.F8);
        Ok(await Message(w, "End your friendship with Bob"));
        await Wait(w, () => !S(bob).IsFriend(S(ada).AgentId), "the friendship ended at Bob's");
        await Wait(w, () => !bob.Friends.Folder.Items.Any(i => i.Name.Contains("Ada")) && bob.Friends.FormerFolder.Items.Any(i => i.Name.Contains("Ada")),
            "Ada among Bob's former friends");
        // From Bob's profile, friendship offered again; Bob answers it in his Inbox (Enter, OfferDialog).
        await Call(w, "ShowProfileAsync", ada, Bob, "Bob Builder", null);
        Click(await Dialog<ProfileWindow>(w), "Offer friendship");
        Ok(await Dialog<InputDialog>(w));
        // Bob's Inbox entry from Ada opens an OfferDialog whose OK accepts it. Both sessions must
        // then list each other as friends.
        await Press(w, bob, bob.Inbox.Folder, "Ada", Key.Enter);
        Ok(await Dialog<OfferDialog>(w));
        await Wait(w, () => S(ada).IsFriend(Bob) && S(bob).IsFriend(S(ada).AgentId), "friends again");
    });

    [Fact]
    public Task InboxKeysAcceptDeclineAndTeleportOffersByCommand() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // With no teleport offer waiting, /decline says so in the status line.
        Assert.StartsWith("No teleport offers", await Command(w, ada, "/decline"));
        // Bob gives Ada two things: F5 accepts the marked one, F8 declines the other.
        var gifts = bob.Model.Folders.Values.Where(f => !f.IsLibrary).SelectMany(f => f.Items)
            .Where(i => !i.IsLink && i.CreatorId == Bob).Take(2).ToList();  // Bob's own, so Ada's names stay unique
        // Each item goes from Bob straight to Ada, which puts an inventory offer in her Inbox.
        foreach (var item in gifts) S(bob).GiveItem(item, S(ada).AgentId);
        var inbox = ada.Inbox.Folder;
        await Wait(w, () => ada.Inbox.Offers.Count(o => o.Kind == OfferKind.Inventory && !o.Answered) >= 2, "two offers in Ada's Inbox");
        var (first, second) = (gifts[0].Name, gifts[1].Name);
        // Insert marks the first gift, and F5 accepts the marked offers after a confirmation. The
        // item must then appear in Ada's model.
        await Press(w, ada, inbox, first, Key.Insert);
        Press(w, Key.F5);
        Ok(await Dialog<MessageDialog>(w));
        await Wait(w, () => ada.Model.Items.Values.Any(i => i.Name == first), first + " in Ada's inventory");
        // F8 on the second gift declines that one offer. Its message is the item's name, which is
        // what the check below looks for.
        await Press(w, ada, inbox, second, Key.F8);
        Ok(await Message(w, "Decline 1 offer"));
        await Wait(w, () => !ada.Inbox.Offers.Any(o => o.Message == second), second + " declined");
        // A lure from Bob. /accept Bob is started without awaiting because it waits on the
        // confirmation answered next, and its returned status is checked afterwards.
        S(bob).OfferTeleport(S(ada).AgentId, "Come over");
        await Wait(w, () => ada.Inbox.Offers.Any(o => o.Kind == OfferKind.Teleport), "the lure");
        var accepting = Command(w, ada, "/accept Bob");
        Ok(await Message(w, "Teleport to Bob"));
        Assert.StartsWith("Teleporting to Bob", await accepting);
    });

    [Fact]
    public Task GiveToAskedNameGivesTheMarkedItem() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // Ada's own Notecards folder, not the library folder of the same name.
        var notes = ada.Model.Folders.Values.First(f => f.Name == "Notecards" && !f.IsLibrary);
        await Show(w, ada, notes, "Shopping list");
        // The item under the cursor is marked directly in the pane's Marked set.
        Active(w).Marked.Add(Active(w).Current!.Id);
        // Started without awaiting: it asks for the recipient's name, then confirms the marked
        // item, and it is awaited only after both dialogs are answered.
        var giving = Call(w, "GiveToNamedAsync", UUID.Zero, "", null);
        Answer(await Dialog<InputDialog>(w), "Bob Builder");
        Ok(await Message(w, "Shopping list"));
        await giving;
        await Wait(w, () => bob.Inbox.Offers.Any(o => o.Kind == OfferKind.Inventory && o.Message.Contains("Shopping list")), "the gift in Bob's Inbox");
    });

    [Fact]
    public Task MyProfileEditsTheAboutTextAndAddsAPick() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        await Call(w, "MyProfileAsync");
        var mine = await Dialog<ProfileWindow>(w);
        Click(mine, "Edit profile…");
        var edit = await Dialog<EditProfileDialog>(w);
        var about = "Writes programs " + Guid.NewGuid().ToString("N")[..4];
        ((TextBox)Get(edit, "_about")!).Text = about;
        Ok(edit);
        // Saved, the profile opens again with the new text, as Bob sees it too.
        var old = mine;
        // The predicate skips the window held before, so the reopened one is returned.
        mine = await Dialog<ProfileWindow>(w, p => p != old);
        Assert.Equal(about, (await S(bob).ProfileAsync(S(ada).AgentId))!.About);
        Click(mine, "New pick here…");
        var pick = await Dialog<PickDialog>(w);
        var name = "Pick " + Guid.NewGuid().ToString("N")[..4];
        Answer(pick, name);
        // The pick dialog hides itself once the pick is saved. The pick list is then polled from
        // the grid through Bob's session.
        await Desktop.Until(() => !pick.IsVisible, "the pick saved");
        await Asks(async () => (await S(bob).ProfileAsync(S(ada).AgentId))!.Picks.Any(p => p.Name == name), name + " in Ada's profile");
    });

    [Fact]
    public Task GridSearchFindsPeopleAndGroupsAndOpensTheHits() => Run(async w =>
    {
        var (ada, _) = await LoginBoth(w);
        // Kind index 0 searches people, 2 groups and 1 places, going by the hit kind each search
        // waits for.
        await Search(w, 0, "Babbage", DirKind.People);
        Press(w, Key.F3);
        await Dialog<ProfileWindow>(w, p => p.Title?.Contains("Babbage") == true);
        await Search(w, 2, "Analytical", DirKind.Groups);
        Press(w, Key.Enter);
        await Dialog<GroupInfoDialog>(w);
        await Search(w, 1, "Ada", DirKind.Places);
        Press(w, Key.F3);
        // A place's info window is matched by a title containing Ada that belongs to no profile
        // window.
        await Dialog<Window>(w, d => d.Title?.Contains("Ada") == true && d is not ProfileWindow);
        Press(w, Key.F, RawInputModifiers.Control);  // too short: the code's own refusal
        var d = await Dialog<GridSearchDialog>(w);
        Answer(d, "ab");
        await Wait(w, () => Status(w) == "The grid wants at least 3 letters to search for.", "the refusal");
    });

    /// <summary>Ctrl+F, the kind and words asked, and the cursor on the first hit of that kind.</summary>
    static async Task Search(MainWindow w, int kind, string text, DirKind hit)
    {
        Press(w, Key.F, RawInputModifiers.Control);
        var d = await Dialog<GridSearchDialog>(w);
        // The dialog's first combo box selects the search kind by index.
        d.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = kind;
        Answer(d, text);
        // Hits land as items in the active pane's current folder. GridSearchSpace.HitOf gives each
        // item's hit, and the wait ends when a hit of the wanted kind is there, which then gets
        // the cursor.
        await Wait(w, () => Active(w).CurrentFolder?.Items.Any(i => GridSearchSpace.HitOf(i)?.Kind == hit) == true, text + " found");
        Active(w).Navigate(Active(w).CurrentFolder!, Active(w).CurrentFolder!.Items.First(i => GridSearchSpace.HitOf(i)?.Kind == hit).Id);
    }

    /// <summary>A line typed on the window's command line, as the avatar <paramref name="av"/>; the status it leaves.</summary>
    static async Task<string> Command(MainWindow w, Avatar av, string line)
    {
        // The avatar goes into the active pane first, so the command line runs as that avatar. The
        // status line it leaves is the result.
        await Call(w, "PutPane", Active(w), av, null);
        await Call(w, "RunCommandLineAsync", line);
        return Status(w);
    }

    [Fact]
    public Task GroupRowsInfoManageChatTagMembersAndNotices() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        // Waits for Ada's Analytical group folder. Its rows (Info, Chat, tag, Members, Notices)
        // each open something on Enter.
        var group = await GroupFolder(w, ada);
        await Press(w, ada, group, "Info", Key.Enter);
        var info = await Dialog<GroupInfoDialog>(w);
        // The Manage… chooser is a message dialog that comes back after each sub-dialog, so it is
        // looked for again every time.
        Click(info, "Manage…");
        Click(await Message(w, "What would you like to change"), "Charter…");
        var charter = await Dialog<GroupCharterDialog>(w);
        var text = "For friends of engines " + Guid.NewGuid().ToString("N")[..4];
        Type(charter, text);
        Click(charter, "Save");
        Click(await Message(w, "What would you like to change"), "Roles…");
        var roles = await Dialog<GroupRolesDialog>(w);
        Click(roles, "New…");
        var role = await Dialog<GroupRoleDialog>(w);
        var name = "Tea " + Guid.NewGuid().ToString("N")[..4];
        Answer(role, name);
        // The new role is confirmed on Bob's side through the grid before the roles dialog is
        // closed.
        await Asks(async () => (await S(bob).GroupRolesAsync(Society))?.Values.Any(r => r.Name == name) == true, "the new role");
        Ok(roles);
        Click(await Message(w, "What would you like to change"), "Invite…");
        Answer(await Dialog<GroupInviteDialog>(w), "Charles Babbage");
        Click(await Message(w, "What would you like to change"), "Close");
        Ok(info);
        // Reads the saved charter back through Bob's session, and Value unwraps the nullable
        // result.
        Assert.Equal(text, (await S(bob).GroupProfileAsync(Society))!.Value.Charter);
        await Press(w, ada, group, "Chat", Key.Enter);
        await Wait(w, () => Hub(ada).Window is ChatWindow { Showing.Kind: ConversationKind.Group }, "the group chat");
        await Press(w, ada, group, "tag", Key.Enter);
        // Enter on the tag row wears the group's tag.
        await Wait(w, () => Status(w).StartsWith("Now wearing"), "the tag worn");
        await Press(w, ada, group, "Members", Key.Enter);
        await Wait(w, () => Active(w).CurrentFolder!.Items.Any(i => i.Name.Contains("Bob")), "Bob among the members");
        await Press(w, ada, group, "Notices", Key.Enter);
        // The Notices row opens a subfolder that becomes the current folder, and its Welcome entry
        // opens a notice.
        var notices = Active(w).CurrentFolder!;
        await Press(w, ada, notices, "Welcome", Key.Enter);
        Ok(await Dialog<NoticeDialog>(w));
        // F7 in Notices composes a notice: the subject goes in the first text box and the body in
        // the second. The test then waits until Send is enabled.
        Press(w, Key.F7);
        var compose = await Dialog<ComposeNoticeDialog>(w);
        var subject = "Meeting " + Guid.NewGuid().ToString("N")[..4];
        Type(compose, subject);
        Type(compose, "Sunday at the engine.", 1);
        await Desktop.Until(() => compose.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Send" && b.IsEnabled), "Send");
        Click(compose, "Send");
        await Asks(async () => (await S(bob).GroupNoticesAsync(Society))?.Any(n => n.Subject == subject) == true, "the notice listed at Bob's");
    });

    [Fact]
    public Task F8LeavesAGroupAndAnInvitationOrItsInfoJoinsIt() => Run(async w =>
    {
        var (ada, bob) = await LoginBoth(w);
        var group = await GroupFolder(w, bob);
        // Bob leaves twice. He rejoins once by accepting Ada's invitation in his Inbox, and once
        // with Join in the group's info found by search.
        await Press(w, bob, bob.Groups.Folder, group.Name, Key.F8);
        Ok(await Message(w, "Leave Analytical Society"));
        await Wait(w, () => !bob.Groups.Folder.Folders.Any(f => f.Name.Contains("Analytical")), "Bob out of the group");
        S(ada).InviteToGroup(Society, Bob, UUID.Zero);       // Ada invites him back; he accepts in his Inbox
        await Press(w, bob, bob.Inbox.Folder, "Analytical", Key.Enter);
        Ok(await Dialog<OfferDialog>(w));
        await Wait(w, () => bob.Groups.Folder.Folders.Any(f => f.Name.Contains("Analytical")), "Bob in the group by the invitation");
        await Press(w, bob, bob.Groups.Folder, group.Name, Key.F8);
        Ok(await Message(w, "Leave Analytical Society"));
        await Wait(w, () => !bob.Groups.Folder.Folders.Any(f => f.Name.Contains("Analytical")), "Bob out of the group again");
        // The active pane holds Bob after the last Press, so Bob is the one who searches and
        // joins.
        await Search(w, 2, "Analytical", DirKind.Groups);
        Press(w, Key.Enter);
        Click(await Dialog<GroupInfoDialog>(w), "Join");
        Ok(await Message(w, "Join Analytical Society"));
        await Wait(w, () => bob.Groups.Folder.Folders.Any(f => f.Name.Contains("Analytical")), "Bob in the group again");
    });

    /// <summary>
    /// Polls until the avatar's Groups folder holds a folder whose name contains Analytical, then
    /// returns the first such folder.
    /// </summary>
    static async Task<InvFolder> GroupFolder(MainWindow w, Avatar av)
    {
        await Wait(w, () => av.Groups.Folder.Folders.Any(f => f.Name.Contains("Analytical")), "the group");
        return av.Groups.Folder.Folders.First(f => f.Name.Contains("Analytical"));
    }
}
