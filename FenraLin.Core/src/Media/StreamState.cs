namespace FenraLin.Media;

/// <summary>Where a stream announcement is in its life (renderer:abandon).</summary>
public enum StreamState
{
    /// <summary>Nothing open — the closed badge, the only state with no icon.</summary>
    Stopped,
    /// <summary>A stream is finding out whether the URL is a stream at all.</summary>
    Connecting,
    /// <summary>A stream's sound is flowing.</summary>
    Playing,
    /// <summary>FenraLin's own sound has the device for now; the stream pauses.</summary>
    Buffering,
    /// <summary>Nothing came through (renderer:own-failed, N43) — the worst case.</summary>
    Failed
}
