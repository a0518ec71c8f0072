using System.Text.Json;
using LibreMetaverse;
using GridClient = LibreMetaverse.GridClient;

namespace FenraLin.Net
{
    /// <summary>Land-covenant metadata.</summary>
    public sealed record LandCovenant(
        UUID NotecardId,
        int Changed,
        string EstateName,
        UUID EstateOwnerId,
        string Text);
}
