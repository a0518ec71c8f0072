using System.Runtime.InteropServices;
using System.Text;

namespace FenraLin.Media;

/// <summary>BASS, from un4seen: one shared library that plays streams over the internet too.
/// MC calls its C API directly. Strings it hands back are read into managed memory right away,
/// as UTF-8 or, failing that, Latin-1.</summary>
internal static class Bass
{
    const string Lib = "bass";

    public const int ErrorAlready = 14, ErrorFileOpen = 2, ErrorDriver = 3, ErrorSsl = 10,
                     ErrorDevice = 23, ErrorNoNet = 32, ErrorTimeout = 40, ErrorFileForm = 41,
                     ErrorCodec = 44, ErrorProtocol = 48, ErrorInit = 8, ErrorMem = 1;
    public const int ConfigNetTimeout = 11, ConfigNetAgent = 16, ConfigNetPlaylist = 21,
                     ConfigNetReadTimeout = 37;
    public const int StreamAutoFree = 0x40000, StreamBlock = 0x100000, StreamStatus = 0x800000;
    public const int TagOgg = 2, TagHttp = 3, TagIcy = 4, TagMeta = 5;
    public const int SyncEnd = 2, SyncMeta = 4, SyncStall = 6, SyncDownload = 7, SyncFree = 8,
                     SyncOggChange = 12;
    public const int ActiveStopped = 0, ActivePlaying = 1, ActiveStalled = 2;
    public const int AttribVol = 2;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void SyncProc(int handle, int channel, int data, nint user);

    /// <summary>A string as BASS takes it: UTF-8, NUL-terminated.</summary>
    public static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>A NUL-terminated string BASS handed back, copied out of native memory.
    /// UTF-8 when it is, Latin-1 when the tag was saved otherwise.</summary>
    public static string? Read(nint p, out int length)
    {
        length = 0;
        if (p == nint.Zero) return null;
        while (Marshal.ReadByte(p, length) != 0 && length < 65536) length++;
        var bytes = new byte[length];
        Marshal.Copy(p, bytes, 0, length);
        return Decode(bytes);
    }

    internal static string Decode(byte[] bytes)
    {
        // The strict decoder throws on invalid UTF-8 instead of replacing bytes, which is what
        // sends the tag to Latin-1.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    public static List<string> ReadList(nint p)
    {
        var list = new List<string>();
        if (p == nint.Zero) return list;
        // At most 200 entries are read, as a bound on the walk through native memory.
        for (int i = 0; i < 200; i++)
        {
            var s = Read(p, out int n);
            if (s == null || n == 0) break;       // each entry is NUL-terminated; an empty one ends the list
            list.Add(s);
            // Skip the string and its terminating NUL to reach the next entry. n counts bytes, not
            // characters, so this stays right for UTF-8.
            p += n + 1;
        }
        return list;
    }

    // Why a stream didn't open, in words a user can act on; other codes are given by number.
    public static string Why(int code) => code switch
    {
        ErrorFileOpen  => "the stream couldn't be opened (the station may be off the air, or the address is wrong)",
        ErrorTimeout   => "the station didn't answer in time",
        ErrorNoNet     => "no connection to the internet could be made",
        ErrorFileForm  => "it isn't a stream MC can play (an unknown format, or a web page)",
        ErrorCodec     => "its format can't be played on this computer (AAC streams play on Windows and macOS only)",
        ErrorProtocol  => "only http and https streams can be played",
        ErrorSsl       => "https isn't available on this computer",
        ErrorDriver or ErrorDevice => "there's no sound device to play it on",
        ErrorInit      => "the sound system didn't start",
        ErrorMem       => "not enough memory",
        _              => $"BASS error {code}",
    };

    [DllImport(Lib, EntryPoint = "BASS_GetVersion")] public static extern int GetVersion();
    [DllImport(Lib, EntryPoint = "BASS_ErrorGetCode")] public static extern int ErrorGetCode();
    [DllImport(Lib, EntryPoint = "BASS_Init")] public static extern bool Init(int device, int freq, int flags, nint win,
                                                    nint guid);
    [DllImport(Lib, EntryPoint = "BASS_Free")] public static extern bool Free();
    [DllImport(Lib, EntryPoint = "BASS_SetConfig")] public static extern bool SetConfig(int option, int value);
    [DllImport(Lib, EntryPoint = "BASS_SetConfigPtr")] public static extern bool SetConfigPtr(int option, byte[] value);
    [DllImport(Lib, EntryPoint = "BASS_StreamCreateURL")] public static extern int StreamCreateUrl(byte[] url, int offset, int flags,
                                                              nint proc, nint user);
    [DllImport(Lib, EntryPoint = "BASS_StreamFree")] public static extern bool StreamFree(int handle);
    [DllImport(Lib, EntryPoint = "BASS_ChannelPlay")] public static extern bool ChannelPlay(int handle, bool restart);
    [DllImport(Lib, EntryPoint = "BASS_ChannelStop")] public static extern bool ChannelStop(int handle);
    [DllImport(Lib, EntryPoint = "BASS_ChannelIsActive")] public static extern int ChannelIsActive(int handle);
    [DllImport(Lib, EntryPoint = "BASS_ChannelSetAttribute")] public static extern bool ChannelSetAttribute(int handle, int attrib,
                                                                    float value);
    [DllImport(Lib, EntryPoint = "BASS_ChannelGetTags")] public static extern nint ChannelGetTags(int handle, int tags);
    [DllImport(Lib, EntryPoint = "BASS_ChannelSetSync")] public static extern int ChannelSetSync(int handle, int type, long param,
                                                              SyncProc? proc, nint user);

    static int _prepared;

    /// <summary>Makes the loader look for the library beside MC first (bass.dll, libbass.dylib,
    /// libbass.so), then in the system's usual places. Repeated calls do nothing.</summary>
    public static void Prepare()
    {
        // Only the first caller gets past this, even from several threads at once.
        if (Interlocked.Exchange(ref _prepared, 1) == 1) return;
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(Bass).Assembly, (name, asm, path) =>
            {
                // Any other library name gets zero, which leaves it to the runtime's usual lookup.
                if (name != Lib) return nint.Zero;
                foreach (var file in new[] { "bass.dll", "libbass.dylib", "libbass.so" })
                    if (File.Exists(Path.Combine(AppContext.BaseDirectory, file))
                        && NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, file),
                                                 out var here)) return here;
                // Otherwise fall back to the default search for "bass".
                return NativeLibrary.TryLoad(name, asm, path, out var mine) ? mine : nint.Zero;
            });
        }
        catch (InvalidOperationException) { }   // a resolver was already set (a test host's own)
    }
}
