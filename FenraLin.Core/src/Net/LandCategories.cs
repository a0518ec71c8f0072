namespace FenraLin.Net;

/// <summary>
/// The names of the parcel categories, indexed by their number.
/// </summary>
public static class LandCategories
{
    /// <summary>
    /// Order matters: a category's number is its index here, so new names go on the end.
    /// </summary>
    public static readonly string[] Names =
    {
        "None", "Linden location", "Adult", "Arts and culture", "Business", "Educational",
        "Gaming", "Hangout", "Newcomer friendly", "Parks and nature", "Residential",
        "Shopping", "Stage", "Other", "Rental",
    };

    /// <summary>
    /// Negative or too-large numbers read as "None" instead of throwing.
    /// </summary>
    public static string Name(int c) => c >= 0 && c < Names.Length ? Names[c] : "None";
}
