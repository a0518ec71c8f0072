using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// Group abilities by name: the enum's own names, and names for the flags the enum does not define.
/// </summary>
public static class GroupAbilities
{
    /// <summary>The ability names in a group's powers, from the lowest bit up.</summary>
    public static string[] Names(GroupPowers p)
    {
        var names = new List<string>();
        // Each of the 64 bits is checked on its own, so combined enum values never stand in for a
        // name.
        for (var bit = 0; bit < 64; bit++)
        {
            var power = (GroupPowers)(1UL << bit);
            if (!p.HasFlag(power)) continue;
            // Bits the enum leaves undefined get a name only when listed here; any other unknown
            // bit is left out of the list.
            var name = Enum.IsDefined(power) ? power.ToString() : bit switch
            {
                41 => "AllowHoldEvent", 46 => "AllowEnvironment", 47 => "MemberVisibleInDirectory",
                48 => "ReturnGroupOwned", 49 => "ExperienceAdmin", 50 => "ExperienceCreator", 51 => "GroupBanAccess",
                _ => null
            };
            if (name != null) names.Add(name);
        }
        return names.ToArray();
    }
}
