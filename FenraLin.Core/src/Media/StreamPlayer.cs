using System;
using System.Threading.Tasks;

namespace FenraLin.Media;

/// <summary>Plays an internet radio stream through BASS, keeping track of
/// its state, the station's name and the current title.</summary>
public sealed class StreamPlayer : IDisposable
{
    // BASS sync types
    private const int SyncEnd = 2, SyncMeta = 4, SyncStall = 6, SyncFree = 8, SyncOggChange = 12;
    // BASS tag types
    private const int TagOgg = 2, TagHttp = 3, TagIcy = 4, TagMeta = 5;

    // held here so the delegate BASS calls back stays alive
    private readonly Bass.SyncProc _sync;

    // bumped each time this moves on from one connection to another, so a
    // connection still opening from before can tell it was dropped
    private int _gen;
    /// <summary>
    /// Zero means no channel; only ever set or cleared under _gate.
    /// </summary>
    private int _handle;
    /// <summary>
    /// Shared by every instance, since BASS is set up once per process.
    /// </summary>
    private static bool _ready;
    private readonly object _gate = new();
    private float _volume = 0.5f;

    /// <summary>The station's own name for itself, when it gave one</summary>
    public string Station { get; private set; } = "";
    /// <summary>The current title: the stream's title metadata, else the
    /// ogg's ARTIST and TITLE comments</summary>
    public string Title { get; private set; } = "";

    public StreamState State { get; private set; }
    public string? Url { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>Something observable about it changed: state, station or title.</summary>
    public event Action? Changed;

    /// <summary>A new, non-empty title arrived from the stream.</summary>
    public event Action<string>? TitleChanged;

    public float Volume
    {
        get => _volume;
        // the channel, where there is one, or the next one made
        set { int h; lock (_gate) { _volume = Math.Clamp(value, 0f, 1f); h = _handle; } if (h != 0) Bass.ChannelSetAttribute(h, 2, _volume); }
    }

    public StreamPlayer() => _sync = OnSync;

    /// <summary>Drops whatever is playing, if anything</summary>
    public void Stop()
    {
        int h;
        lock (_gate) { h = _handle; _handle = 0; _gen++; State = StreamState.Stopped; Url = null; Station = Title = ""; Problem = null; }
        if (h != 0) Bass.StreamFree(h);
        Changed?.Invoke();
    }

    /// <summary>Stops the stream and releases the sound library, when it was set up</summary>
    public void Dispose()
    {
        bool ready;
        lock (_gate) ready = _ready;
        if (!ready) return;
        Stop();
        // Freed BASS must be set up again by the next player made (another window, a test).
        try { Bass.Free(); _ready = false; }
        catch (Exception) { }   // nothing more to do on the way out
    }

    /// <summary>Starts <paramref name="url"/>, putting whatever was on in its
    /// place. The connecting is done on a worker, so this doesn't wait for it.</summary>
    public void Play(string url)
    {
        // The generation this call claims, checked by Connect so a later Play or Stop wins.
        int gen;
        int old;
        lock (_gate)
        {
            old = _handle; _handle = 0;
            gen = ++_gen;
            State = StreamState.Connecting;
            Url = url;
            Station = Title = "";
            Problem = null;
        }
        // Freed outside the lock so a sync arriving for it can take _gate without waiting on this
        // thread.
        if (old != 0) Bass.StreamFree(old);    // freed before the new connection opens
        Changed?.Invoke();
        // connecting can take as long as a connection takes: off the caller's thread
        Task.Run(delegate() { Connect(gen, url); });
    }

    /// <summary>Sets BASS up once. Null when it is ready, otherwise why it isn't.</summary>
    private static string? Ready()
    {
        if (_ready) return null;
        try
        {
            Bass.Prepare();
            // The high 16 bits hold the major and minor version; any other 2.4 release is
            // accepted.
            if ((Bass.GetVersion() >> 16) != 0x204) return "the sound library (BASS) is the wrong version";
            // -1: the system's default device; already set up is fine
            if (!Bass.Init(-1, 44100, 0, IntPtr.Zero, IntPtr.Zero))
            {
                int e = Bass.ErrorGetCode();
                // Error 14 means already set up, which counts as ready.
                if (e != 14) return Bass.Why(e);
            }
            Bass.SetConfig(21, 1);            // follow playlist links to the stream
            Bass.SetConfig(11, 15000);        // ms to connect
            Bass.SetConfig(37, 20000);        // ms without data before giving up
            Bass.SetConfigPtr(16, Bass.Z("FenraLin/" + AppInfo.Version)); // the user agent sent to a station
            _ready = true;
            return null;
        }
        // the library missing or unloadable on this platform
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException)
        { return "the sound library (BASS) isn't here or doesn't load on this system"; }
    }

