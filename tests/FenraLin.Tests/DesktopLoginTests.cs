using FenraLin.Hosting;

namespace FenraLin.Tests;

/// <summary>The window logs an avatar in through its own login path, shows its inventory, and logs it out.</summary>
public class DesktopLoginTests
{
    [Fact]
    public Task LoginShowsTheInventoryInAPaneAndLogoutEndsIt() => Desktop.Run(async w =>
    {
        IAvatarHosts hosts = w;
        Assert.Null(await hosts.LoginAsync("Ada Lovelace", "last", true));
        await Desktop.Until(() => Desktop.Panes(w).Any(p => p.Model?.Folders.Values.Any(f => f.Name == "Notecards") == true), "Ada's inventory in a pane");

        var key = EventLog.Key("Ada Lovelace");
        var host = hosts.Find(key);
        Assert.True(host?.Session.Online);
        Assert.Null(await hosts.LogoutAsync(key));
        Assert.False(host!.Session.Online);
    });
}
