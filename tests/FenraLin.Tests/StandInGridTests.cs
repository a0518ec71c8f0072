using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Tests;

/// <summary>The stand-in grid, through the core's own SlSession as HeadlessHosts drives it.</summary>
public class StandInGridTests
{
    private static async Task<SlSession> LogIn(string name, string start = "last")
    {
        var s = new SlSession();
        var outcome = await s.LoginAsync(name, "password", start, "", "", false, CancellationToken.None);
        Assert.True(outcome.Success, outcome.Message);
        return s;
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheGridsReason()
    {
        using var s = new SlSession();
        var outcome = await s.LoginAsync("Ada Lovelace", "not her password", "last", "", "", false, CancellationToken.None);
        Assert.False(outcome.Success);
        Assert.False(s.Online);
        Assert.NotEqual("", outcome.Reason);
        Assert.NotEqual("", outcome.Message);
    }

    [Fact]
    public async Task TwoAvatarsChatAndImAndInventorySyncs()
    {
        using var a = await LogIn("Ada Lovelace");
        using var b = await LogIn("Bob Builder", $"uri:{a.RegionName}&100&100&25");
        var heard = new List<ChatLine>();
        b.ChatReceived += l => { lock (heard) heard.Add(l); };

        // Local chat reaches the other avatar in the same region.
        a.SayLocal("Hello from Ada");
        await TestSetup.Until(() => { lock (heard) return heard.Any(l => l.Conversation == "Local chat" && l.Text == "Hello from Ada" && !l.IsOwn); }, "local chat");

        // An IM arrives as an IM line from its sender.
        a.SendIm(b.AgentId, "Bob Builder", "Psst, Bob");
        await TestSetup.Until(() => { lock (heard) return heard.Any(l => l.Conversation.StartsWith("IM - ") && l.FromId == a.AgentId && l.Text == "Psst, Bob"); }, "the IM");

        // The inventory syncs into the project's model with the world's folders and items.
        var model = new InventoryModel { AgentId = a.AgentId };
        await a.SyncAsync(model, new Progress<string>(_ => { }));
        Assert.Contains(model.Folders.Values, f => f.Name == "Notecards");
        Assert.Contains(model.Items.Values, i => i.Name == "Welcome to Ada Isle");
    }
}
