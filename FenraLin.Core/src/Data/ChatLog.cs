using FenraLin.Net;

namespace FenraLin.Data;

/// <summary>
/// On-disk chat logs. Each avatar has its own `Chat Logs` folder with one `.txt` file per
/// conversation. Every line the session hears or says is appended to the matching file as
/// plain text.
/// </summary>
public static class ChatLog
{
    /// <summary>
    /// Where logs live. When `FENRALIN_DATA` is set, this is its `Chat Logs` folder.
    /// Otherwise it is a `FenraLin` folder in the platform's per-user data directory:
    /// roaming application data on Windows, `~/Library/Application Support` on macOS, and
    /// `XDG_DATA_HOME` or `~/.local/share` elsewhere.
    /// </summary>
    public static string Root
    {
        get
        {
            var home = Environment.GetEnvironmentVariable("FENRALIN_DATA");
            // An empty variable counts as unset. When it is set, the result already ends in "Chat
            // Logs", and DirFor adds its own folder below that.
            if (home is { Length: > 0 }) return Path.Combine(home, "Chat Logs");

            string parent;
            if (OperatingSystem.IsWindows())
            {
                parent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else if (OperatingSystem.IsMacOS())
            {
                parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support");
            }
            else
            {
                var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // An empty XDG_DATA_HOME counts as unset.
                parent = xdg is { Length: > 0 } ? xdg
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            return Path.Combine(parent, "FenraLin");
        }
    }

    /// <summary>
    /// Characters kept out of file names: the platform's invalid ones plus those any file
    /// system reserves. Names come from other people's viewers, so they are cleaned before use.
    /// </summary>
    private static readonly HashSet<char> Bad = Path.GetInvalidFileNameChars()
        .Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' })
        .ToHashSet();

    private static string Safe(string name)
    {
        // Trailing dots and spaces are trimmed because Windows drops them, and "a." and "a" would
        // then share one file.
        var s = new string(name.Select(c => Bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // A cut at 120 can leave a new trailing dot or space, so they are trimmed again.
        if (s.Length > 120) s = s[..120].TrimEnd('.', ' ');
        // A name made only of spaces or dots ends up empty and gets a fixed name.
        if (s.Length == 0) return "unnamed";
        if (!Reserved(s)) return s;
        var dot = s.IndexOf('.');
        // The underscore goes before the first dot, so "con.log" becomes "con_.log" and the
        // extension is kept.
        return dot < 0 ? s + "_" : s[..dot] + "_" + s[dot..];
    }

    /// <summary>Windows' reserved device names, with or without an extension and in any case:
    /// <c>CON</c>, <c>PRN</c>, <c>AUX</c>, <c>NUL</c>, <c>CONIN$</c>, <c>CONOUT$</c>,
    /// <c>COM1..COM9</c>, <c>LPT1..LPT9</c> and the superscript-digit variants.</summary>
    internal static bool Reserved(string name)
    {
        // Trailing spaces are trimmed because Windows treats "CON " as reserved too.
        var head = name.Split('.')[0].TrimEnd(' ');    // "CON.txt" is as reserved as "CON"
        var up = head.ToUpperInvariant();
        if (up is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        // Only a four-character name counts, so "COM10" or "COM0" is not reserved.
        return up.Length == 4 && (up.StartsWith("COM") || up.StartsWith("LPT"))
            && "123456789¹²³".Contains(up[3]);
    }

    /// <summary>This avatar's logs folder.</summary>
    public static string DirFor(string avatarName) => Path.Combine(Root, Safe(avatarName), "Chat Logs");

    /// <summary>One conversation's file inside <see cref="DirFor"/>.</summary>
    public static string FileFor(string avatarName, string conversation) =>
        Path.Combine(DirFor(avatarName), Safe(conversation) + ".txt");

    /// <summary>One line as it is written to the log. A `/me` line is joined to the name.
    /// A notice from someone follows the name with a space, and any other line with a colon.</summary>
    public static string Format(ChatLine line)
    {
        var who = line.FromName.Length > 0 ? line.FromName : "(unknown)";
        // A notice with no sender id is written with a colon, like a plain line.
        if (line.IsNotice) return line.FromId == LibreMetaverse.UUID.Zero ? $"{who}: {line.Text}" : $"{who} {line.Text}";
        if (line.Text.StartsWith("/me ", StringComparison.Ordinal) || line.Text.StartsWith("/me'", StringComparison.Ordinal))
            return who + line.Text[3..];
        return $"{who}{Said(line.Volume)}: {line.Text}";
    }

    /// <summary>How loudly a line was said, as it follows the name.</summary>
    public static string Said(ChatVolume v) => v switch
    {
        ChatVolume.Whisper => " whispers",
        ChatVolume.Shout => " shouts",
        _ => "",
    };

    /// <summary>Whether lines are written at all.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Appends one line. The file is opened and closed for each line.</summary>
    public static void Write(string avatarName, ChatLine line)
    {
        // An empty avatar name is skipped rather than written under an "unnamed" folder.
        if (!Enabled || avatarName.Length == 0) return;
        try
        {
            // One lock for all writers keeps lines from two threads whole and keeps them from
            // colliding on one file.
            lock (Gate)
            {
                Directory.CreateDirectory(DirFor(avatarName));
                // The line's own time is written in local format with no zone, not the time it was
                // written.
                File.AppendAllText(FileFor(avatarName, line.Conversation),
                    $"[{line.Time:yyyy-MM-dd HH:mm:ss}] {Format(line)}{Environment.NewLine}");
            }
        }
        catch (IOException) { }            // a bad filename, a locked file — lose the line, not the app
        catch (UnauthorizedAccessException) { }
    }

    private static readonly object Gate = new();

    /// <summary>
    /// The last lines of one conversation's log.
    /// </summary>
    public static IReadOnlyList<string> Tail(string avatarName, string conversation, int lines = 200)
    {
        try
        {
            var path = FileFor(avatarName, conversation);
            if (!File.Exists(path)) return Array.Empty<string>();
            var all = File.ReadAllLines(path);
            // With 200 wanted and 350 in the file, the last 200 are returned; the whole file is
            // still read first.
            return all.Length <= lines ? all : all[^lines..];
        }
        catch (IOException) { return Array.Empty<string>(); }
    }
}
