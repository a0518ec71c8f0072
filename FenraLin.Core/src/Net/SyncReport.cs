using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Net;

/// <summary>What a PartialSync revalidated: how many folders the server described, how many actually moved past their cached version...</summary>
public sealed class SyncReport
{
    /// <summary>
    /// Plain fields so counters can be bumped directly while a sync runs.
    /// </summary>
    public int SkeletonFolders, NewFolders, RemovedFolders, StaleFolders, ItemsFetched, FailedFolders, NamesResolved;

    /// <summary>
    /// The creator-name and failure parts appear only when non-zero, and the sentence ends with a
    /// period either way.
    /// </summary>
    public override string ToString() => string.Concat(
        $"{SkeletonFolders:N0} folders from server; {StaleFolders:N0} changed since the cache " +
        $"({ItemsFetched:N0} items refreshed), {NewFolders:N0} new, {RemovedFolders:N0} gone",
        NamesResolved > 0 ? $"; {NamesResolved:N0} creator names looked up" : "",
        FailedFolders > 0 ? $"; {FailedFolders:N0} couldn't be fetched (showing cached contents)." : ".");
}
