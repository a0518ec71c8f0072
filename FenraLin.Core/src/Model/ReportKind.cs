namespace FenraLin.Model;

/// <summary>The inventory reports on offer.</summary>
public enum ReportKind
{
    /// <summary>
    /// An overview of the whole inventory.
    /// </summary>
    Summary,
    Types,
    Creators,
    BiggestFolders,
    Permissions,
    Age,
    EmptyFolders,
    /// <summary>
    /// Links whose target no longer resolves.
    /// </summary>
    BrokenLinks,
    TrashAndLost,
    /// <summary>
    /// Same names as the duplicate modes.
    /// </summary>
    Duplicates,
}
