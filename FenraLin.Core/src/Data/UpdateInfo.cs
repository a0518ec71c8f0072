using System.Text.Json;

namespace FenraLin.Data;

/// <summary>One GitHub release's build for this OS/architecture: what the in-app update check compares to (<see cref="Build"/>/<see cref="Tag"/>), the zip to fetch (asset), and the files to verify it with (checksums, optional signature).</summary>
public sealed record UpdateInfo(string Version, string Name, string Notes, string AssetName, string AssetUrl,
    long AssetSize, string ChecksumsUrl, string PageUrl, int Build = 0, string Tag = "",
    string? SignatureUrl = null)
{
    /// <summary>The release name, plus the CI build number when it has one: "1.7.2 (build 84)". Build 0 means a local build with no number.</summary>
    public string Display => Build > 0 ? $"{Version} (build {Build})" : Version;
}
