using System.Net.Http;
using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Api;

public static partial class ApiCommands
{
    // ---- People -----------------------------------------------------------------------------------

    /// <summary>A group's id: as given, or looked up by name.</summary>
    static async Task<UUID> AnyGroupAsync(AvatarHost h, string which)
    {
        // The zero UUID is not taken as an id, so it falls through to a lookup by name.
        if (UUID.TryParse(which.Trim(), out var id) && id != UUID.Zero) return id;
        // Anything that isn't a nonzero UUID is looked up by name through GroupAsync.
        return (await GroupAsync(h, which)).Item1;
    }

    /// <summary>The known ones that go by this id, else by this name.</summary>
    static IEnumerable<(UUID Id, string Name)> Matching(IEnumerable<(UUID Id, string Name)> known, string what)
        => known.Where(k => UUID.TryParse(what, out var id) ? k.Id == id : k.Name.Equals(what.Trim(), StringComparison.OrdinalIgnoreCase));
}
