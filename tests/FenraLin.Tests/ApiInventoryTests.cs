/*
 * Tests of the API's inventory tools, each sent over HTTP to the shared test server as a client
 * for one avatar, which is given the login and inventory rights and logged in by AdaAsync. Every
 * test makes folders with Unique names, so tests that share one world and earlier runs don't see
 * each other's changes. Results are checked three ways: through the API's own listings, again
 * after RelogAsync to see what the grid kept, and by reading the grid directly with a fresh
 * GridClient (InWorldAsync, TextInWorldAsync). That direct read sees the server's changes because
 * every GridClient in the process shares the same in-memory world. Two tests change state outside
 * the grid (filing rules, a pending-change queue) and undo or settle it before they end.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Ops;

namespace FenraLin.Tests;

/// <summary>The inventory jobs of the API (reading, changes through the operation queue, and the tools), through the
/// project's own ApiServer (<see cref="ApiTestServer"/>) on the stand-in grid. The world is shared by every test, so
/// each works in folders of its own, with unique names, and checks what it changed.</summary>
public class ApiInventoryTests
{
    /// <summary>
    /// Fixed ids from the world file: Ada's and Bob's avatars, and the top folder of Bob's
    /// inventory, which the pending-change test uses as the parent of its queued folders.
    /// </summary>
    private const string AdaId = "a0000000-0000-4000-8000-000000000001";
    private const string BobId = "b0000000-0000-4000-8000-000000000002";
    private const string BobRoot = "bf000000-0000-4000-8000-000000000039";

    /// <summary>
    /// Adds the first six hex digits of a new GUID, so "Read" becomes something like "Read 3f9a1c";
    /// this keeps paths that start from these names unique in the shared world.
    /// </summary>
    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..6];
    private static string Args(object o) => JsonSerializer.Serialize(o);
    /// <summary>
    /// The list must be present, because AsArray on a missing node throws; null entries are
    /// skipped, not matched.
    /// </summary>
    private static bool Has(JsonNode? list, Func<JsonNode, bool> match) => list!.AsArray().Any(n => n is not null && match(n));
    /// <summary>
    /// A missing node or key gives "" instead of throwing, so a check such as Str(e, "type") ==
    /// "link" simply fails on entries without that key.
    /// </summary>
    private static string Str(JsonNode? node, string key) => node?[key]?.ToString() ?? "";

    /// <summary>Ada, online, for a program allowed her inventory.</summary>
    private static async Task<HttpClient> AdaAsync()
    {
        // The caller disposes the returned client with using; the permission string is the same
        // form a grant is parsed from elsewhere.
        var ada = ApiTestServer.Client("Ada Lovelace", "login,inventory");
        await ada.OkAsync("login", """{"force":true}""");
        return ada;
    }

    /// <summary>Log out and in again through the API: what comes back is what the grid kept.</summary>
    private static async Task RelogAsync(HttpClient http)
    {
        await http.OkAsync("logout");
        await http.OkAsync("login", """{"force":true}""");
    }

    /// <summary>
    /// Folder paths are relative to "/My Inventory" ("Notecards", top + "/Sub"), and "" lists the
    /// top folder itself.
    /// </summary>
    private static async Task<JsonArray> EntriesAsync(HttpClient http, string folder) =>
        (await http.OkAsync("list_folder", Args(new { folder })))["entries"]!.AsArray();

    /// <summary>
    /// An empty "in" makes the folder at the top; the returned id is the grid's own, so it can be
    /// handed straight to InWorldAsync.
    /// </summary>
    private static async Task<string> MakeFolderAsync(HttpClient http, string name, string? inside = null) =>
        Str(await http.OkAsync("make_folder", Args(new { name, @in = inside ?? "" })), "id");

    /// <summary>A folder's contents as the stand-in world holds them, read from the grid itself (not from MC's copy).</summary>
    private static Task<List<InventoryBase>> InWorldAsync(string folderId, string owner = AdaId) =>
        new GridClient().Inventory.RequestFolderContentsAsync(UUID.Parse(folderId), UUID.Parse(owner), true, true, InventorySortOrder.ByName);

    /// <summary>An item's text as the stand-in world holds it.</summary>
    private static async Task<string> TextInWorldAsync(string folderId, string name)
    {
        // Single throws if the name is missing or appears twice, so callers keep names unique
        // within the folder they read.
        var item = (await InWorldAsync(folderId)).OfType<InventoryItem>().Single(i => i.Name == name);
        var asset = await new GridClient().Assets.RequestAssetAsync(item.AssetUUID, AssetType.Unknown, true);
        // A missing asset throws here instead of giving an empty string.
        return Encoding.UTF8.GetString(asset!.AssetData);
    }

    [Fact]
    public async Task ReadingListFindAndReadText()
    {
        using var ada = await AdaAsync();
        var notecards = await EntriesAsync(ada, "Notecards");
        Assert.True(Has(notecards, e => Str(e, "name") == "Welcome to Ada Isle" && Str(e, "type") == "notecard"));

        // Found paths are absolute, from "/My Inventory".
        var found = await ada.OkAsync("find_items", """{"name":"Welcome to Ada Isle","type":"notecard"}""");
        Assert.True(Has(found["found"], e => Str(e, "path") == "/My Inventory/Notecards/Welcome to Ada Isle"));
        // Wildcards match the whole name.
        Assert.Empty((await ada.OkAsync("find_items", """{"name":"Isle*"}"""))["found"]!.AsArray());
        // "Isle*" finds nothing because the name doesn't start with "Isle", while "*Ada Isle"
        // covers the whole name up to its end.
        Assert.True(Has((await ada.OkAsync("find_items", """{"name":"*Ada Isle"}"""))["found"], e => Str(e, "name") == "Welcome to Ada Isle"));

        var note = await ada.OkAsync("read_text", """{"item":"Notecards/Welcome to Ada Isle"}""");
        // The trailing newline must come back exactly as stored.
        Assert.Equal("Welcome to Ada Isle!\nThe garden is open to friends.\n", Str(note, "text"));
        var script = await ada.OkAsync("read_text", """{"item":"Scripts/Hello script"}""");
        Assert.Equal("script", Str(script, "type"));
        Assert.Contains("touch_start", Str(script, "text"));

        // changes lists what was done, newest first, each with its id for undo.
        var folder = Unique("Read");
        await MakeFolderAsync(ada, folder);
        var changes = await ada.OkAsync("changes");
        // Index 0 is the folder made just above, because the newest change comes first.
        Assert.Contains(folder, Str(changes["changes"]![0], "what"));
        // The change id is what undo takes (see WriteNotecardScriptAndPropertiesThenUndo).
        Assert.NotEqual("", Str(changes["changes"]![0], "change"));
    }

    [Fact]
    public async Task ViewTextureIsAPngOverTheApiAndAnImageOverMcp()
    {
        using var ada = await AdaAsync();
        var seen = await ada.OkAsync("view_texture", """{"item":"Textures/Gradient"}""");
        Assert.Equal(64, seen["width"]!.GetValue<int>());
        Assert.Equal("image/png", Str(seen["image"], "mime_type"));
        var png = Convert.FromBase64String(Str(seen["image"], "data"));
        // The first four bytes are the PNG signature (0x89 then "PNG"), so the texture was
        // converted and not passed on as JPEG2000.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);

        // The same tool sent as an MCP JSON-RPC 2.0 tools/call; MCP names the field mimeType,
        // where the plain API reply above uses mime_type.
        using var body = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"view_texture","arguments":{"item":"Textures/Gradient"}}}""",
            Encoding.UTF8, "application/json");
        using var response = await ada.PostAsync("/mcp", body);
        var rpc = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.False(rpc["result"]!["isError"]!.GetValue<bool>());
        Assert.True(Has(rpc["result"]!["content"], c => Str(c, "type") == "image" && Str(c, "mimeType") == "image/png"));
    }

    [Fact]
    public async Task MakeCopyRenameMoveLinkMakeItemAndDeleteAreKeptByTheGrid()
    {
        using var ada = await AdaAsync();
        var top = Unique("Changes");
        var topId = await MakeFolderAsync(ada, top);
        var subId = await MakeFolderAsync(ada, "Sub", top);
        // A copy keeps its source's name, so the next step finds it as top + "/Shopping list".
        await ada.OkAsync("copy", Args(new { item = "Notecards/Shopping list", to = top }));
        await ada.OkAsync("rename", Args(new { item = top + "/Shopping list", name = "Groceries" }));
        await ada.OkAsync("move", Args(new { item = top + "/Groceries", to = top + "/Sub" }));
        await ada.OkAsync("link", Args(new { item = "Scripts/Hello script", to = top + "/Sub" }));
        var made = await ada.OkAsync("make_item", Args(new { type = "notecard", name = "Made", @in = top, text = "Made here." }));
        // A script made without text; it is deleted at once, to show that delete sends the item to
        // Trash with the same id.
        var doomed = await ada.OkAsync("make_item", Args(new { type = "script", name = "Doomed", @in = top }));
        await ada.OkAsync("delete", Args(new { item = top + "/Doomed" }));

        async Task Check()
        {
            // Exact order: the folder Sub, then the item Made; Doomed must no longer be listed
            // here.
            Assert.Equal(["Sub", "Made"], (await EntriesAsync(ada, top)).Select(e => Str(e, "name")));
            var sub = await EntriesAsync(ada, top + "/Sub");
            Assert.True(Has(sub, e => Str(e, "name") == "Groceries"));
            // link_to is the absolute path of the link's target.
            Assert.True(Has(sub, e => Str(e, "type") == "link" && Str(e, "link_to") == "/My Inventory/Scripts/Hello script"));
            Assert.True(Has(await EntriesAsync(ada, "Trash"), e => Str(e, "id") == Str(doomed, "id")));
            Assert.Equal("Made here.", Str(await ada.OkAsync("read_text", Args(new { item = top + "/Made" })), "text"));
        }
        // Run once on the session's view and again after a relog, so a change that only the API's
        // own copy held would fail the second run.
        await Check();
        await RelogAsync(ada);
        await Check();

        // The grid itself holds them.
        Assert.Equal(["Made", "Sub"], (await InWorldAsync(topId)).Select(n => n.Name).Order());
        Assert.Equal(["Groceries", "Hello script"], (await InWorldAsync(subId)).Select(n => n.Name).Order());
        // The id make_item returns is the grid's id of the item.
        Assert.Equal(Str(made, "id"), (await InWorldAsync(topId)).Single(n => n.Name == "Made").UUID.ToString());
    }

    [Fact]
    public async Task WriteNotecardScriptAndPropertiesThenUndo()
    {
        using var ada = await AdaAsync();
        var top = Unique("Writing");
        var topId = await MakeFolderAsync(ada, top);
        await ada.OkAsync("make_item", Args(new { type = "notecard", name = "Note", @in = top, text = "First line" }));
        await ada.OkAsync("make_item", Args(new { type = "script", name = "Script", @in = top }));
        var note = top + "/Note";

        // With append, the new text goes on a new line: "First line" plus "Second line" reads back
        // as "First line\nSecond line".
        var written = await ada.OkAsync("write_notecard", Args(new { item = note, text = "Second line", append = true }));
        var script = await ada.OkAsync("write_script", Args(new { item = top + "/Script", text = "default { state_entry() { llSay(0, \"hi\"); } }" }));
        Assert.True(script["compiled"]!.GetValue<bool>());
        // next_modify false clears the modify bit of the next-owner permissions; the check below
        // reads bit 0x4000, PermissionMask.Modify.
        var props = await ada.OkAsync("set_properties", Args(new { item = note, description = "Jotted", next_modify = false }));

        // Relog first, so every read below comes from what the grid kept.
        await RelogAsync(ada);
        Assert.Equal("First line\nSecond line", Str(await ada.OkAsync("read_text", Args(new { item = note })), "text"));
        Assert.Contains("llSay(0, \"hi\")", Str(await ada.OkAsync("read_text", Args(new { item = top + "/Script" })), "text"));
        Assert.True(Has(await EntriesAsync(ada, top), e => Str(e, "name") == "Note" && Str(e, "description") == "Jotted"));
        Assert.Contains("Second line", await TextInWorldAsync(topId, "Note"));
        var inWorld = (InventoryItem)(await InWorldAsync(topId)).Single(n => n.Name == "Note");
        Assert.Equal("Jotted", inWorld.Description);
        Assert.Equal(0u, (uint)inWorld.Permissions.NextOwnerMask & 0x4000);

        // Undo takes each back, and only once.
        await ada.OkAsync("undo", Args(new { change = Str(written, "change") }));
        await ada.OkAsync("undo", Args(new { change = Str(props, "change") }));
        Assert.Equal("First line", Str(await ada.OkAsync("read_text", Args(new { item = note })), "text"));
        // After undo the description is absent from the entry, not an empty string.
        Assert.True(Has(await EntriesAsync(ada, top), e => Str(e, "name") == "Note" && e["description"] is null));
        Assert.DoesNotContain("Second line", await TextInWorldAsync(topId, "Note"));
        // CallAsync is used where the call is expected to fail, so the reply's error field can be
        // read.
        var again = await ada.CallAsync("undo", Args(new { change = Str(written, "change") }));
        Assert.Equal("That change has already been undone.", Str(again, "error"));
    }

    [Fact]
    public async Task NotecardItemsAreCopiedOut()
    {
        using var ada = await AdaAsync();
        var items = await ada.OkAsync("notecard_items", """{"item":"Notecards/Places to visit"}""");
        Assert.True(Has(items["items"], i => Str(i, "name") == "Ada's Garden" && Str(i, "type") == "landmark"));
        // read_text shows each embedded item as a marker with its index, and that index ("0") is
        // what copy_from_notecard takes.
        Assert.Contains("⟦0: Ada's Garden⟧", Str(await ada.OkAsync("read_text", """{"item":"Notecards/Places to visit"}"""), "text"));

        // Count first, so the check below shows that exactly one new entry was added and nothing
        // was replaced.
        var before = (await EntriesAsync(ada, "Landmarks")).Count;
        var copied = await ada.OkAsync("copy_from_notecard", """{"item":"Notecards/Places to visit","items":"0"}""");
        var id = Str(copied["copied"]![0], "id");
        Assert.Equal("/My Inventory/Landmarks/Ada's Garden", Str(copied["copied"]![0], "path"));
        Assert.Equal(before + 1, (await EntriesAsync(ada, "Landmarks")).Count);
        // The copy's id must also be in the grid's listing of the folder with this fixed id.
        Assert.Contains(await InWorldAsync("af000000-0000-4000-8000-000000000015"), n => n.UUID.ToString() == id);

        // Written back with its marker, and undone, the notecard keeps its item.
        var written = await ada.OkAsync("write_notecard", """{"item":"Notecards/Places to visit","text":"And the bay.","append":true}""");
        // Appending rewrites the notecard, and the grid's text still names the embedded item, so
        // the marker was written back.
        Assert.Contains("Ada's Garden", await TextInWorldAsync("af000000-0000-4000-8000-000000000013", "Places to visit"));
        await ada.OkAsync("undo", Args(new { change = Str(written, "change") }));
        // After undo the item is still embedded and the appended line is gone.
        Assert.True(Has((await ada.OkAsync("notecard_items", """{"item":"Notecards/Places to visit"}"""))["items"], i => Str(i, "name") == "Ada's Garden"));
        Assert.DoesNotContain("And the bay.", Str(await ada.OkAsync("read_text", """{"item":"Notecards/Places to visit"}"""), "text"));
    }

    [Fact]
    public async Task WearTakeOffAndReorderLayers()
    {
        using var ada = await AdaAsync();
        var top = Unique("Wear");
        await MakeFolderAsync(ada, top);
        // Each copy is renamed before the next one is made, because a copy keeps the name "Blue
        // shirt" and the path top + "/Blue shirt" must point to only one item.
        await ada.OkAsync("copy", Args(new { item = "Clothing/Blue shirt", to = top }));
        await ada.OkAsync("rename", Args(new { item = top + "/Blue shirt", name = "Under" }));
        await ada.OkAsync("copy", Args(new { item = "Clothing/Blue shirt", to = top }));
        await ada.OkAsync("rename", Args(new { item = top + "/Blue shirt", name = "Over" }));
        await ada.OkAsync("copy", Args(new { item = "Objects/Wooden chair", to = top }));

        await ada.OkAsync("wear", Args(new { item = top + "/Under" }));
        await ada.OkAsync("wear", Args(new { item = top + "/Over" }));
        // An object needs an attachment point; the clothing above is worn without one.
        await ada.OkAsync("wear", Args(new { item = top + "/Wooden chair", point = "chest" }));
        // The worn entry whose absolute path is this folder's item, or null when it isn't worn.
        JsonNode? Worn(JsonObject wearing, string name) =>
            wearing["worn"]!.AsArray().FirstOrDefault(w => Str(w, "path") == $"/My Inventory/{top}/{name}");
        var wearing = await ada.OkAsync("wearing");
        // Clothing reports its wearable slot and the attachment its point.
        Assert.Equal("Shirt", Str(Worn(wearing, "Over"), "where"));
        Assert.Equal("Chest", Str(Worn(wearing, "Wooden chair"), "where"));
        // Wearing adds a link to the item in Current Outfit.
        Assert.True(Has(await EntriesAsync(ada, "Current Outfit"), e => Str(e, "link_to") == $"/My Inventory/{top}/Over"));

        // reorder_layer puts one on top, then the other over it.
        await ada.OkAsync("reorder_layer", Args(new { item = top + "/Over", move = "top" }));
        // Layer 1 is the top layer.
        Assert.Equal(1, Worn(await ada.OkAsync("wearing"), "Over")!["layer"]!.GetValue<int>());
        await ada.OkAsync("reorder_layer", Args(new { item = top + "/Under", move = "top" }));
        wearing = await ada.OkAsync("wearing");
        Assert.Equal(1, Worn(wearing, "Under")!["layer"]!.GetValue<int>());
        // Moving Under to the top pushes Over down to layer 2.
        Assert.Equal(2, Worn(wearing, "Over")!["layer"]!.GetValue<int>());

        // The grid kept the outfit.
        await RelogAsync(ada);
        wearing = await ada.OkAsync("wearing");
        Assert.NotNull(Worn(wearing, "Under"));
        Assert.NotNull(Worn(wearing, "Over"));

        await ada.OkAsync("take_off", Args(new { item = top + "/Under" }));
        await ada.OkAsync("take_off", Args(new { item = top + "/Over" }));
        await ada.OkAsync("take_off", Args(new { item = top + "/Wooden chair" }));
        wearing = await ada.OkAsync("wearing");
        Assert.Null(Worn(wearing, "Under"));
        Assert.Null(Worn(wearing, "Over"));
        // Taking all three off also removes their links from Current Outfit.
        Assert.False(Has(await EntriesAsync(ada, "Current Outfit"), e => Str(e, "link_to").StartsWith($"/My Inventory/{top}/")));
    }

    [Fact]
    public async Task CleanupListIsEdited()
    {
        using var ada = await AdaAsync();
        var top = Unique("Cleanup");
        await MakeFolderAsync(ada, top);
        await ada.OkAsync("copy", Args(new { item = "Notecards/Shopping list", to = top }));
        var item = top + "/Shopping list";

        // The reply echoes the decision; the list entry keeps the decision and the note under the
        // item's absolute path.
        var edited = await ada.OkAsync("edit_cleanup", Args(new { item, decision = "delete", note = "a spare" }));
        Assert.Equal("delete", Str(edited, "decision"));
        Assert.True(Has((await ada.OkAsync("cleanup_list"))["cleanup"],
            e => Str(e, "path") == "/My Inventory/" + item && Str(e, "decision") == "delete" && Str(e, "note") == "a spare"));

        // remove takes the entry off the list altogether.
        await ada.OkAsync("edit_cleanup", Args(new { item, remove = true }));
        Assert.False(Has((await ada.OkAsync("cleanup_list"))["cleanup"], e => Str(e, "path") == "/My Inventory/" + item));
    }

    [Fact]
    public async Task FilingRuleMovesWhatItNames()
    {
        using var ada = await AdaAsync();
        var inbox = Unique("Inbox");
        var filed = Unique("Filed");
        var inboxId = await MakeFolderAsync(ada, inbox);
        var filedId = await MakeFolderAsync(ada, filed);
        await ada.OkAsync("copy", Args(new { item = "Notecards/Shopping list", to = inbox }));
        await ada.OkAsync("copy", Args(new { item = "Scripts/Hello script", to = inbox }));
        var rule = Unique("Shopping");

        // Rules are made in the window (Ctrl+Shift+F), which saves them like this.
        var agent = UUID.Parse(AdaId);
        // The current rules are kept so that the finally block can restore them whether or not the
        // test passes.
        var kept = Filing.Load(agent);
        // The rule moves names matching "Shopping*" from the inbox into a Lists subfolder of
        // filed; "Hello script" doesn't match, so it stays behind.
        Filing.Save(agent, [.. kept, new FilingRule
        {
            Name = rule, Source = inboxId, SourcePath = "/My Inventory/" + inbox, NamePattern = "Shopping*",
            Dest = filedId, DestPath = "/My Inventory/" + filed, Subfolder = "Lists",
        }]);
        try
        {
            Assert.True(Has((await ada.OkAsync("filing_rules"))["rules"], r => Str(r, "name") == rule));
            var dry = await ada.OkAsync("run_filing_rules", Args(new { rule, dry_run = true }));
            // A dry run counts 1 match and moves nothing, so the inbox still holds both copies.
            Assert.Equal("1 would move (dry run: nothing changed).", Str(dry, "said"));
            Assert.Equal(2, (await EntriesAsync(ada, inbox)).Count);

            var run = await ada.OkAsync("run_filing_rules", Args(new { rule }));
            Assert.Equal("Filed 1 thing(s).", Str(run, "said"));
            Assert.Equal(["Hello script"], (await EntriesAsync(ada, inbox)).Select(e => Str(e, "name")));
            Assert.Equal(["Shopping list"], (await EntriesAsync(ada, filed + "/Lists")).Select(e => Str(e, "name")));
            // The Lists subfolder was made in the grid too, not only in the API's listing.
            var lists = (await InWorldAsync(filedId)).Single(n => n.Name == "Lists");
            Assert.Equal(["Shopping list"], (await InWorldAsync(lists.UUID.ToString())).Select(n => n.Name));
        }
        finally { Filing.Save(agent, kept); }
    }

    [Fact]
    public async Task FindDuplicatesFindsACopy()
    {
        using var ada = await AdaAsync();
        var top = Unique("Dups");
        await MakeFolderAsync(ada, top);
        await ada.OkAsync("copy", Args(new { item = "Notecards/Welcome to Ada Isle", to = top }));
        var copyId = Str((await EntriesAsync(ada, top))[0], "id");

        // Asset mode groups items that share an asset, and a copy shares its source's asset.
        var dups = await ada.OkAsync("find_duplicates", """{"mode":"asset","type":"notecard","max":500}""");
        var group = dups["groups"]!.AsArray().Single(g => Str(g, "label").StartsWith("Welcome to Ada Isle"))!;
        // The kept item and the extras are merged, so the test doesn't depend on which of the two
        // the tool keeps.
        var ids = group["extras"]!.AsArray().Select(e => Str(e, "id")).Append(Str(group["keep"], "id")).ToList();
        Assert.Contains(copyId, ids);
        Assert.Contains("a1000000-0000-4000-8000-000000000004", ids);
    }

    [Fact]
    public async Task SavedSearchesAndReports()
    {
        using var ada = await AdaAsync();
        // The saved search exists before the test begins; the run must find the Gradient texture.
        Assert.True(Has((await ada.OkAsync("saved_searches"))["searches"], s => Str(s, "name") == "Full-perm textures"));
        var found = await ada.OkAsync("run_saved_search", """{"name":"Full-perm textures"}""");
        Assert.True(Has(found["found"], e => Str(e, "path") == "/My Inventory/Textures/Gradient"));

        var empty = Unique("Empty");
        await MakeFolderAsync(ada, empty);
        // A new, empty folder must appear in the empty-folders report.
        var report = await ada.OkAsync("report", """{"kind":"empty_folders","max":1000}""");
        Assert.Equal("Empty folders", Str(report, "title"));
        Assert.Contains("/My Inventory/" + empty, Str(report, "text"));
        Assert.StartsWith("SUMMARY: Ada Lovelace", Str(await ada.OkAsync("report", """{"kind":"summary"}"""), "text"));
    }

    [Fact]
    public async Task PendingChangesAreListedAppliedAndDiscarded()
    {
        // Changes made in the window while logged out wait in the avatar's queue file until the next login. The shared
        // server's hosts may have read Bob's queue already, so this runs its own, as a second headless MC would.
        _ = ApiTestServer.Server;   // the logins saved
        var keep = Unique("Offline kept");
        var drop = Unique("Offline dropped");
        // Two folder creations are added to Bob's queue before any login of this separate server,
        // so its hosts find them waiting.
        var queue = OpQueue.Load(UUID.Parse(BobId));
        // Each gets a random target id, with Bob's top folder as parent.
        CreateFolderOp Made(string name) => new()
        {
            Target = UUID.Random().ToString(), TargetName = name, Name = name, Parent = BobRoot, ParentName = "/My Inventory", By = "keys",
        };
        var (kept, dropped) = (Made(keep), Made(drop));
        queue.AddRange([kept, dropped]);

        using var loop = new HostLoop("MC hosts (pending test)");
        var hosts = new HeadlessHosts(loop, AppSettings.Load());
        using var api = new ApiServer(hosts);
        // Binding to port 0 gets a free port from the system; the listener is stopped so the API
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Start gives null when the server started.
        Assert.Null(api.Start(port, IPAddress.Loopback));
        var grant = new ApiGrant { Avatar = "Bob Builder", Allow = Headless.ParsePermissions("login,inventory") };
        var token = grant.NewToken();
        api.SetGrants([grant]);
        // Requests carry the grant's token as a Bearer header, so this client acts as Bob with
        // only the rights granted.
        using var bob = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        bob.DefaultRequestHeaders.Authorization = new("Bearer", token);
        await bob.OkAsync("login", """{"force":true}""");
        try
        {
            var pending = await bob.OkAsync("pending_changes");
            // Both queued changes are listed, the kept one with status pending.
            Assert.True(Has(pending["changes"], c => Str(c, "id") == kept.Id && Str(c, "status") == "pending"));
            Assert.True(Has(pending["changes"], c => Str(c, "id") == dropped.Id));

            // Only the kept change is applied, so the reply counts 1 of 1.
            var applied = await bob.OkAsync("settle_changes", Args(new { action = "apply", ids = kept.Id }));
            Assert.Equal("Sent 1 of 1 change(s).", Str(applied, "said"));
            await bob.OkAsync("settle_changes", Args(new { action = "discard", ids = dropped.Id }));
            // Settled changes, applied or discarded, leave the pending list.
            Assert.False(Has((await bob.OkAsync("pending_changes"))["changes"], c => Str(c, "id") == kept.Id || Str(c, "id") == dropped.Id));

            var top = await EntriesAsync(bob, "");
            Assert.True(Has(top, e => Str(e, "name") == keep));
            Assert.False(Has(top, e => Str(e, "name") == drop));
            // The applied folder exists in the grid and the discarded one doesn't.
            var world = await InWorldAsync(BobRoot, BobId);
            Assert.Contains(world, n => n.Name == keep);
            Assert.DoesNotContain(world, n => n.Name == drop);
        }
        finally { await bob.CallAsync("logout"); }
    }

    [Fact]
    public async Task RefusedChangesSayTheCodesReason()
    {
        using var ada = await AdaAsync();
        var top = Unique("Refused");
        await MakeFolderAsync(ada, top);
        await MakeFolderAsync(ada, "Inner", top);

        Assert.Equal("A folder can't go inside itself.", Str(await ada.CallAsync("move", Args(new { item = top, to = top })), "error"));
        // Moving a folder into its own child is refused just as moving it into itself is.
        Assert.Equal("A folder can't go inside itself.", Str(await ada.CallAsync("move", Args(new { item = top, to = top + "/Inner" })), "error"));
        // Trash is a system folder and can't be deleted.
        Assert.Equal("\"Trash\" can't be deleted: system folder.", Str(await ada.CallAsync("delete", """{"item":"Trash"}"""), "error"));

        await ada.OkAsync("copy", Args(new { item = "Objects/Wooden chair", to = top }));
        var chair = top + "/Wooden chair";
        await ada.OkAsync("wear", Args(new { item = chair }));
        try
        {
            Assert.Equal("\"Wooden chair\" can't be deleted: worn.", Str(await ada.CallAsync("delete", Args(new { item = chair })), "error"));
        }
        finally { await ada.OkAsync("take_off", Args(new { item = chair })); }

        var copied = await ada.OkAsync("copy", Args(new { item = "Notecards/Shopping list", to = top }));
        // A copy's change can't be undone, and the reply says why.
        Assert.StartsWith("Can't be undone", Str(await ada.CallAsync("undo", Args(new { change = Str(copied, "change") })), "error"));

        // Nothing refused was changed.
        Assert.Equal(["Inner", "Shopping list", "Wooden chair"], (await EntriesAsync(ada, top)).Select(e => Str(e, "name")));
    }
}
