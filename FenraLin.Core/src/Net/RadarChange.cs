using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>Who came into, or out of, radar range.</summary>
public sealed record RadarChange(UUID Id, RadarRange Range, bool Arrived, double Distance,
                                 bool HeightKnown = true, string? Region = null);
