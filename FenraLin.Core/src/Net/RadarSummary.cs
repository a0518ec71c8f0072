using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>Who is there: the whole region, and who is within chat range.</summary>
public sealed record RadarSummary(IReadOnlyList<UUID> Region, IReadOnlyList<UUID> Chat);
