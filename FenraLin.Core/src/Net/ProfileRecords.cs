using System.Linq;
using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>Normalised profile data. <c>Image</c> is the profile picture and
/// <c>BornOn</c> the "Born:" line.</summary>
public sealed record ProfileInfo(
    UUID Id,
    string Name,
    string BornOn,
    string Partner,
    string About,
    string FirstLife,
    IReadOnlyList<string> Groups,
    IReadOnlyList<(UUID Id, string Name)> Picks,
    UUID Image)
{
    /// <summary>The first-life picture.</summary>
    public UUID FirstLifeImage { get; init; } = UUID.Zero;
    /// <summary>The profile's interests and skills.</summary>
    public ProfileInterests Interests { get; init; } = new(0, "", 0, "", "");
    /// <summary>Whether the profile is listed in search ("Show me in search").
    /// Defaults to true.</summary>
    public bool InSearch { get; init; } = true;
}

/// <summary>The editable part of a profile, in the order the grid's update
/// messages want it.</summary>
public sealed record ProfileEdit(
    string About,
    string FirstLife,
    UUID Image,
    UUID FirstLifeImage,
    bool InSearch,
    ProfileInterests Interests);

/// <summary>The interest bitfields as the profile editor paints them: the "want to"
/// mask and the skills mask, each with its free text, plus the languages text.
/// The name tables below give the checkbox names in bit order.</summary>
public sealed record ProfileInterests(uint WantTo = 0, string WantToText = "", uint Skills = 0, string SkillsText = "", string Languages = "")
{
    /// <summary>
    /// Index i names bit i of WantTo. Mask 5 (bits 0 and 2) selects "Build" and "Meet".
    /// </summary>
    public static readonly string[] WantToNames =
        { "Build", "Explore", "Meet", "Group", "Buy", "Sell", "Be hired", "Hire" };

    /// <summary>
    /// Index i names bit i of Skills. Named ignores any set bit beyond the last entry here, so an
    /// unknown bit paints no checkbox.
    /// </summary>
    public static readonly string[] SkillNames =
        { "Textures", "Architecture", "Event planning", "Modeling", "Scripting", "Custom characters" };

    /// <summary>The names a mask selects, in bit order.</summary>
    public static IEnumerable<string> Named(uint mask, string[] names) =>
        names.Where((_, i) => (mask & (1u << i)) != 0);

    /// <summary>
    /// Assumes the text fields are non-null, as their "" defaults give. The name tables play no
    /// part, so a mask holding only unnamed bits still counts as not empty.
    /// </summary>
    public bool IsEmpty => WantTo == 0 && Skills == 0 && WantToText.Length == 0 &&
                           SkillsText.Length == 0 && Languages.Length == 0;
}