    private void Connect(int gen, string url)
    {
        string? why;
        // Under _gate so two connections starting together set BASS up only once.
        lock (_gate) why = Ready();
        if (why != null) { Fail(gen, why); return; }

        const int Block = 0x100000, AutoFree = 0x40000;
        // Blocking mode streams without keeping the whole download; AutoFree lets BASS free the
        // channel when it ends, which raises SyncFree.
        int h = Bass.StreamCreateUrl(Bass.Z(url), 0, Block | AutoFree, IntPtr.Zero, IntPtr.Zero);
        if (h == 0) { Fail(gen, Bass.Why(Bass.ErrorGetCode())); return; }

        lock (_gate)
        {
            // A newer Play or a Stop came in while this one was opening, so this channel is not
            // wanted.
            if (gen != _gen) { Bass.StreamFree(h); return; }   // dropped while it was opening
            _handle = h;
        }

        // The low 5 bits of the user value carry the sync type and the rest carry the generation,
        // e.g. gen 3 with SyncMeta gives 3 << 5 | 4 = 100. Sync types must stay below 32.
        foreach (int attr in new[] { SyncMeta, SyncOggChange, SyncStall, SyncEnd, SyncFree })
            Bass.ChannelSetSync(h, attr, 0, _sync, (gen << 5) | attr);

        // ICY headers are tried first, then plain HTTP headers.
        string? station = StreamTags.Station(Bass.ReadList(Bass.ChannelGetTags(h, TagIcy)))
            ?? StreamTags.Station(Bass.ReadList(Bass.ChannelGetTags(h, TagHttp)));

        Bass.ChannelSetAttribute(h, 2, _volume);
        // On failure Fail frees the handle stored above, provided no newer connection has taken
        // over.
        if (!Bass.ChannelPlay(h, false)) { Fail(gen, Bass.Why(Bass.ErrorGetCode())); return; }

        lock (_gate)
        {
            if (gen != _gen) return;            // dropped while it was opening
            Station = station ?? "";
            // A stall sync may already have moved the state on, so only Connecting becomes
            // Playing.
            if (State == StreamState.Connecting) State = StreamState.Playing;
        }
        Changed?.Invoke();
        // The stream may carry a title before any metadata sync fires.
        ReadTitle(gen, h);
    }

    private void Fail(int gen, string why)
    {
        int h;
        // A failure from a dropped connection is ignored so it can't overwrite the newer state.
        lock (_gate) { if (gen != _gen) return; h = _handle; _handle = 0; State = StreamState.Failed; Problem = why; }
        if (h != 0) Bass.StreamFree(h);
        Changed?.Invoke();
    }

    /// <summary>Called on BASS's thread; a sync from a channel that has since
    /// been replaced is ignored</summary>
    private void OnSync(int sync, int channel, int data, nint user)
    {
        int gen = (int)user >> 5, attr = (int)user & 31;
        // Also checking the handle drops syncs from a channel that was already cleared under the
        // same generation.
        lock (_gate) { if (gen != _gen || channel != _handle) return; }   // since replaced

        switch (attr)
        {
            case SyncMeta:
            case SyncOggChange:
                ReadTitle(gen, channel);
                break;
            case SyncStall:
                // Data zero means playback stalled; anything else means it resumed.
                lock (_gate) { if (gen != _gen) return; State = data == 0 ? StreamState.Buffering : StreamState.Playing; }
                Changed?.Invoke();
                break;
            case SyncEnd:
            case SyncFree:
                // The channel frees itself here, so the handle is only cleared and not freed
                // again.
                lock (_gate) { if (gen != _gen) return; _handle = 0; State = StreamState.Failed; Problem = "the station stopped sending"; }
                Changed?.Invoke();
                break;
        }
    }

