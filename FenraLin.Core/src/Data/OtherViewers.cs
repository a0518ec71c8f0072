using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FenraLin.Data;

/// <summary>
/// Other avatar viewers and scripters this machine is running, and the avatars they run as.
/// </summary>
public static class OtherViewers
{
    /// <summary>
    /// Other viewers and Corrade scripters running on this machine, with the avatar each runs as where
    /// that can be told (on Windows, from the window title after its last " - "), plus the avatars other
    /// copies of FenraLin here are online as.
    /// </summary>
    public static List<Running> Find()
    {
        var found = new List<Running>();
        var me = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Any failure reading a process skips it; every process is disposed whatever
                // happens.
                if (p.Id == me) continue;
                var name = p.ProcessName.ToLowerInvariant();
                // Checked before Known, so a Corrade host never matches a viewer entry.
                if (IsCorrade(p, name))
                {
                    var bot = CorradeAvatar(p);
                    if (!found.Any(f => f.Viewer == "Corrade" && f.Avatar == bot)) found.Add(new("Corrade", bot));
                    continue;
                }

                // First match in Known order wins. A tuple default has a null Label, which means
                // no match.
                var match = Known.FirstOrDefault(k => name.Contains(k.Name));
                if (match.Label == null) continue;
                string? avatar = null;
                if (OperatingSystem.IsWindows())
                {
                    var t = p.MainWindowTitle;
                    // On Windows a viewer without a main window title is not counted at all.
                    // Elsewhere it is counted with no avatar.
                    if (t.Length == 0) continue;
                    var i = t.LastIndexOf(" - ", StringComparison.Ordinal);
                    // "Firestorm - Jane Doe" gives "Jane Doe"; with no " - " the avatar stays
                    // null.
                    if (i >= 0) avatar = t[(i + 3)..].Trim();
                }
                if (!found.Any(f => f.Viewer == match.Label && f.Avatar == avatar)) found.Add(new(match.Label, avatar));
            }
            catch (Exception) { }
            finally { p.Dispose(); }
        }
        //and the avatars other copies of FenraLin on this machine are online as
        foreach (var avatar in OnlineHere.Others())
            if (!found.Any(f => f.Viewer == AnotherMc && f.Avatar == avatar)) found.Add(new(AnotherMc, avatar));
        return found;
    }

    public const string AnotherMc = "another FenraLin";

    //a piece of the lower-cased process name, then the viewer's label for it
    private static readonly (string Name, string Label)[] Known =
    [
        ("firestorm", "Firestorm"),
        ("secondlife", "the Second Life viewer"),
        ("second life", "the Second Life viewer"),
        ("catznip", "Catznip"),
        ("alchemy", "Alchemy"),
        ("kokua", "Kokua"),
        ("blackdragon", "Black Dragon"),
        ("black dragon", "Black Dragon"),
        ("coolvl", "the Cool VL Viewer"),
        ("singularity", "Singularity"),
        ("genesis", "Genesis"),
        ("kirsten", "Kirsten's Viewer"),
        ("radegast", "Radegast"),
    ];

    /// <summary>One running viewer, scripter or copy of FenraLin, and the avatar it runs as.</summary>
    /// <param name="Viewer">As <see cref="Known"/> labels it, "Corrade", or <see cref="AnotherMc"/>.</param>
    /// <param name="Avatar">Whose viewer it is; null when that could not be said.</param>
    public sealed record Running(string Viewer, string? Avatar);

    /// <summary>Whether two avatar names are the same, ignoring case, dots and a "Resident" last name.</summary>
    public static bool SameAvatar(string a, string b)
    {
        // "jane.doe Resident" and "Jane Doe" both give "jane doe".
        static string Norm(string s) => string.Join(' ', s.Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.Equals("resident", StringComparison.OrdinalIgnoreCase))).ToLowerInvariant();
        return Norm(a) == Norm(b);
    }

    /// <summary>A Corrade by its process name, or on Linux a mono/dotnet host whose command line names it.</summary>
    private static bool IsCorrade(Process p, string name)
    {
        if (name.Contains("corrade")) return true;
        // Host processes are looked into only on Linux, through /proc.
        if (!(name == "mono" || name == "mono-sgen" || name == "dotnet") || !OperatingSystem.IsLinux()) return false;
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("corrade", StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>The account a running Corrade scripts as, read from the first .xml or .ini next to its binary that names one.</summary>
    private static string? CorradeAvatar(Process p)
    {
        try
        {
            string? dir = null;
            if (p.ProcessName.Contains("corrade", StringComparison.OrdinalIgnoreCase))
                dir = Path.GetDirectoryName(p.MainModule?.FileName);
            else if (OperatingSystem.IsLinux())
                //its argument list names the binary: "mono /path/corrade/Corrade.exe"
                dir = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0')
                    .Where(a => a.EndsWith("Corrade.exe", StringComparison.OrdinalIgnoreCase) || a.EndsWith("Corrade.dll", StringComparison.OrdinalIgnoreCase))
                    .Select(a => Path.GetDirectoryName(Path.IsPathRooted(a) ? a : Path.Combine($"/proc/{p.Id}/cwd", a)))
                    .FirstOrDefault();
            if (dir == null || !Directory.Exists(dir)) return null;

            foreach (var f in Directory.EnumerateFiles(dir, "*.xml").Concat(Directory.EnumerateFiles(dir, "*.ini")))
            {
                // Files over about 2 MB are skipped and never read whole.
                if (new FileInfo(f).Length > 2_000_000) continue;
                var text = File.ReadAllText(f);
                var first = Regex.Match(text, @"<FirstName>\s*([^<]+?)\s*</FirstName>|^\s*FirstName\s*=\s*(\S+)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var last = Regex.Match(text, @"<LastName>\s*([^<]+?)\s*</LastName>|^\s*LastName\s*=\s*(\S+)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // The first file naming a first name wins; with no last name it is taken as
                // "Resident". Group 1 holds the XML form and group 2 the ini form.
                if (first.Success) return V(first) + " " + (last.Success ? V(last) : "Resident");
            }
        }
        catch (Exception) { }
        return null;

        static string V(Match m) => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }
}
