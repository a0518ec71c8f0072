using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>One "*.inv.llsd.gz" file found on disk - <i>before</i> it's parsed.</summary>
public sealed record CacheFile(string Path, string Viewer, UUID AgentId,
    DateTime Saved, long Size)
{
    /// <summary>True if this is the (viewer-wide) Library cache.</summary>
    public bool IsLibrary => AgentId == ViewerCache.LibraryOwner;
}
