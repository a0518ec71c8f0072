using LibreMetaverse;

namespace FenraLin.Model;

/// <summary>
/// Duplicate detection by attribute, after the spike's own menu — the spike was the source for it, taken in full
/// (S3.2, N6). Each mode adapts to what already stands: the suffixed names take
/// one packet inside one directory, reversibly (op 'r').
/// </summary>
public enum DupMode
{
    /// <summary>Same folder, names recurring with " 0a"‥"9z" suffixes, oldest first on a tie; restorable per item from the Backups folder.</summary>
    Folders,
    /// <summary>Items sharing an asset id are copies on purpose — this one is a report, not an editor.</summary>
    Asset,
    /// <summary>No positions inside the set taken across the tree — zero in place.</summary>
    SimilarName,
    /// <summary>Within one selected folder — positioned where the copies are made to throw away (C34's precondition then names the right folder).</summary>
    SameFolder,
}