    /// <summary>Reads the current title from the stream's metadata, else from
    /// its ogg comments, and reports it when it changed</summary>
    private void ReadTitle(int gen, int h)
    {
        string? title = StreamTags.MetaTitle(Bass.Read(Bass.ChannelGetTags(h, TagMeta), out _))
            ?? StreamTags.OggTitle(Bass.ReadList(Bass.ChannelGetTags(h, TagOgg)));
        // No title found leaves the last one in place; an empty title still replaces it.
        if (title == null) return;

        // Raises nothing when the title is unchanged, so repeated metadata stays quiet.
        lock (_gate) { if (gen != _gen || title == Title) return; Title = title; }
        Changed?.Invoke();
        if (title.Length > 0) TitleChanged?.Invoke(title);
    }
}

/// <summary>Reading a station's headers and title metadata: free functions
/// of the data, so they can be tested directly</summary>
public static class StreamTags
{
    /// <summary>The station's own name for itself from its headers: the first
    /// icy-name or ice-name one</summary>
    /// <returns>The name, or null if there is none</returns>
    public static string? Station(System.Collections.Generic.IEnumerable<string> headers)
    {
        foreach (string h in headers)
        {
            int c = h.IndexOf(':');
            // A colon at index 0 or none at all gives no key, so the line is skipped.
            if (c <= 0) continue;
            string k = h[..c].Trim();
            if (!k.Equals("icy-name", System.StringComparison.OrdinalIgnoreCase)
                && !k.Equals("ice-name", System.StringComparison.OrdinalIgnoreCase)) continue;
            string? v = Clean(h[(c + 1)..]);
            // An empty name counts as no name and stops the search at the first matching header.
            return v is { Length: > 0 } ? v : null;
        }
        return null;
    }

    /// <summary>The title out of ICY metadata: the value of StreamTitle
    /// between its quotes; without a closing quote, the rest of the text.</summary>
    /// <returns>The title, or null when there is no StreamTitle</returns>
    public static string? MetaTitle(string? meta)
    {
        if (string.IsNullOrEmpty(meta)) return null;
        // The key is matched without regard to case, the closing quote exactly.
        int start = meta!.IndexOf("StreamTitle='", System.StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;
        start += "StreamTitle='".Length;
        // The value ends at a quote followed by a semicolon, so apostrophes inside a title are
        // kept.
        int end = meta.IndexOf("';", start, System.StringComparison.Ordinal);
        // no closing quote: take the rest, less a trailing quote
        if (end < 0) end = meta.EndsWith('\'') ? meta.Length - 1 : meta.Length;
        // Max guards the case where the text ends straight after the opening quote, e.g.
        // "StreamTitle='" gives start 13 and end 12.
        return Clean(meta[start..Math.Max(start, end)]);
    }

    /// <summary>A title out of ogg comments: "ARTIST - TITLE", or whichever
    /// of the two there is, or null for neither</summary>
    public static string? OggTitle(System.Collections.Generic.IEnumerable<string> comments)
    {
        string? artist = null, title = null;
        foreach (string c in comments)
        {
            int eq = c.IndexOf('=');
            if (eq <= 0) continue;
            string k = c[..eq];
            // The first ARTIST and first TITLE comment win; later ones are ignored.
            if (k.Equals("ARTIST", System.StringComparison.OrdinalIgnoreCase)) { artist ??= Clean(c[(eq + 1)..]); continue; }
            if (k.Equals("TITLE", System.StringComparison.OrdinalIgnoreCase)) { title ??= Clean(c[(eq + 1)..]); continue; }
        }
        // An empty string from Clean counts as absent.
        if (string.IsNullOrEmpty(title)) return string.IsNullOrEmpty(artist) ? null : artist;
        return string.IsNullOrEmpty(artist) ? title : artist + " - " + title;
    }

    /// <summary>Makes a label for one line: control characters become spaces,
    /// it is cut at 200 characters and trimmed</summary>
    public static string Clean(string s)
    {
        var o = new System.Text.StringBuilder(Math.Min(s.Length, 200));
        foreach (char c in s)
        {
            // The cut comes before trimming, so the result can be shorter than 200.
            if (o.Length >= 200) break;
            o.Append(char.IsControl(c) ? ' ' : c);
        }
        return o.ToString().Trim();
    }
}
