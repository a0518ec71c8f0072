using System.Net.Http;
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Kit;
using FenraLin.Model;
using FenraLin.Net;
using static FenraLin.Api.Json;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    // ---- People -----------------------------------------------------------------------------------

    /// <summary>A group's id: as given, or looked up by name.</summary>
    static async Task<UUID> GroupIdAsync(AvatarHost h, string which)
    {
        // The zero UUID is not taken as an id, so it falls through to a lookup by name.
        if (UUID.TryParse(which.Trim(), out var id) && id != UUID.Zero) return id;
        // Anything that isn't a nonzero UUID is looked up by name through GroupAsync.
        return (await GroupAsync(h, which)).Item1;
    }

    /// <summary>The known ones that go by this id, else by this name.</summary>
    static IEnumerable<(UUID Id, string Name)> Matching(IEnumerable<(UUID Id, string Name)> known, string what)
        => known.Where(k => UUID.TryParse(what, out var id) ? k.Id == id : k.Name.Equals(what.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The contact sets with their people, and the nicknames given.</summary>
    static JsonObject ContactBooks(ApiContext ctx, ApiArgs a)
    {
        var book = ctx.Session.Data;
        JsonObject Person(string id)
        {
            // A person the book has no name for gets an empty name rather than no name key.
            var o = new JsonObject { ["id"] = id, ["name"] = book.Names.GetValueOrDefault(id, "") };
            // The nickname key is present only when the book holds one for this id.
            if (UUID.TryParse(id, out var i) && book.Nickname(i) is { } nickname) o["nickname"] = nickname;
            return o;
        }
        JsonNode Set(ContactSet s) => new JsonObject
        {
            ["name"] = s.Name, ["color"] = s.Color, ["notices"] = s.Notices,
            ["people"] = new JsonArray(s.Members.Select(m => (JsonNode)Person(m)).ToArray())
        };
        return new()
        {
            ["sets"] = new JsonArray(book.Sets.Values.Select(Set).ToArray()),
            ["nicknames"] = new JsonArray(book.Nicknames.Select(kv => (JsonNode)new JsonObject
            {
                ["id"] = kv.Key, ["name"] = book.Names.GetValueOrDefault(kv.Key, ""), ["nickname"] = kv.Value
            }).ToArray())
        };
    }
}
