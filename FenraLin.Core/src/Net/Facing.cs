using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// Which way they are facing, said in words, and back again.
/// </summary>
public static class Facing
{
    /// <summary>
    /// What people say, and how many degrees each is: from north, turning
    /// round towards east.
    /// </summary>
    private static readonly (string[] Words, double Deg)[] Points =
    {
        (new[] {"n", "north"}, 0), (new[] {"ne", "northeast", "north-east"}, 45),
        (new[] {"e", "east"}, 90), (new[] {"se", "southeast", "south-east"}, 135),
        (new[] {"s", "south"}, 180), (new[] {"sw", "southwest", "south-west"}, 225),
        (new[] {"w", "west"}, 270), (new[] {"nw", "northwest", "north-west"}, 315),
    };

    /// <summary>
    /// Same order as the points, one per 45°, so an index from degrees divided by 45 lands here.
    /// </summary>
    private static readonly string[] Words =
        { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

    /// <summary>
    /// A direction from text: a compass point, degrees, or «left», «right»,
    /// «around», «back» or «behind» taken from the current direction.
    /// <c>null</c> for none of these.
    /// </summary>
    public static double? Parse(string text, double now)
    {
        // Case, spaces and a trailing degree sign are dropped, so " NE° " and "45°" both read.
        var t = text.Trim().ToLowerInvariant().TrimEnd('°');
        foreach (var (words, deg) in Points)
            if (words.Contains(t)) return deg;
        // A plain number is taken as degrees; -90 becomes 270 and 450 becomes 90.
        if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return Normal(d);
        return t switch
        {
            // «left» and «right» are turns from the current direction.
            "left" => Normal(now - 90), "right" => Normal(now + 90),
            "around" or "back" or "behind" => Normal(now + 180),
            _ => (double?)null,
        };
    }

    /// <summary>Which way one is looking at another: zero north, ninety east, in `[0, 360)`.</summary>
    public static double Towards(Vector3 from, Vector3 to) =>
        Normal(Math.Atan2(to.X - from.X, to.Y - from.Y) * 180 / Math.PI);

    /// <summary>
    /// The same direction as a heading in radians, counted anticlockwise with
    /// zero towards east; degrees turn with the clock from north.
    /// </summary>
    public static double ToHeading(double degrees) => Math.PI / 2 - (degrees * Math.PI / 180);

    /// <summary>A heading, back in those same degrees.</summary>
    public static double FromHeading(double heading) => Normal(90 - (heading * 180 / Math.PI));

    /// <summary>«north (0°)»: the compass point it is nearest to, with the degrees.</summary>
    public static string Describe(double degrees) =>
        $"{Words[(int)Math.Round(Normal(degrees) / 45) % 8]} ({Math.Round(Normal(degrees)) % 360:0}°)";

    /// <summary>
    /// C# remainder keeps the sign, so adding 360 and taking the remainder again maps -90 to 270
    /// and 720 to 0.
    /// </summary>
    private static double Normal(double d) => ((d % 360) + 360) % 360;
}
