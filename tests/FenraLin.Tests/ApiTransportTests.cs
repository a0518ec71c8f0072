/*
 * Drives the shared loopback ApiServer end to end: each test takes fresh tokens from
 * ApiTestServer, logs its residents in with the login command and reads every answer as a JSON
 * object. The server produces events, conversations, prompts and Outbox deliveries after the call
 * that causes them, so the tests poll for them with Until instead of sleeping a fixed time. All
 * tests use the same server and the same residents, and the grant list only ever grows. Assertions
 * therefore look for something the test itself made, such as a random text or a known id, and
 * never rely on counts or empty lists.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using FenraLin.Api;

namespace FenraLin.Tests;

/// <summary>The HTTP API, MCP over HTTP and the --mcp relay, with the session, chat and prompt commands, through the
/// project's own ApiServer on a loopback port (<see cref="ApiTestServer"/>) and the stand-in grid.</summary>
public class ApiTransportTests
{
    /// <summary>
    /// The ids the tests expect the server to report for Ada, Bob and Charles; they are compared
    /// with status ids, event senders and conversation keys. Charles never logs in and is only ever
    /// addressed by id.
    /// </summary>
    private const string AdaId = "a0000000-0000-4000-8000-000000000001";
    private const string BobId = "b0000000-0000-4000-8000-000000000002";
    private const string CharlesId = "c0000000-0000-4000-8000-000000000003";

    /// <summary>
    /// True when any non-null element of the JSON array matches. A missing list throws instead of
    /// counting as no match, so a wrongly named field fails the test loudly.
    /// </summary>
    private static bool Has(JsonNode? list, Func<JsonNode, bool> match) => list!.AsArray().Any(n => n is not null && match(n));

    /// <summary>Waits until <paramref name="done"/> holds, asking again every tenth of a second, or fails.</summary>
    private static async Task Until(Func<Task<bool>> done, string what, int seconds = 10)
    {
        // The deadline is fixed once, before the first check. Each round asks done first, then
        // compares the clock, then waits 100 ms, so done is asked at least once even with seconds
        // 0. With the default of 10 seconds that is about 100 checks before the TimeoutException.
        for (var t = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(100))
            if (DateTime.UtcNow > t) throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>
    /// Posts the raw JSON-RPC text and asserts the HTTP status before parsing. The body must be a
    /// JSON object even on an error status, as with the 400 answer to unparseable input.
    /// </summary>
    private static async Task<JsonObject> McpAsync(HttpClient http, string message, HttpStatusCode status = HttpStatusCode.OK)
    {
        using var response = await http.PostAsync("/mcp", new StringContent(message, Encoding.UTF8, "application/json"));
        Assert.Equal(status, response.StatusCode);
        return (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    [Fact]
    public async Task SessionStatusLoginLogoutAndEvents()
    {
        using var ada = ApiTestServer.Client("Ada Lovelace");
        // Logs out first, so the test starts offline whatever an earlier test left behind; logout
        // still answers ok for an avatar that isn't online.
        await ada.OkAsync("logout");
        Assert.False((await ada.OkAsync("status"))["online"]!.GetValue<bool>());

        var login = await ada.LoginAsync();
        Assert.True(login["online"]!.GetValue<bool>());
        var status = await ada.OkAsync("status");
        Assert.Equal(AdaId, status["id"]!.ToString());
        // Status must report the same region that the login answer named.
        Assert.Equal(login["region"]!.ToString(), status["region"]!.ToString());

        // GET /api lists every command, marking the ones this token may use.
        var api = JsonNode.Parse(await ada.GetStringAsync("/api"))!;
        // The token was granted without allow, so this checks the default grant: say is allowed
        // and list_folder is not.
        Assert.Equal("Ada Lovelace", api["avatar"]!.ToString());
        Assert.True(Has(api["commands"], c => c["name"]!.ToString() == "say" && c["allowed"]!.GetValue<bool>()));
        Assert.True(Has(api["commands"], c => c["name"]!.ToString() == "list_folder" && !c["allowed"]!.GetValue<bool>()));

        // The login is an event, through the command and through GET /api/events.
        Assert.True(Has((await ada.OkAsync("events", """{"types":"login","max":1000}"""))["events"], e => e["type"]!.ToString() == "login"));
        // after=0 reads from the start of the event list, so the login made above must be among
        // the events.
        var viaGet = JsonNode.Parse(await ada.GetStringAsync("/api/events?after=0&max=1000&types=login"))!;
        Assert.True(Has(viaGet["events"], e => e["type"]!.ToString() == "login"));

        Assert.Equal("Logged out.", (await ada.OkAsync("logout"))["said"]!.ToString());
        Assert.False((await ada.OkAsync("status"))["online"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ChatAndImReachTheOtherAvatarAndWaitInTheOutboxWhileOffline()
    {
        using var ada = ApiTestServer.Client("Ada Lovelace");
        using var bob = ApiTestServer.Client("Bob Builder");
        await ada.LoginAsync();
        await bob.LoginAsync("Ada Isle");
        // next_after is read before anything is said, so the waits below only see events that come
        // after this point.
        var after = (await bob.OkAsync("events", """{"max":1000}"""))["next_after"]!.GetValue<long>();

        // The event stream, opened before the line is said, hands it on as a chat event.
        using var stream = await bob.GetAsync($"/api/events/stream?after={after}", HttpCompletionOption.ResponseHeadersRead);
        // The stream is read line by line; its event payloads arrive on lines that start with
        // "data:".
        using var lines = new StreamReader(await stream.Content.ReadAsStreamAsync());

        // A random suffix keeps the text apart from lines said in earlier runs or tests.
        var text = "Hello from the API " + Guid.NewGuid().ToString("N")[..6];
        // Shouted, so it carries across the region wherever the two stand.
        await ada.OkAsync("say", $$"""{"text":"{{text}}","volume":"shout"}""");
        // wait makes the call hold for up to 10 seconds until a chat event after the marker
        // arrives.
        var events = await bob.OkAsync("events", $$"""{"after":{{after}},"wait":10,"types":"chat"}""");
        Assert.True(Has(events["events"], e => e["text"]!.ToString() == text && e["from_id"]!.ToString() == AdaId));
        var read = await bob.OkAsync("read_chat", """{"conversation":"local","lines":200}""");
        Assert.True(Has(read["lines"], l => l["text"]!.ToString() == text));
        string? line;
        // Reads until a data line carries the text. If nothing comes within 10 seconds,
        // ReadLineAsync throws on the cancelled token; if the stream ends, line is null and the
        // assertion fails.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            while ((line = await lines.ReadLineAsync(timeout.Token)) is not null && !(line.StartsWith("data:") && line.Contains(text))) { }
        Assert.NotNull(line);

        // An IM opens the conversation at Bob's; his answer goes back through send.
        await ada.OkAsync("send_im", $$"""{"to":"Bob Builder","text":"IM {{text}}"}""");
        // An IM conversation's key is "im:" followed by the other avatar's id; Bob sees it only
        // once the IM has reached him.
        await Until(async () => Has((await bob.OkAsync("conversations"))["conversations"], c => c["key"]!.ToString() == "im:" + AdaId), "Bob's IM");
        await bob.OkAsync("typing", $$"""{"conversation":"im:{{AdaId}}","on":true,"seconds":1}""");
        await bob.OkAsync("send", $$"""{"conversation":"im:{{AdaId}}","text":"Back to you"}""");

        // To Charles, who never logs in: the grid keeps it for him.
        Assert.Equal("im:" + CharlesId, (await ada.OkAsync("send_im", $$"""{"to":"{{CharlesId}}","text":"For later"}"""))["conversation"]!.ToString());

        // Group chat, and a conference with both.
        await ada.OkAsync("join_group_chat", """{"group":"Analytical Society"}""");
        await ada.OkAsync("send_group", """{"group":"Analytical Society","text":"Hello, society"}""");
        // people is a single comma-separated string of ids, and the answer gives back the new
        // conversation's key.
        var conf = (await ada.OkAsync("start_conference", $$"""{"people":"{{BobId}}, {{CharlesId}}"}"""))["conversation"]!.ToString();
        await ada.OkAsync("send", $$"""{"conversation":"{{conf}}","text":"Conference line"}""");
        await Until(async () => Has((await bob.OkAsync("conversations"))["conversations"], c => c["key"]!.ToString() == conf), "the conference at Bob's");
        Assert.True(Has((await ada.OkAsync("chat_members", $$"""{"conversation":"{{conf}}"}"""))["in_chat"], m => m["id"]!.ToString() == BobId));
        // One conference is one log, whoever speaks in it.
        await bob.OkAsync("send", $$"""{"conversation":"{{conf}}","text":"Conference reply"}""");
        // A synchronous check on Ada's chat log file, which is named after the conference rather
        // than after the speaker, so Bob's reply shows up in Ada's log.
        await TestSetup.Until(() => FenraLin.Data.ChatLog.Tail("Ada Lovelace", "Conference - Bob, Charles").Any(l => l.EndsWith("Bob Builder: Conference reply")),
            "Bob's line in Ada's conference log");
        await ada.OkAsync("close_conversation", $$"""{"conversation":"{{conf}}"}""");

        // Logged out, an IM to a friend by name waits in the Outbox, can be changed there, and goes at the next login.
        await ada.OkAsync("logout");
        // While offline, an IM to Bob by name is not sent; the answer marks it queued and gives
        // its Outbox id.
        var queued = await ada.OkAsync("send_im", """{"to":"Bob Builder","text":"Queued"}""");
        Assert.True(queued["queued"]!.GetValue<bool>());
        var id = queued["outbox_id"]!.ToString();
        Assert.True(Has((await ada.OkAsync("outbox"))["outbox"], o => o["id"]!.ToString() == id));
        await ada.OkAsync("edit_outbox", $$"""{"id":"{{id}}","text":"Queued {{text}}"}""");
        await ada.LoginAsync();
        // Twenty seconds here, because the queued IM only goes out after the login completes.
        await Until(async () => Has((await bob.OkAsync("read_chat", $$"""{"conversation":"im:{{AdaId}}","lines":200}"""))["lines"],
            l => l["text"]!.ToString() == "Queued " + text), "the queued IM", 20);
        await Until(async () => !Has((await ada.OkAsync("outbox"))["outbox"], o => o["id"]!.ToString() == id), "the Outbox to empty");
    }

    [Fact]
    public async Task PromptsArePendingAndAnswered()
    {
        using var ada = ApiTestServer.Client("Ada Lovelace");
        // Bob's token is granted "all", so give and the group notice commands are not limited by
        // the default grant.
        using var bob = ApiTestServer.Client("Bob Builder", "all");
        await ada.LoginAsync();
        await bob.LoginAsync("Ada Isle");

        // A script menu: the stand-in's kiosk answers a touch with one.
        await ada.OkAsync("touch_object", """{"object":"Menu Kiosk"}""");
        JsonNode? menu = null;
        // menu is set inside the lambda. LastOrDefault takes the newest matching prompt, since
        // menus from the same kiosk left by earlier runs may still be pending.
        await Until(async () => (menu = (await ada.OkAsync("pending"))["prompts"]!.AsArray()
            .LastOrDefault(p => p!["kind"]!.ToString() == "menu" && p["object_name"]!.ToString() == "Menu Kiosk")) is not null, "the menu");
        Assert.Contains("Green", menu!["buttons"]!.AsArray().Select(b => b!.ToString()));
        // The prompt id is put into the arguments in its JSON form, unquoted, as the pending list
        // gave it.
        await ada.OkAsync("answer", $$"""{"prompt":{{menu["id"]}},"button":"Green"}""");
        // Once answered, the menu no longer appears among the pending prompts.
        Assert.False(Has((await ada.OkAsync("pending"))["prompts"], p => p["id"]!.ToString() == menu["id"]!.ToString()));

        // An inventory offer from Bob, accepted.
        await bob.OkAsync("give", """{"to":"Ada Lovelace","item":"Notecards/Building tips"}""");
        JsonNode? offer = null;
        await Until(async () => (offer = (await ada.OkAsync("pending"))["prompts"]!.AsArray()
            .LastOrDefault(p => p!["kind"]!.ToString() == "offer" && p["from_id"]!.ToString() == BobId)) is not null, "the offer");
        // The answer names the accepted item and the inventory folder it went into.
        Assert.Equal("Accepted \"Building tips\" into /My Inventory/Notecards.",
            (await ada.OkAsync("answer", $$"""{"prompt":{{offer!["id"]}},"accept":true,"folder":"Notecards"}"""))["said"]!.ToString());

        // A group notice's attachment.
        var notice = (await bob.OkAsync("group_notices", """{"group":"Analytical Society"}"""))["notices"]!.AsArray()
            .First(n => n?["attachment"]?.GetValue<bool>() == true)!;   // a notice without one lists none
        // Only the ending is checked: the attachment's name comes before it and depends on which
        // notice was picked.
        Assert.EndsWith("into /My Inventory/Textures.",
            (await bob.OkAsync("take_notice_attachment", $$"""{"notice":"{{notice["id"]}}","folder":"Textures"}"""))["said"]!.ToString());
    }

    [Fact]
    public async Task McpOverHttpInitializesListsAndCallsTools()
    {
        // A "read" grant: status is allowed and say is not, which the tool list below relies on.
        using var http = ApiTestServer.Client("Ada Lovelace", "read");
        var init = await McpAsync(http, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
        Assert.Equal("2025-03-26", init["result"]!["protocolVersion"]!.ToString());
        Assert.Equal("fenralin", init["result"]!["serverInfo"]!["name"]!.ToString());

        // A notification has no id, so the server answers 202 Accepted and the body is not parsed.
        using (var note = await http.PostAsync("/mcp", new StringContent("""{"jsonrpc":"2.0","method":"notifications/initialized"}""")))
            Assert.Equal(HttpStatusCode.Accepted, note.StatusCode);

        // Only what the grant allows.
        var tools = (await McpAsync(http, """{"jsonrpc":"2.0","id":2,"method":"tools/list"}"""))["result"]!["tools"]!;
        Assert.True(Has(tools, t => t["name"]!.ToString() == "status"));
        Assert.False(Has(tools, t => t["name"]!.ToString() == "say"));

        var call = await McpAsync(http, """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"status","arguments":{}}}""");
        Assert.False(call["result"]!["isError"]!.GetValue<bool>());
        // The tool result's text is itself a JSON document, the same answer the status command
        // gives.
        Assert.Equal("Ada Lovelace", JsonNode.Parse(call["result"]!["content"]![0]!["text"]!.ToString())!["avatar"]!.ToString());

        // -32602 and -32700 are the JSON-RPC error codes for invalid parameters and for
        // unparseable input; the parse error also comes with HTTP 400.
        Assert.Equal(-32602, (await McpAsync(http, """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"no_such_tool"}}"""))["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32700, (await McpAsync(http, "not json", HttpStatusCode.BadRequest))["error"]!["code"]!.GetValue<int>());
    }

    [Fact]
    public async Task RelayCarriesStdioLinesToTheServer()
    {
        var token = ApiTestServer.Grant("Ada Lovelace", "read");
        // Three messages and a blank line. The blank line gets no reply and neither does the
        // notification, which is why only two replies are expected.
        var input = new StringReader("""
            {"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}
            {"jsonrpc":"2.0","method":"notifications/initialized"}

            {"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"status","arguments":{}}}
            """);
        var output = new MemoryStream();
        await McpRelay.RelayAsync(input, output, token, () => ApiTestServer.Server.Port);
        // The replies are keyed by their JSON-RPC id; a duplicate id would make ToDictionary
        // throw.
        var replies = Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonNode.Parse(l)!).ToDictionary(r => r["id"]!.GetValue<int>());
        Assert.Equal(2, replies.Count);
        Assert.Equal("fenralin", replies[1]["result"]!["serverInfo"]!["name"]!.ToString());
        Assert.False(replies[2]["result"]!["isError"]!.GetValue<bool>());

        // A bad token, and nothing listening, come back as JSON-RPC errors.
        output = new MemoryStream();
        // A token the server doesn't know comes back as a JSON-RPC error line, not as an HTTP
        // failure.
        await McpRelay.RelayAsync(new StringReader("""{"jsonrpc":"2.0","id":7,"method":"tools/list"}"""), output, "mc_wrong", () => ApiTestServer.Server.Port);
        Assert.Contains("token isn't valid", JsonNode.Parse(Encoding.UTF8.GetString(output.ToArray()))!["error"]!["message"]!.ToString());
        output = new MemoryStream();
        // A port function that returns 1, where nothing is listening; the relay still writes a
        // JSON-RPC error whose message asks whether the server is running.
        await McpRelay.RelayAsync(new StringReader("""{"jsonrpc":"2.0","id":8,"method":"tools/list"}"""), output, token, () => 1, TimeSpan.Zero);
        Assert.Contains("is it running?", JsonNode.Parse(Encoding.UTF8.GetString(output.ToArray()))!["error"]!["message"]!.ToString());
    }

    [Fact]
    public async Task TheGateRefusesMissingAndWrongTokensPagesAndCommandsNotAllowed()
    {
        using (var none = ApiTestServer.ClientWith(null))
        using (var response = await none.GetAsync("/api"))
        {
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            // A request without a token gets a 401 with a Bearer challenge in WWW-Authenticate.
            Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);
        }
        using (var wrong = ApiTestServer.ClientWith("mc_not_a_token"))
        {
            using var response = await wrong.PostAsync("/api/call/status", new StringContent("{}"));
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            // The MCP endpoint is gated by the same token check as the HTTP API.
            using var mcp = await wrong.PostAsync("/mcp", new StringContent("""{"jsonrpc":"2.0","id":1,"method":"ping"}"""));
            Assert.Equal(HttpStatusCode.Unauthorized, mcp.StatusCode);
        }

        using var http = ApiTestServer.Client("Ada Lovelace", "read");
        // With a valid token, a request carrying a browser Origin header from another site is
        // still refused with 403.
        using (var page = new HttpRequestMessage(HttpMethod.Get, "/api") { Headers = { { "Origin", "https://example.com" } } })
        using (var response = await http.SendAsync(page))
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // A command outside the grant is refused with 403 and a "Not allowed" message, instead of
        // a 200 answer with ok false.
        using (var response = await http.PostAsync("/api/call/say", new StringContent("""{"text":"not allowed"}""")))
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Not allowed", await response.Content.ReadAsStringAsync());
        }
    }
}
