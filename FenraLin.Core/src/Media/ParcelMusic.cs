using LibreMetaverse;

namespace FenraLin.Media;

/// <summary>Parcel music: follows the music URL of the parcel an avatar stands on, playing it
/// in MC's own player or handing it to the OS's media player, as the setting says, and
/// going silent on a parcel that has none.</summary>
public sealed class ParcelMusic
{
    IMusicOutput? _out;

    public required IMusicOutput Player { get; init; }
    public required IMusicOutput Opener { get; init; }

    /// <summary>The avatar whose parcel's music is followed; UUID.Zero when none.</summary>
    public UUID Following { get; private set; }

    /// <summary>The URL handed to the current output; null when nothing is out.</summary>
    public string? Playing { get; private set; }

    /// <summary>Set by Stop: music doesn't start on its own again until Start.</summary>
    public bool HeldOff { get; private set; }
    public bool InOpener => ReferenceEquals(_out, Opener);

    /// <summary>Whether the active avatar's parcel music starts on its own.</summary>
    public Func<bool> AutoPlay { get; init; } = () => false;

    /// <summary>True: music opens in the OS's media player (Opener); false: in Player.</summary>
    public Func<bool> External { get; init; } = () => false;

    /// <summary>Raised when what plays, or whether anything does, may have changed.</summary>
    public event Action? Changed;

    readonly Dictionary<UUID, (string Url, string? Name)> _here = new();

    /// <summary>The music URL of the parcel an avatar in this region is standing on, as last
    /// recorded: "" when it has none, null when nothing is known yet.</summary>
    public string? Here(UUID agent) => _here.TryGetValue(agent, out var h) ? h.Url : null;
    public static string? Usable(string? url)
    {            // a music URL the console can open and BASS would take for music, else
        url = url?.Trim();             // null: "" marks a parcel with nothing; a typo in
        if (string.IsNullOrEmpty(url)) return null;   // it shouldn't play as silence either
        return Uri.TryCreate(url, UriKind.Absolute, out var u) &&
               u.Scheme is "http" or "https" && u.Host.Length > 0 ? u.AbsoluteUri : null;
    }
    /// <summary>The avatar whose arrival on a parcel with music may start it on its own.</summary>
    public UUID Active { get; set; }

    /// <summary>Records a parcel's music URL and re-tunes if this avatar's parcel is the one
    /// being followed.</summary>
    public void Parcel(UUID agent, string? musicUrl, string? parcelName)
    {
        var url = Usable(musicUrl) ?? "";
        // same is true only when this avatar's URL is unchanged. An unchanged URL must not restart
        // music the user may be avoiding, so auto-start needs new music.
        bool same = _here.TryGetValue(agent, out var old) && old.Url == url;
        _here[agent] = (url, parcelName);
        // The followed avatar re-tunes on every report, new URL or not; Follow itself skips an
        // unchanged stream.
        if (Following == agent) Follow();
        else if (!same && Following == UUID.Zero && !HeldOff &&
                 url.Length > 0 && agent == Active && AutoPlay())
        {
            // The active avatar reached new music while nothing is followed or held off.
            Following = agent;
            Follow();
        }
    }

    /// <summary>Ctrl+P: stops what is followed, or starts this avatar's parcel music; a failed
    /// stream of this avatar's own is started again.</summary>
    public string Toggle(UUID agent) => Following != UUID.Zero && (!(_out?.Failed ?? false) || Following != agent)
        ? Stop() : Start(agent);

    public string Start(UUID agent)
    {
        var url = Here(agent);
        if (url == null) return "The region hasn't said which parcel this is yet; try again in a moment.";
        if (url.Length == 0) return "No music on this parcel.";
        // Following another avatar stops its output first, so Follow can't take that stream for
        // this one's.
        if (Following != UUID.Zero && Following != agent) StopOutput();
        HeldOff = false;                   // turned back on
        Following = agent;
        // Clearing Playing makes Follow start the stream even when its URL is already out.
        Playing = null;                    // so Follow restarts whatever is playing now
        Follow();
        return InOpener
            ? "Parcel music: opened in your media player. MC opens the next parcel's stream there "
              + "when it changes; Ctrl+P stops that."
            : "Parcel music: playing (Ctrl+P stops it).";
    }

    /// <returns>What the console should say.</returns>
    public string Stop()
    {
        // This is read before StopOutput clears the output, which is what decides the message.
        bool wasOpener = InOpener;
        StopOutput();
        Following = UUID.Zero;
        HeldOff = true;                    // no music on its own until Start
        Changed?.Invoke();
        return wasOpener
            ? "Parcel music: MC won't open new streams in your media player now; "
              + "close the player to stop what it's playing."
            : "Parcel music: stopped.";
    }

    /// <summary>An avatar left this region: its parcel is forgotten, and if its music was being
    /// followed, that stops.</summary>
    public void Gone(UUID agent)
    {
        _here.Remove(agent);
        if (Following != agent) return;
        StopOutput();
        Following = UUID.Zero;
        Changed?.Invoke();
    }

    /// <summary>The External setting changed: the current stream is moved to the output the
    /// setting now names. HeldOff is unchanged.</summary>
    public void Reapply()
    {
        // Nothing is moved when nothing is followed, or when the stream already plays on the
        // output the setting now names.
        if (Following == UUID.Zero || _out == null ||
            ReferenceEquals(_out, External() ? Opener : Player)) return;
        StopOutput();
        Follow();
    }

    /// <summary>Plays the followed avatar's parcel music on the output the setting picks, unless
    /// it is already out; stops when the parcel has none.</summary>
    void Follow()
    {
        // An avatar with no record is treated as a parcel without music, so following stops.
        var (url, name) = _here.TryGetValue(Following, out var h) ? h : ("", "");
        // The same URL on a live output is left playing, so moving within one parcel, or between
        // parcels with one stream, doesn't restart it.
        if (url == Playing && _out != null) { Changed?.Invoke(); return; }   // already tuned in
        if (url.Length == 0) { StopOutput(); Changed?.Invoke(); return; }    // nothing now
        var target = External() ? Opener : Player;
        // The old output is stopped only when it differs from the new one; an output that stays
        // the same is handed the new URL directly.
        if (_out != null && !ReferenceEquals(_out, target)) _out.Stop();   // one player a time,
        _out = target;                                                     // across mode changes
        Playing = url;
        target.Play(url, name);
        Changed?.Invoke();
    }

    void StopOutput()
    {
        _out?.Stop(); _out = null;
        Playing = null;
    }
}
