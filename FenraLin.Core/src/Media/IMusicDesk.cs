using LibreMetaverse;
using FenraLin.Data;

namespace FenraLin.Media;

/// <summary>
/// The stream music offers and its Preferences → Account desk — the same seam
/// as <see cref="IGestureTarget"/>. The shell still owns the platform parts:
/// playback, the +/- volume keys, and calls on the main thread.
/// People names are cached from render, so they are not promised any thread.
/// </summary>
public interface IMusicDesk
{
    /// <summary>
    /// The parcel music this desk offers.
    /// </summary>
    ParcelMusic Music { get; }
    /// <summary>
    /// The player that plays the chosen stream.
    /// </summary>
    StreamPlayer Player { get; }
    /// <summary>
    /// Preferences the desk reads and changes, such as volume.
    /// </summary>
    Preferences Prefs { get; }

    /// <summary>Set the volume and re-apply it to whichever stream is open.</summary>
    void SetVolume(int percent);

    /// <summary>
    /// A display name for a player, already in the cache or not (offline players
    /// keep their place in the badge). Ids with no cached name come back as their
    /// first eight hex digits, never blank.
    /// </summary>
    string NameOf(UUID agent);
}

/// <summary>
/// Where the stream's sound goes — the one place FenraLin reaches the sound device.
/// Failure surfaces as <see cref="Failed"/> — never an exception (A6).
/// </summary>
public interface IMusicOutput
{
    /// <summary>(Re)open <paramref name="url"/> and play it; <paramref name="parcel"/> is the track title or URL the session wanted.</summary>
    void Play(string url, string parcel);
    /// <summary>
    /// Stops whatever stream is playing.
    /// </summary>
    void Stop();
    /// <summary>
    /// Set when playback could not be started or kept up, in place of an exception.
    /// </summary>
    bool Failed { get; }

}
