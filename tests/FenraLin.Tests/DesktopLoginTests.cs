/*
 * Drives the headless main window through two login paths against the test grid. The first test
 * logs Ada in and out through the window's IAvatarHosts interface. The second fills in the Session
 * menu's login dialog with a wrong password and clicks it. Each test gets the window from
 * Desktop.Run and polls with Desktop.Until, because the inventory sync and the dialogs arrive
 * asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.UI;

namespace FenraLin.Tests;

/// <summary>The window logs an avatar in through its own login path, shows its inventory, and logs it out.</summary>
public class DesktopLoginTests
{
    [Fact]
    public Task LoginShowsTheInventoryInAPaneAndLogoutEndsIt() => Desktop.Run(async w =>
    {
        IAvatarHosts hosts = w;
        // A null result is what these tests take as success, both for this login and for the
        // logout below.
        Assert.Null(await hosts.LoginAsync("Ada Lovelace", "last", true));
        // LoginAsync returns before the inventory is shown, so the test waits until some pane's
        // model holds a folder named Notecards, which shows that Ada's inventory reached a pane.
        await Desktop.Until(() => Desktop.Panes(w).Any(p => p.Model?.Folders.Values.Any(f => f.Name == "Notecards") == true), "Ada's inventory in a pane");

        // Hosts are looked up by the key that EventLog derives from the avatar name, and
        // LogoutAsync takes the same key.
        var key = EventLog.Key("Ada Lovelace");
        var host = hosts.Find(key);
        Assert.True(host?.Session.Online);
        Assert.Null(await hosts.LogoutAsync(key));
        // The host reference taken before logout still points at its session, so the test can see
        // that session go offline.
        Assert.False(host!.Session.Online);
    });

    [Fact]
    public Task AWrongPasswordShowsTheGridsRefusalAndKeepsTheSavedLogin() => Desktop.Run(async w =>
    {
        // Session → Log in…, Ada with a wrong password: the grid's refusal comes up in the window.
        w.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == "Log _in…").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The dialog is owned by the window, and waiting for visual descendants makes sure its
        // controls are built before they are searched.
        await Desktop.Until(() => w.OwnedWindows.OfType<LoginDialog>().FirstOrDefault()?.GetVisualDescendants().Any() == true, "the login dialog");
        var dialog = w.OwnedWindows.OfType<LoginDialog>().Single();
        // The editable combo box takes the avatar name, and the text box masked with the bullet
        // character takes the password.
        dialog.GetVisualDescendants().OfType<ComboBox>().First(c => c.IsEditable).Text = "Ada Lovelace";
        dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PasswordChar == '•').Text = "not her password";
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Log in").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await Desktop.Until(() => w.OwnedWindows.OfType<MessageDialog>().FirstOrDefault()?.Title == "Login failed", "the refusal");
        var refusal = w.OwnedWindows.OfType<MessageDialog>().Single();
        Assert.Contains("couldn't log you in", string.Join(" ", refusal.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
        refusal.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // No host is registered for Ada after the refusal, so the failed attempt left nothing
        // logged in.
        Assert.Null(((IAvatarHosts)w).Find(EventLog.Key("Ada Lovelace")));
        // A failed login leaves the remembered password as it was.
        Assert.Contains("Ada Lovelace", AppSettings.Load().SavedLogins);
        Assert.Equal(CredentialStore.LoginHash(ApiTestServer.Password), CredentialStore.Load("Ada Lovelace"));
    });
}
