/*
 * Drives the API's world actions end to end against a running test server, one HTTP client per
 * avatar program, and checks each result in the reply and in what the other avatar or a later read
 * sees. Every test starts from BothAsync, which logs Ada and Bob in and places them in Ada's
 * garden. OkAsync is used for calls expected to succeed, and CallAsync where a refusal or error is
 * expected so its ok and error fields can be read. Changes that land later are polled with Until
 * rather than read once. Because the world persists between tests, names are made unique, counts
 * are compared with a before value, and changed settings are put back, often in finally blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FenraLin.Api;

namespace FenraLin.Tests;

/// <summary>The API's jobs in the world (people, groups, places and movement, objects and HUDs, money, land, RLV and
/// abuse reports), through the project's own ApiServer (<see cref="ApiTestServer"/>) on the stand-in grid, with Ada
/// and Bob online. The world is shared by every test: each checks what it changed against what was there before.</summary>
public class ApiWorldTests
{
    /// <summary>
    /// Avatar ids as the API reports them. Tests match people by these ids rather than by display
    /// text, which the nickname test shows can change.
    /// </summary>
    private const string AdaId = "a0000000-0000-4000-8000-000000000001";
    private const string BobId = "b0000000-0000-4000-8000-000000000002";
    private const string CharlesId = "c0000000-0000-4000-8000-000000000003";
    /// <summary>
    /// The group the group tests act on by name; group_info reports Ada as its founder and Charles
    /// holds the Officer title in it.
    /// </summary>
    private const string Group = "Analytical Society";
    /// <summary>
    /// The grant for the main test clients. "all" alone does not cover releasing RLV restrictions,
    /// as the RLV test shows, so rlv_release is named as well.
    /// </summary>
    private const string Everything = "all,rlv_release";

    /// <summary>
    /// Appends the first six hex digits of a fresh GUID, so Unique("Spot") gives "Spot" followed by
    /// six characters. Text written by one run can then be told apart from leftovers of earlier
    /// runs in the shared world.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// Serializes an anonymous object to the JSON body the API takes. Member names become keys
    /// exactly as written, so snake_case keys such as include_trash are spelled that way in C#.
    /// </summary>
    private static string Args(object o) => JsonSerializer.Serialize(o);
    /// <summary>
    /// True when any non-null element of the array satisfies match. A missing list is not treated
    /// as empty: it throws, and a node that is not an array makes AsArray throw, so a reply of the
    /// wrong shape fails loudly.
    /// </summary>
    private static bool Has(JsonNode? list, Func<JsonNode, bool> match) => list!.AsArray().Any(n => n is not null && match(n));
    /// <summary>
    /// Gives "" when the node or the key is absent, so a comparison simply fails instead of
    /// throwing. For string values ToString returns the bare text without JSON quotes.
    /// </summary>
    private static string Str(JsonNode? node, string key) => node?[key]?.ToString() ?? "";

    /// <summary>Waits until <paramref name="done"/> holds, asking again every tenth of a second, or fails.</summary>
    private static async Task Until(Func<Task<bool>> done, string what, int seconds = 10)
    {
        // done runs before any deadline check, so a condition already true returns at once. After
        // each false result the deadline is checked, then the loop sleeps 100 ms, which with the
        // default of 10 seconds is roughly a hundred polls before the TimeoutException. The
        // deadline is fixed when the call starts, so time spent inside done counts against it.
        for (var t = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(100))
            if (DateTime.UtcNow > t) throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>A prompt waiting for <paramref name="http"/>'s avatar that matches, once it has come.</summary>
    private static async Task<JsonNode> PromptAsync(HttpClient http, Func<JsonNode, bool> match, string what)
    {
        // found is assigned inside the lambda, so the match from the successful poll is returned
        // without asking pending a second time.
        JsonNode? found = null;
        // Takes the last matching entry in pending's prompts. An earlier prompt that fits the same
        // predicate can still be listed, which is why the HUD test adds an id bound to its
        // predicate.
        await Until(async () => (found = (await http.OkAsync("pending"))["prompts"]!.AsArray().LastOrDefault(p => p is not null && match(p))) is not null, what);
        return found!;
    }

    /// <summary>Ada and Bob online, for programs allowed everything (L$ limits as given), standing a few metres apart in
    /// Ada's garden on Ada Isle.</summary>
    private static async Task<(HttpClient Ada, HttpClient Bob)> BothAsync(int payEach = 0, int payDay = 0)
    {
        // Fresh clients are made on every call. payEach and payDay default to 0, which the payment
        // tests show leaves a program unable to spend at all.
        var ada = ApiTestServer.Client("Ada Lovelace", Everything, payEach: payEach, payDay: payDay);
        var bob = ApiTestServer.Client("Bob Builder", Everything, payEach: payEach, payDay: payDay);
        await ada.LoginAsync();
        await bob.LoginAsync();
        // Fixed spots 4 metres apart on x (100 and 104) reset wherever earlier tests left the two.
        // They also keep Bob within nearby's reach and on Ada's parcel.
        await ada.OkAsync("teleport", """{"to":"Ada Isle/100/100/25"}""");
        await bob.OkAsync("teleport", """{"to":"Ada Isle/104/100/25"}""");
        return (ada, bob);
    }

    /// <summary>
    /// The payment tests compare this before and after an action to see how many L$ moved.
    /// </summary>
    private static async Task<int> BalanceAsync(HttpClient http) => (await http.OkAsync("status"))["balance"]!.GetValue<int>();

    /// <summary>
    /// find_items is asked with a high max and with the Trash included, and its hits are then
    /// narrowed to exact names. Tests compare this count before and after an action instead of
    /// expecting a fixed number, since items pile up across runs.
    /// </summary>
    private static async Task<int> FoundAsync(HttpClient http, string name) =>
        (await http.OkAsync("find_items", Args(new { name, include_trash = true, max = 1000 })))["found"]!.AsArray()
        .Count(i => Str(i, "name") == name);

    // ---- people -----------------------------------------------------------------------------------

    [Fact]
    public async Task PeopleAreFoundNearbyAndTheirProfilesRead()
    {
        var (ada, bob) = await BothAsync();
        // find_person matches part of a name: "Charles" alone must return Charles's id.
        Assert.True(Has((await ada.OkAsync("find_person", """{"name":"Charles"}"""))["people"], p => Str(p, "id") == CharlesId));
        // Bob was just teleported in, so his presence in nearby is polled rather than read once.
        await Until(async () => Has((await ada.OkAsync("nearby"))["people"], p => Str(p, "id") == BobId), "Bob nearby");
        // radar_borders replies with the state it was just set to. Turning it on and then off
        // checks both directions and leaves it off.
        Assert.True((await ada.OkAsync("radar_borders", """{"on":true}"""))["on"]!.GetValue<bool>());
        Assert.False((await ada.OkAsync("radar_borders", """{"on":false}"""))["on"]!.GetValue<bool>());
        var friends = (await ada.OkAsync("friends"))["friends"]!;
        // Charles is a friend who is not logged in, so the friends list must carry offline friends
        // with online false.
        Assert.True(Has(friends, f => Str(f, "id") == CharlesId && !f["online"]!.GetValue<bool>()));
        var profile = await ada.OkAsync("profile", """{"who":"Bob Builder"}""");
        Assert.Equal("Can we fix it? Yes we can.", Str(profile, "about"));
        Assert.Contains("The Crane", profile["picks"]!.AsArray().Select(p => p!.ToString()));
    }

    [Fact]
    public async Task ProfileAndPicksAreSavedAndDeleted()
    {
        var (ada, _) = await BothAsync();
        // The about text is unique, so the value read back can only come from this call and not
        // from an earlier run.
        var about = Unique("Counts Bernoulli numbers ");
        await ada.OkAsync("update_profile", Args(new { about }));
        Assert.Equal(about, Str(await ada.OkAsync("profile", """{"who":"Ada Lovelace"}"""), "about"));

        var pick = Unique("Pick ");
        // A pick is saved by name and must then appear in the profile's picks; delete_pick takes
        // the same name under the key pick.
        await ada.OkAsync("save_pick", Args(new { name = pick, description = "Made by a test." }));
        Assert.Contains(pick, (await ada.OkAsync("profile", """{"who":"Ada Lovelace"}"""))["picks"]!.AsArray().Select(p => p!.ToString()));
        await ada.OkAsync("delete_pick", Args(new { pick }));
        Assert.DoesNotContain(pick, (await ada.OkAsync("profile", """{"who":"Ada Lovelace"}"""))["picks"]!.AsArray().Select(p => p!.ToString()));
    }

    [Fact]
    public async Task NicknamesAndContactSetsAreKeptAndImported()
    {
        var (ada, _) = await BothAsync();
        var nick = Unique("Bobby");
        // The nickname changes Bob's display in the friends list while his id stays the same,
        // which is why the check pairs the two.
        await ada.OkAsync("nickname", Args(new { who = "Bob Builder", nickname = nick }));
        Assert.True(Has((await ada.OkAsync("friends"))["friends"], f => Str(f, "id") == BobId && Str(f, "display") == nick));

        var set = Unique("Builders ");
        // The set does not exist yet and is created by this call, which replies with its size:
        // adding only Bob gives "…: 1 people."
        Assert.Equal($"{set}: 1 people.", Str(await ada.OkAsync("contact_set_people", Args(new { set, add = "Bob Builder" })), "said"));
        var renamed = Unique("Engineers ");
        // One edit both renames the set and gives it a colour. The read that follows must find the
        // new name with the colour and Bob still in it.
        await ada.OkAsync("edit_contact_set", Args(new { set, new_name = renamed, color = "#4A8FE0" }));
        var sets = (await ada.OkAsync("contact_sets"))["sets"]!;
        Assert.True(Has(sets, s => Str(s, "name") == renamed && Str(s, "color") == "#4A8FE0" && Has(s["people"], p => Str(p, "id") == BobId)));
        // delete removes the set by its current, renamed name.
        await ada.OkAsync("edit_contact_set", Args(new { set = renamed, delete = true }));
        Assert.False(Has((await ada.OkAsync("contact_sets"))["sets"], s => Str(s, "name") == renamed));
        // An empty nickname clears it, so later tests see Bob's plain display again.
        await ada.OkAsync("nickname", Args(new { who = "Bob Builder", nickname = "" }));

        // Another viewer's contact sets, from its settings folder in the home folder.
        var home = Environment.GetEnvironmentVariable("HOME");
        // A throwaway home folder under the test data directory. It holds a settings file in a
        // dot-folder and then a folder of the avatar's name in lower case with an underscore.
        var fakeHome = Path.Combine(TestSetup.DataDir, "home-" + Guid.NewGuid().ToString("N")[..6]);
        var imported = Unique("Firestorm ");
        Directory.CreateDirectory(Path.Combine(fakeHome, ".firestorm_x64", "ada_lovelace"));
        // The set's colour is three reals, and the import must turn 1, 0.5, 0 into #FF8000: 1×255
        // = 255 (FF), 0.5×255 = 127.5 taken as 128 (80), and 0 (00). Bob's id is the set's only
        // member.
        File.WriteAllText(Path.Combine(fakeHome, ".firestorm_x64", "ada_lovelace", "settings_friends_groups.xml"), $"""
            <?xml version="1.0" ?><llsd><map>
            <key>{imported}</key><map><key>color</key><array><real>1</real><real>0.5</real><real>0</real></array>
            <key>friends</key><map><key>{BobId}</key><boolean>1</boolean></map></map>
            </map></llsd>
            """);
        try
        {
            // HOME is process-wide, so it points at the fake folder only for the import and is
            // restored in finally even if the call fails.
            Environment.SetEnvironmentVariable("HOME", fakeHome);
            // sets in this reply is the number of sets imported, one here.
            Assert.Equal(1, (await ada.OkAsync("import_contact_sets"))["sets"]!.GetValue<int>());
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        // The imported set is an ordinary contact set with the converted colour, so it is deleted
        // again afterwards.
        Assert.True(Has((await ada.OkAsync("contact_sets"))["sets"], s => Str(s, "name") == imported && Str(s, "color") == "#FF8000"));
        await ada.OkAsync("edit_contact_set", Args(new { set = imported, delete = true }));
    }

    [Fact]
    public async Task TeleportOffersAndRequestsBringOneToTheOther()
    {
        var (ada, bob) = await BothAsync();
        // Bob leaves Ada Isle first, so accepting her offer shows up as a change of region.
        await bob.OkAsync("teleport", """{"to":"Builder Bay"}""");
        await ada.OkAsync("offer_teleport", """{"to":"Bob Builder","message":"Come to the garden"}""");
        // The prompt is picked out by its offer kind and its sender's id; answer takes its numeric
        // id.
        var lure = await PromptAsync(bob, p => Str(p, "offer") == "teleport" && Str(p, "from_id") == AdaId, "the teleport offer");
        await bob.OkAsync("answer", Args(new { prompt = lure["id"]!.GetValue<int>(), accept = true }));
        // The move after accepting is not immediate, so Bob's region is polled.
        await Until(async () => Str(await bob.OkAsync("status"), "region") == "Ada Isle", "Bob in Ada Isle");

        // In the other direction Bob asks to be brought, and Ada declines; answer confirms that
        // with the text "Declined."
        await bob.OkAsync("request_teleport", """{"from":"Ada Lovelace","message":"Bring me"}""");
        var ask = await PromptAsync(ada, p => Str(p, "offer") == "teleport_request" && Str(p, "from_id") == BobId, "the teleport request");
        Assert.Equal("Declined.", Str(await ada.OkAsync("answer", Args(new { prompt = ask["id"]!.GetValue<int>(), accept = false })), "said"));
    }

    [Fact]
    public async Task FriendshipEndsIsOfferedAgainAndItsRightsChange()
    {
        var (ada, bob) = await BothAsync();
        // Either branch ends with an open offer from Ada to Bob, so the test runs the same
        // whatever an earlier run left.
        if (!Has((await ada.OkAsync("friends"))["friends"], f => Str(f, "id") == BobId))
            await ada.OkAsync("offer_friendship", """{"who":"Bob Builder"}""");
        else
        {
            await ada.OkAsync("end_friendship", """{"who":"Bob Builder"}""");
            // The end is awaited on Bob's side before a new offer, so the offer is not made while
            // the old friendship still stands.
            await Until(async () => !Has((await bob.OkAsync("friends"))["friends"], f => Str(f, "id") == AdaId), "the friendship to end");
            await ada.OkAsync("offer_friendship", """{"who":"Bob Builder","message":"Friends again?"}""");
        }
        var offer = await PromptAsync(bob, p => Str(p, "offer") == "friendship" && Str(p, "from_id") == AdaId, "the friendship offer");
        await bob.OkAsync("answer", Args(new { prompt = offer["id"]!.GetValue<int>(), accept = true }));
        await Until(async () => Has((await ada.OkAsync("friends"))["friends"], f => Str(f, "id") == BobId), "the new friendship");

        // Sets three rights in one call; the reply holds the resulting rights.
        var rights = await ada.OkAsync("friend_rights", """{"who":"Bob Builder","online":true,"map":true,"modify":false}""");
        Assert.True(rights["map"]!.GetValue<bool>());
        // map is already on from the call before, so asking for it again changes nothing and says
        // so; turning it off then reports a change.
        Assert.Equal("Bob Builder's rights stay as they were.", Str(await ada.OkAsync("friend_rights", """{"who":"Bob Builder","map":true}"""), "said"));
        Assert.StartsWith("Changed", Str(await ada.OkAsync("friend_rights", """{"who":"Bob Builder","map":false}"""), "said"));
    }

    [Fact]
    public async Task AGivenItemReachesTheOthersInventory()
    {
        var (ada, bob) = await BothAsync();
        // Counted first because Bob may already hold copies from earlier runs. The offer's message
        // is the item's name.
        var before = await FoundAsync(bob, "Shopping list");
        await ada.OkAsync("give", """{"item":"Notecards/Shopping list","to":"Bob Builder"}""");
        var offer = await PromptAsync(bob, p => Str(p, "offer") == "inventory" && Str(p, "message") == "Shopping list", "the item offer");
        await bob.OkAsync("answer", Args(new { prompt = offer["id"]!.GetValue<int>(), accept = true }));
        // Exactly one more copy must arrive once the offer is accepted.
        await Until(async () => await FoundAsync(bob, "Shopping list") == before + 1, "the item in Bob's inventory");
    }

    [Fact]
    public async Task BlockingPeopleObjectsAndGroupChat()
    {
        var (ada, _) = await BothAsync();
        // A blocked avatar is listed with kind avatar and the person's id.
        await ada.OkAsync("block", """{"who":"Bob Builder"}""");
        Assert.True(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "id") == BobId && Str(b, "kind") == "avatar"));
        await ada.OkAsync("unblock", """{"who":"Bob Builder"}""");
        Assert.False(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "id") == BobId));

        // An object is blocked and listed by its name, and unblock takes that name under the same
        // who key it uses for people.
        await ada.OkAsync("block_object", """{"object":"Tip Jar"}""");
        Assert.True(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "name") == "Tip Jar"));
        await ada.OkAsync("unblock", """{"who":"Tip Jar"}""");
        Assert.False(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "name") == "Tip Jar"));

        // group_chat blocks a group's chat rather than a person, and it is listed with kind
        // group_chat.
        await ada.OkAsync("block", Args(new { group_chat = Group }));
        Assert.True(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "kind") == "group_chat" && Str(b, "name") == Group));
        await ada.OkAsync("unblock", Args(new { group_chat = Group }));
        Assert.False(Has((await ada.OkAsync("blocked"))["blocked"], b => Str(b, "kind") == "group_chat"));
    }

    [Fact]
    public async Task OutfitShowsWhatAnotherAvatarWears()
    {
        var (ada, bob) = await BothAsync();
        // mode add wears the item alongside what is already worn.
        await ada.OkAsync("wear", """{"item":"Objects/Music box","mode":"add"}""");
        // take_off is in finally, so a failed check does not leave the music box on Ada for later
        // tests.
        try
        {
            JsonObject? outfit = null;
            // outfit is kept from the poll that first showed the box, so the detailed check reads
            // that same reply.
            await Until(async () => Has((outfit = await bob.OkAsync("outfit", """{"who":"Ada Lovelace"}"""))["attachments"],
                t => Str(t, "name") == "Music box"), "Ada's music box");
            // The attachment point and the creator must come across too: Right Hand, and Ada's id
            // as creator.
            Assert.True(Has(outfit!["attachments"], t => Str(t, "name") == "Music box" && Str(t, "point") == "Right Hand" && Str(t, "creator_id") == AdaId));
        }
        finally { await ada.OkAsync("take_off", """{"item":"Objects/Music box"}"""); }
        // Waits until Bob's view of Ada no longer shows the box.
        await Until(async () => !Has((await bob.OkAsync("outfit", """{"who":"Ada Lovelace"}"""))["attachments"], t => Str(t, "name") == "Music box"), "the music box off");
    }

    // ---- groups -----------------------------------------------------------------------------------

    [Fact]
    public async Task GroupsAreListedFoundAndDescribed()
    {
        var (ada, _) = await BothAsync();
        // groups lists the caller's own groups; find_group then searches by part of a name.
        Assert.True(Has((await ada.OkAsync("groups"))["groups"], g => Str(g, "name") == Group));
        var found = (await ada.OkAsync("find_group", """{"name":"Analytical"}"""))["groups"]!;
        // A lower bound rather than an exact count, since the joining test moves Bob out of the
        // group and back in.
        Assert.True(Has(found, g => Str(g, "name") == Group && g["members"]!.GetValue<int>() >= 3));
        var info = await ada.OkAsync("group_info", Args(new { group = Group }));
        Assert.Equal("Ada Lovelace", Str(info, "founder"));
        // Open enrollment is what lets Bob join directly in the joining test.
        Assert.True(info["open_enrollment"]!.GetValue<bool>());
        var members = (await ada.OkAsync("group_members", Args(new { group = Group })))["members"]!;
        // group_members gives each member's title; Charles's must be Officer.
        Assert.True(Has(members, m => Str(m, "id") == CharlesId && Str(m, "title") == "Officer"));
        var roles = (await ada.OkAsync("group_roles", Args(new { group = Group })))["roles"]!;
        // Each role lists its abilities by name, and the Owners role must include SendNotices.
        Assert.True(Has(roles, r => Str(r, "name") == "Owners" && Has(r["abilities"], a => a.ToString() == "SendNotices")));

        // Ada's notices setting is turned off, checked in the reply and in groups, and then turned
        // back on.
        var settings = await ada.OkAsync("group_settings", Args(new { group = Group, notices = false }));
        Assert.False(settings["notices"]!.GetValue<bool>());
        Assert.True(Has((await ada.OkAsync("groups"))["groups"], g => Str(g, "name") == Group && !g["notices"]!.GetValue<bool>()));
        await ada.OkAsync("group_settings", Args(new { group = Group, notices = true }));
    }

    [Fact]
    public async Task LeavingJoiningTagsAndInvitations()
    {
        var (ada, bob) = await BothAsync();
        // Bob is taken out first if an earlier run left him in, so the join starts from a known
        // state.
        if (Has((await bob.OkAsync("groups"))["groups"], g => Str(g, "name") == Group))
            await bob.OkAsync("leave_group", Args(new { group = Group }));
        Assert.False(Has((await bob.OkAsync("groups"))["groups"], g => Str(g, "name") == Group));

        // join_group is given a UUID here instead of the name; the next check ties it to the named
        // group.
        await bob.OkAsync("join_group", """{"group":"60000000-0000-4000-8000-000000000001"}""");
        Assert.True(Has((await bob.OkAsync("groups"))["groups"], g => Str(g, "name") == Group));
        // A title is chosen, and the group's active flag for Bob is polled until it shows.
        await bob.OkAsync("set_group_tag", Args(new { group = Group, title = "Member" }));
        await Until(async () => Has((await bob.OkAsync("groups"))["groups"], g => Str(g, "name") == Group && g["active"]!.GetValue<bool>()), "the tag");

        // Out again, and back in through Ada's invitation.
        await bob.OkAsync("leave_group", Args(new { group = Group }));
        // Ada invites after Bob has left; the prompt is matched by its kind alone.
        await ada.OkAsync("invite_to_group", Args(new { group = Group, who = "Bob Builder" }));
        var invite = await PromptAsync(bob, p => Str(p, "offer") == "group_invite", "the invitation");
        await bob.OkAsync("answer", Args(new { prompt = invite["id"]!.GetValue<int>(), accept = true }));
        // Accepting the invitation must put Bob back in the group.
        await Until(async () => Has((await bob.OkAsync("groups"))["groups"], g => Str(g, "name") == Group), "Bob in the group again");
    }

    [Fact]
    public async Task ASentNoticeIsListedReadAndHeard()
    {
        var (ada, bob) = await BothAsync();
        // Bob's event position is taken before the notice is sent, so the later events call only
        // looks at what came after it.
        var after = (await bob.OkAsync("events", """{"max":1000}"""))["next_after"]!.GetValue<long>();
        var subject = Unique("Meeting ");
        // The notice carries a notecard from Ada's inventory as its attachment.
        await ada.OkAsync("send_notice", Args(new { group = Group, subject, message = "Engines at noon.", item = "Notecards/Shopping list" }));
        JsonNode? notice = null;
        // The notice list fills in later, so it is polled, and the matching notice is kept from
        // the poll that found it.
        await Until(async () => (notice = (await ada.OkAsync("group_notices", Args(new { group = Group })))["notices"]!.AsArray()
            .FirstOrDefault(n => Str(n, "subject") == subject)) is not null, "the notice listed");
        // The list only flags that an attachment exists; read_notice then gives the text and the
        // attachment's name.
        Assert.True(notice!["attachment"]!.GetValue<bool>());
        var read = await ada.OkAsync("read_notice", Args(new { notice = Str(notice, "id") }));
        Assert.Equal("Engines at noon.", Str(read, "text"));
        Assert.Equal("Shopping list", Str(read, "attachment"));
        // In a $$ raw string single braces are literal JSON and {{after}} is the interpolation.
        // types narrows the reply to notices, and wait is 10.
        var heard = await bob.OkAsync("events", $$"""{"after":{{after}},"wait":10,"types":"notice"}""");
        Assert.True(Has(heard["events"], e => Str(e, "subject") == subject && Str(e, "from_id") == AdaId));
    }

    [Fact]
    public async Task CharterAndRolesChange()
    {
        var (ada, bob) = await BothAsync();
        // The old charter is saved so finally can write it back.
        var old = Str(await ada.OkAsync("group_info", Args(new { group = Group })), "charter");
        var charter = Unique("For friends of engines, ");
        await ada.OkAsync("set_charter", Args(new { group = Group, charter }));
        // Read through Bob, to check that another member sees the change.
        try { await Until(async () => Str(await bob.OkAsync("group_info", Args(new { group = Group })), "charter") == charter, "the charter"); }
        finally { await ada.OkAsync("set_charter", Args(new { group = Group, charter = old })); }

        var role = Unique("Testers");
        // Saving with name creates a role; saving with role and a title changes an existing one.
        // Each is polled because the role list updates later.
        await ada.OkAsync("save_role", Args(new { group = Group, name = role, title = "Tester", description = "Made by a test." }));
        await Until(async () => Has((await ada.OkAsync("group_roles", Args(new { group = Group })))["roles"], r => Str(r, "name") == role), "the new role");
        await ada.OkAsync("save_role", Args(new { group = Group, role, title = "Chief tester" }));
        await Until(async () => Has((await ada.OkAsync("group_roles", Args(new { group = Group })))["roles"],
            r => Str(r, "name") == role && Str(r, "title") == "Chief tester"), "the role's new title");
        // Deleted again so test roles do not pile up in the shared group.
        await ada.OkAsync("delete_role", Args(new { group = Group, role }));
        await Until(async () => !Has((await ada.OkAsync("group_roles", Args(new { group = Group })))["roles"], r => Str(r, "name") == role), "the role gone");

        // Bob, a plain member, may not.
        Assert.False((await bob.CallAsync("set_charter", Args(new { group = Group, charter = "Mine now" })))["ok"]!.GetValue<bool>());
    }

    // ---- places and movement ----------------------------------------------------------------------

    [Fact]
    public async Task ParcelPlacesAndSearchTellWhereThingsAre()
    {
        var (ada, _) = await BothAsync();
        JsonObject? parcel = null;
        // parcel is polled until it names Ada's Garden, and the reply from that poll gives the
        // owner.
        await Until(async () => Str(parcel = await ada.OkAsync("parcel"), "parcel") == "Ada's Garden", "the parcel");
        Assert.Equal(AdaId, Str(parcel, "owner_id"));
        Assert.True(Has((await ada.OkAsync("places"))["places"], p => Str(p, "region") == "Ada Isle"));
        // find_place matches part of a name and can return several places, so the exact one is
        // picked and its id is passed to place_info.
        var place = (await ada.OkAsync("find_place", """{"name":"Builder"}"""))["places"]!.AsArray().First(p => Str(p, "name") == "Builder's Yard")!;
        var info = await ada.OkAsync("place_info", Args(new { place = Str(place, "id") }));
        Assert.Equal("Builder Bay", Str(info, "region"));
        Assert.Equal(BobId, Str(info, "owner_id"));
        // Traffic must agree between the search result and the place's own info.
        Assert.Equal(info["traffic"]!.GetValue<long>(), place["traffic"]!.GetValue<long>());
    }

    [Fact]
    public async Task TeleportChangesTheRegionAndFailsForAnUnknownOne()
    {
        var (ada, _) = await BothAsync();
        // teleport replies with the region reached, which status then confirms.
        Assert.Equal("Builder Bay", Str(await ada.OkAsync("teleport", """{"to":"Builder Bay"}"""), "region"));
        Assert.Equal("Builder Bay", Str(await ada.OkAsync("status"), "region"));
        var place = (await ada.OkAsync("find_place", """{"name":"Garden"}"""))["places"]!.AsArray().First(p => Str(p, "name") == "Ada's Garden")!;
        // A place id from find_place works as a destination too.
        Assert.Equal("Ada Isle", Str(await ada.OkAsync("teleport", Args(new { to = Str(place, "id") })), "region"));

        // A region not on the grid fails through CallAsync with ok false and an error text. status
        // then shows Ada still on Ada Isle, where the previous teleport took her.
        var nowhere = await ada.CallAsync("teleport", """{"to":"Nowhere Land/128/128/25"}""");
        Assert.False(nowhere["ok"]!.GetValue<bool>());
        Assert.StartsWith("Teleport failed: Nowhere Land isn't on the grid", Str(nowhere, "error"));
        Assert.Equal("Ada Isle", Str(await ada.OkAsync("status"), "region"));
    }

    [Fact]
    public async Task WalkFaceSitStandAndHome()
    {
        var (ada, _) = await BothAsync();
        // Walks from x 100 to x 110 at the same y; arrived reports that she got there.
        var walked = await ada.OkAsync("walk", """{"to":"110,100"}""");
        Assert.True(walked["arrived"]!.GetValue<bool>());
        // The range 108 to 111 allows her to stop a little short of the target or just past it.
        Assert.InRange((await ada.OkAsync("status"))["position"]!["x"]!.GetValue<double>(), 108, 111);
        await ada.OkAsync("face", """{"direction":"north"}""");
        // Only the start is compared, so anything status adds after the compass word is allowed.
        Assert.StartsWith("north", Str(await ada.OkAsync("status"), "facing"));

        await ada.OkAsync("sit_on_object", """{"object":"Ada's bench"}""");
        // Sitting and standing are polled rather than read once.
        await Until(async () => (await ada.OkAsync("status"))["sitting"]!.GetValue<bool>(), "Ada sitting");
        await ada.OkAsync("stand");
        await Until(async () => !(await ada.OkAsync("status"))["sitting"]!.GetValue<bool>(), "Ada standing");

        // Home is where she stood; from another region, home brings her back there.
        await ada.OkAsync("teleport", """{"to":"Ada Isle/90/120/25"}""");
        // Home is recorded at 90,120 on Ada Isle; teleporting to "home" from Builder Bay must
        // bring her back there.
        await ada.OkAsync("set_home");
        await ada.OkAsync("teleport", """{"to":"Builder Bay"}""");
        Assert.Equal("Ada Isle", Str(await ada.OkAsync("teleport", """{"to":"home"}"""), "region"));
        var at = (await ada.OkAsync("status"))["position"]!;
        // Compared as whole numbers against the x and y where home was set.
        Assert.Equal((90, 120), (at["x"]!.GetValue<int>(), at["y"]!.GetValue<int>()));
    }

    [Fact]
    public async Task ALandmarkMadeHereLeadsBackHere()
    {
        var (ada, _) = await BothAsync();
        var name = Unique("Spot");
        await ada.OkAsync("teleport", """{"to":"Ada Isle/70/130/25"}""");
        // make_landmark replies with the new landmark's inventory path, under Landmarks with the
        // given name.
        Assert.Equal("/My Inventory/Landmarks/" + name, Str(await ada.OkAsync("make_landmark", Args(new { name })), "path"));
        await ada.OkAsync("teleport", """{"to":"Builder Bay"}""");
        // A landmark's name works as a teleport destination; x 70 confirms it kept the spot where
        // it was made.
        Assert.Equal("Ada Isle", Str(await ada.OkAsync("teleport", Args(new { to = name })), "region"));
        Assert.Equal(70, (await ada.OkAsync("status"))["position"]!["x"]!.GetValue<int>());
    }

    [Fact]
    public async Task AnimationsAndGesturesPlay()
    {
        var (ada, bob) = await BothAsync();
        // Animations are played and stopped by name; the replies confirm each in text.
        Assert.Equal("Playing dance1.", Str(await ada.OkAsync("play_animation", """{"animation":"dance1"}"""), "said"));
        Assert.Equal("Stopped dance1.", Str(await ada.OkAsync("stop_animation", """{"animation":"dance1"}"""), "said"));

        var name = Unique("Wave");
        // The trigger is a slash followed by the lower-cased name.
        await ada.OkAsync("make_item", Args(new { type = "gesture", name, trigger = "/" + name.ToLowerInvariant() }));
        await ada.OkAsync("make_item", Args(new { type = "notecard", name }));   // a notecard of that name is no second gesture
        Assert.True(Has((await ada.OkAsync("gestures"))["gestures"], g => Str(g, "name") == name));
        // Turning the gesture off drops it from gestures, and run_gesture then refuses it.
        await ada.OkAsync("set_gesture", Args(new { gesture = name, on = false }));
        Assert.False(Has((await ada.OkAsync("gestures"))["gestures"], g => Str(g, "name") == name));
        Assert.False((await ada.CallAsync("run_gesture", Args(new { gesture = name })))["ok"]!.GetValue<bool>());
        await ada.OkAsync("set_gesture", Args(new { gesture = name, on = true }));
        // Once it is on again it runs, and the reply names it.
        Assert.Equal($"Ran {name}.", Str(await ada.OkAsync("run_gesture", Args(new { gesture = name })), "said"));

        // A gesture with a chat step says its words in local chat, where Bob hears them.
        var wasOn = Has((await ada.OkAsync("gestures"))["gestures"], g => Str(g, "name") == "Hello wave");
        // Hello wave's prior state is read first, and finally turns it off again only if it was
        // off before.
        await ada.OkAsync("set_gesture", """{"gesture":"Gestures/Hello wave","on":true}""");
        try
        {
            await ada.OkAsync("run_gesture", """{"gesture":"Hello wave"}""");
            // Bob's local chat, up to 200 lines, is read until Ada's words show there.
            await Until(async () => Has((await bob.OkAsync("read_chat", """{"conversation":"local","lines":200}"""))["lines"],
                l => Str(l, "from_id") == AdaId && Str(l, "text") == "Hello, everyone!"), "the gesture's words at Bob's");
        }
        finally { if (!wasOn) await ada.OkAsync("set_gesture", """{"gesture":"Gestures/Hello wave","on":false}"""); }
    }

    // ---- objects and HUDs -------------------------------------------------------------------------

    [Fact]
    public async Task NearbyObjectsAreDescribedAndTheirContentsListed()
    {
        var (ada, _) = await BothAsync();
        // nearby_objects gives owner "you" for objects the caller owns.
        Assert.True(Has((await ada.OkAsync("nearby_objects"))["objects"], o => Str(o, "name") == "Welcome Board" && Str(o, "owner") == "you"));
        var info = await ada.OkAsync("object_info", """{"object":"Welcome Board"}""");
        Assert.Equal("Touch for a welcome.", Str(info, "description"));
        Assert.Equal("Ada Lovelace", Str(info, "creator"));
        // object_contents lists an object's inventory, with a type for each item.
        var contents = (await ada.OkAsync("object_contents", """{"object":"Dance Ball"}"""))["contents"]!;
        Assert.True(Has(contents, c => Str(c, "name") == "Dance script" && Str(c, "type") == "script"));

        // A unique log file for the grid to write to. The environment variable named below is set
        // for these calls and cleared in finally.
        var log = Path.Combine(TestSetup.DataDir, "standin-" + Guid.NewGuid().ToString("N")[..6] + ".log");
        Environment.SetEnvironmentVariable("FENRALIN_STANDIN_LOG", log);
        try
        {
            // The script is stopped and then started again, so both messages must reach the log.
            // The wait is on the later one, and the earlier one is checked afterwards.
            await ada.OkAsync("set_script_running", """{"object":"Dance Ball","script":"Dance script","running":false}""");
            await ada.OkAsync("set_script_running", """{"object":"Dance Ball","script":"Dance script","running":true}""");
            // The file checks are synchronous, so Task.FromResult wraps them to fit Until.
            await Until(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains("set running by Ada Lovelace")), "the grid to hear it");
            Assert.Contains("set not running by Ada Lovelace", File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable("FENRALIN_STANDIN_LOG", null); }
    }

    [Fact]
    public async Task TouchingAnObjectGetsItsAnswer()
    {
        var (ada, _) = await BothAsync();
        // The board's answer arrives in local chat and is polled for there.
        await ada.OkAsync("touch_object", """{"object":"Welcome Board"}""");
        await Until(async () => Has((await ada.OkAsync("read_chat", """{"conversation":"local","lines":200}"""))["lines"],
            l => Str(l, "text") == "Welcome to Ada Isle, Ada Lovelace!"), "the board's welcome");
        // The kiosk answers with a menu prompt, and answer passes the chosen button instead of
        // accept.
        await ada.OkAsync("touch_object", """{"object":"Menu Kiosk"}""");
        var menu = await PromptAsync(ada, p => Str(p, "kind") == "menu" && Str(p, "object_name") == "Menu Kiosk", "the kiosk's menu");
        // The reply quotes both the button and the object.
        Assert.Equal("Pressed \"Blue\" on Menu Kiosk's menu.", Str(await ada.OkAsync("answer", Args(new { prompt = menu["id"]!.GetValue<int>(), button = "Blue" })), "said"));
    }

    [Fact]
    public async Task TakenDeletedAndReturnedObjectsLeaveTheRegion()
    {
        var (_, bob) = await BothAsync();
        // Bob moves to a spot in Builder Bay near the objects, and Here looks within 50 metres of
        // him.
        await bob.OkAsync("teleport", """{"to":"Builder Bay/112/118/25"}""");
        async Task<bool> Here(string name) => Has((await bob.OkAsync("nearby_objects", """{"radius":50}"""))["objects"], o => Str(o, "name") == name);
        Assert.True(await Here("Old crate"));

        // A copy leaves the object where it is.
        var copies = await FoundAsync(bob, "Crane");
        // copy true takes a copy into inventory and leaves the original in place.
        await bob.OkAsync("take_object", """{"object":"Crane","copy":true}""");
        await Until(async () => await FoundAsync(bob, "Crane") == copies + 1, "the Crane's copy");
        Assert.True(await Here("Crane"));

        // Without copy the object moves into inventory and leaves the region. The count must then
        // be exactly 1.
        await bob.OkAsync("take_object", """{"object":"Old crate"}""");
        await Until(async () => !await Here("Old crate"), "the crate gone");
        await Until(async () => await FoundAsync(bob, "Old crate") == 1, "the crate in Bob's inventory");

        // A deleted object ends up in Bob's Trash, found by a path containing /Trash/.
        await bob.OkAsync("delete_object", """{"object":"Broken ladder"}""");
        await Until(async () => !await Here("Broken ladder"), "the ladder gone");
        await Until(async () => (await bob.OkAsync("find_items", """{"name":"Broken ladder","include_trash":true}"""))["found"]!.AsArray()
            .Any(i => Str(i, "path").Contains("/Trash/")), "the ladder in the Trash");

        // A returned object ends up in Lost And Found at exactly that path.
        await bob.OkAsync("return_object", """{"object":"Spare plank"}""");
        await Until(async () => !await Here("Spare plank"), "the plank gone");
        await Until(async () => (await bob.OkAsync("find_items", """{"name":"Spare plank"}"""))["found"]!.AsArray()
            .Any(i => Str(i, "path") == "/My Inventory/Lost And Found/Spare plank"), "the plank in Lost And Found");
    }

    [Fact]
    public async Task AWornHudIsListedTouchedViewedAndItsButtonsLabeled()
    {
        var (ada, bob) = await BothAsync();
        const string Hud = "Objects/Colour HUD";
        // The HUD comes from Ada's inventory and is worn at the HUD Center point.
        await ada.OkAsync("wear", Args(new { item = Hud, point = "HUD Center" }));
        try
        {
            JsonObject? parts = null;
            // hud_parts is polled until the HUD's part is listed; the first part must be
            // touchable.
            await Until(async () => Has((parts = await ada.OkAsync("hud_parts", Args(new { hud = Hud })))["parts"], p => Str(p, "name") == "Colour HUD"), "the HUD's parts");
            Assert.True(parts!["parts"]![0]!["touchable"]!.GetValue<bool>());
            // Nobody else sees a HUD.
            Assert.False(Has((await bob.OkAsync("outfit", """{"who":"Ada Lovelace"}"""))["attachments"], t => Str(t, "name") == "Colour HUD"));

            // Touching the part opens its menu as a prompt for Ada, and a button is then chosen.
            await ada.OkAsync("touch_hud", Args(new { hud = Hud, part = "Colour HUD" }));
            var menu = await PromptAsync(ada, p => Str(p, "kind") == "menu" && Str(p, "message") == "Which colour for the HUD?", "the HUD's menu");
            await ada.OkAsync("answer", Args(new { prompt = menu["id"]!.GetValue<int>(), button = "Red" }));

            // Face 0 of the part comes back as a PNG image, with max_size 64.
            var face = await ada.OkAsync("view_hud_face", Args(new { hud = Hud, part = "Colour HUD", face = 0, max_size = 64 }));
            Assert.Equal("image/png", Str(face["image"], "mime_type"));

            var label = Unique("Picker");
            // A label names a point on a face, here its middle (s and t of 0.5), so touch_hud can
            // later press it by name.
            await ada.OkAsync("label_hud_button", Args(new { hud = Hud, label, part = "Colour HUD", face = 0, s = 0.5, t = 0.5 }));
            Assert.True(Has((await ada.OkAsync("hud_parts", Args(new { hud = Hud })))["buttons"], b => Str(b, "name") == label));
            await ada.OkAsync("touch_hud", Args(new { hud = Hud, button = label }));
            // The id bound picks out a menu newer than the first one, which can still be listed.
            await PromptAsync(ada, p => Str(p, "kind") == "menu" && Str(p, "message") == "Which colour for the HUD?" && p["id"]!.GetValue<int>() > menu["id"]!.GetValue<int>(), "the menu again");
            // Forgetting the label removes it from buttons.
            await ada.OkAsync("forget_hud_button", Args(new { hud = Hud, button = label }));
            Assert.False(Has((await ada.OkAsync("hud_parts", Args(new { hud = Hud })))["buttons"], b => Str(b, "name") == label));
        }
        finally { await ada.OkAsync("take_off", Args(new { item = Hud })); }
    }

    // ---- money ------------------------------------------------------------------------------------

    [Fact]
    public async Task PaymentsMoveLindenDollarsBothWaysAndAreListed()
    {
        // Limits of L$100 a payment and L$1,000,000 a day keep the limits out of the way here.
        var (ada, bob) = await BothAsync(payEach: 100, payDay: 1_000_000);
        var (adaBefore, bobBefore) = (await BalanceAsync(ada), await BalanceAsync(bob));
        // pay replies with Ada's new balance straight away, while Bob's side is polled.
        var paid = await ada.OkAsync("pay", """{"to":"Bob Builder","amount":7,"reason":"For the crane"}""");
        Assert.Equal(adaBefore - 7, paid["balance"]!.GetValue<int>());
        await Until(async () => await BalanceAsync(bob) == bobBefore + 7, "Bob's L$");
        // Index 0 is taken as the newest transaction and must be this payment on both sides.
        Assert.Contains("L$7 to Bob Builder", Str((await ada.OkAsync("transactions", """{"max":5}"""))["transactions"]![0], "text"));
        Assert.Contains("L$7 from Ada Lovelace", Str((await bob.OkAsync("transactions", """{"max":5}"""))["transactions"]![0], "text"));

        await ada.OkAsync("pay_object", """{"object":"Tip Jar","amount":5}""");
        // The tip reaches Bob: bobBefore + 7 + 5 = bobBefore + 12.
        await Until(async () => await BalanceAsync(bob) == bobBefore + 12, "the tip at Bob's");

        var chairs = await FoundAsync(ada, "Chair for sale");
        // buy_object reports the sale type, copy, and Ada gets one more chair in inventory.
        var bought = await ada.OkAsync("buy_object", """{"object":"Chair for sale"}""");
        Assert.True(bought["arrived"]!.GetValue<bool>());
        Assert.Equal("copy", Str(bought, "sells"));
        await Until(async () => await FoundAsync(ada, "Chair for sale") == chairs + 1, "the chair in Ada's inventory");
        // The chair costs L$25: Bob ends 37 up (7 + 5 + 25) and Ada ends 37 down.
        await Until(async () => await BalanceAsync(bob) == bobBefore + 37, "the chair's price at Bob's");
        Assert.Equal(adaBefore - 37, await BalanceAsync(ada));
    }

    [Fact]
    public async Task PaymentsStopAtTheBalanceAndTheGrantsLimits()
    {
        // Called for the logins and placement. The clients below are extra programs for the same
        // avatars, and none of them logs in again.
        await BothAsync();
        // Limits far above any balance, so only the balance stops the payment.
        using var bob = ApiTestServer.Client("Bob Builder", Everything, payEach: 10_000_000, payDay: 10_000_000);
        var balance = await BalanceAsync(bob);
        // One L$ more than the balance is refused. N0 formats with group separators, so a balance
        // of 1234 reads 1,234 in an English culture.
        var over = await bob.CallAsync("pay", Args(new { to = "Ada Lovelace", amount = balance + 1 }));
        Assert.Equal($"Not enough L$: the balance is L${balance:N0}.", Str(over, "error"));
        Assert.Equal(balance, await BalanceAsync(bob));

        using var each = ApiTestServer.Client("Ada Lovelace", Everything, payEach: 5, payDay: 1000);
        // 6 is over the L$5 per-payment limit.
        Assert.Equal("That's over the limit of L$5 a payment.", Str(await each.CallAsync("pay", """{"to":"Bob Builder","amount":6}"""), "error"));
        // The day's limit is only 3 above PayLedger.Today's figure for Ada, while L$50 a payment
        // allows the L$25 chair. So the day's limit is what refuses the purchase.
        using var day = ApiTestServer.Client("Ada Lovelace", Everything, payEach: 50, payDay: PayLedger.Today("Ada Lovelace") + 3);
        Assert.StartsWith("That's over the day's limit", Str(await day.CallAsync("buy_object", """{"object":"Chair for sale"}"""), "error"));
        using var none = ApiTestServer.Client("Ada Lovelace", "login,read,move");
        // A grant of login, read and move lacks the pay permission.
        Assert.StartsWith("Not allowed: pay needs", Str(await none.CallAsync("pay", """{"to":"Bob Builder","amount":1}"""), "error"));
        using var noLimits = ApiTestServer.Client("Ada Lovelace", Everything);
        // Everything is allowed but no limits are given, and the zero defaults mean programs may
        // not spend at all.
        Assert.StartsWith("Programs can't spend L$", Str(await noLimits.CallAsync("pay_object", """{"object":"Tip Jar","amount":1}"""), "error"));
        // None of the refused calls moved any money.
        Assert.Equal(balance, await BalanceAsync(bob));
    }

    // ---- land -------------------------------------------------------------------------------------

    [Fact]
    public async Task LandIsReadChangedAndItsListsKept()
    {
        var (ada, bob) = await BothAsync();
        // A read-only grant may look at land, but set_land is refused.
        using (var reader = ApiTestServer.Client("Ada Lovelace", "read"))
            Assert.StartsWith("Not allowed: set_land needs", Str(await reader.CallAsync("set_land", """{"fly":false}"""), "error"));
        // owners true adds the per-owner object counts that are checked below.
        var land = await ada.OkAsync("land", """{"owners":true}""");
        Assert.Equal("Ada's Garden", Str(land["parcel"]!["general"], "name"));
        Assert.True(Has(land["parcel"]!["objects"]!["owners"], o => Str(o, "id") == AdaId && o["count"]!.GetValue<int>() > 0));

        var old = Str(land["parcel"]!["general"], "description");
        var description = Unique("A garden, as a test left it ");
        // set_land replies with the parcel as changed. The old description is saved first, and
        // finally writes it back with fly on.
        var set = await ada.OkAsync("set_land", Args(new { description, fly = false }));
        try
        {
            // The reply must show both the new description and fly off.
            Assert.Equal(description, Str(set["parcel"]!["general"], "description"));
            Assert.False(set["parcel"]!["options"]!["fly"]!.GetValue<bool>());
            // Bob, on the parcel, is told.
            await Until(async () => Str(await bob.OkAsync("parcel"), "description") == description, "the change at Bob's");
        }
        finally { await ada.OkAsync("set_land", Args(new { description = old, fly = true })); }

        // Charles is banned and then unbanned, and each change is read back from the parcel's
        // access list.
        await ada.OkAsync("land_list", """{"list":"banned","add":"Charles Babbage"}""");
        Assert.True(Has((await ada.OkAsync("land"))["parcel"]!["access"]!["banned"], b => Str(b, "id") == CharlesId));
        await ada.OkAsync("land_list", """{"list":"banned","remove":"Charles Babbage"}""");
        Assert.False(Has((await ada.OkAsync("land"))["parcel"]!["access"]!["banned"], b => Str(b, "id") == CharlesId));
    }

    [Fact]
    public async Task OthersObjectsAreReturnedFromTheLand()
    {
        var (_, bob) = await BothAsync();
        // Bob stands in Builder Bay, within 50 metres of where the Litter lies.
        await bob.OkAsync("teleport", """{"to":"Builder Bay/116/118/25"}""");
        // An earlier run may already have returned the Litter, so the return is only exercised
        // when it is there. Its presence must show as a count of others' objects above zero.
        if (Has((await bob.OkAsync("nearby_objects", """{"radius":50}"""))["objects"], o => Str(o, "name") == "Litter"))
        {
            Assert.True((await bob.OkAsync("land"))["parcel"]!["objects"]!["others"]!.GetValue<int>() > 0);
            await bob.OkAsync("return_land_objects", """{"whose":"others"}""");
            await Until(async () => !Has((await bob.OkAsync("nearby_objects", """{"radius":50}"""))["objects"], o => Str(o, "name") == "Litter"), "the litter gone");
        }
        // Either way no one else's objects remain, and a further return reports that there are
        // none.
        Assert.Equal(0, (await bob.OkAsync("land"))["parcel"]!["objects"]!["others"]!.GetValue<int>());
        Assert.StartsWith("There are none of everyone else's objects", Str(await bob.OkAsync("return_land_objects", """{"whose":"others"}"""), "said"));
    }

    // ---- RLV and reports --------------------------------------------------------------------------

    [Fact]
    public async Task RlvRestrictionsAreListedAndReleased()
    {
        var (ada, _) = await BothAsync();
        // RLV is on for the avatars Preferences list (kept in settings.json), from their next login.
        ApiTestServer.Hosts.UpdateSettings(s => s.Prefs.RlvAvatars.Add(AdaId));
        // After the new login status must report rlv on.
        try
        {
            await ada.OkAsync("logout");
            await ada.LoginAsync();
            Assert.True((await ada.OkAsync("status"))["rlv"]!.GetValue<bool>());
            // Back to BothAsync's spot, where touching the Leash Post applies its restrictions.
            await ada.OkAsync("teleport", """{"to":"Ada Isle/100/100/25"}""");
            await ada.OkAsync("touch_object", """{"object":"Leash Post"}""");
            JsonObject? rlv = null;
            // rlv lists one source per object, each with its restriction names and its owner.
            await Until(async () => Has((rlv = await ada.OkAsync("rlv"))["sources"], s => Str(s, "name") == "Leash Post"), "the post's restrictions");
            Assert.Contains("fly", rlv!["sources"]![0]!["restrictions"]!.AsArray().Select(r => r!.ToString()));
            Assert.Equal("Ada Lovelace", Str(rlv["sources"]![0]!, "owner_name"));
            // "all" leaves out releasing RLV: the grant has to name it.
            using (var all = ApiTestServer.Client("Ada Lovelace", "all"))
                Assert.StartsWith("Not allowed: release_rlv needs", Str(await all.CallAsync("release_rlv", """{"source":"all"}"""), "error"));
            // Releasing by name clears that source, and the list is empty afterwards.
            Assert.Equal("Released Leash Post.", Str(await ada.OkAsync("release_rlv", """{"source":"Leash Post"}"""), "said"));
            Assert.Empty((await ada.OkAsync("rlv"))["sources"]!.AsArray());
            // Releasing all with nothing held is an error, so CallAsync is used.
            Assert.Equal("Nothing holds RLV restrictions on the avatar.", Str(await ada.CallAsync("release_rlv", """{"source":"all"}"""), "error"));
        }
        finally
        {
            // Ada is taken off the list and logged in again, so later tests get her without RLV.
            ApiTestServer.Hosts.UpdateSettings(s => s.Prefs.RlvAvatars.Remove(AdaId));
            await ada.OkAsync("logout");
            await ada.LoginAsync();
        }
    }

    [Fact]
    public async Task AnAbuseReportReachesTheGrid()
    {
        var (ada, _) = await BothAsync();
        // A unique log file. The summary is unique too and forms the report's first line, so the
        // wait can look for it in the log.
        var log = Path.Combine(TestSetup.DataDir, "standin-" + Guid.NewGuid().ToString("N")[..6] + ".log");
        var summary = Unique("Griefing at the garden ");
        Environment.SetEnvironmentVariable("FENRALIN_STANDIN_LOG", log);
        try
        {
            // category sets the report's kind, and the said text confirms it was sent.
            var sent = await ada.OkAsync("report_abuse", Args(new { text = summary + "\nSomeone keeps pushing visitors.", category = "Complaint" }));
            Assert.StartsWith("Sent to the grid's abuse desk", Str(sent, "said"));
            // The log must show the summary first, and then the sender's name.
            await Until(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains(summary)), "the report at the grid");
            Assert.Contains("abuse report from Ada Lovelace", File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable("FENRALIN_STANDIN_LOG", null); }
    }
}
