using System.Diagnostics;

namespace FenraLin.Data;

/// <summary>
/// Which avatars the copies of FenraLin running on this machine are online as: each copy
/// keeps a token file named by its process id under the user's temp directory.
/// </summary>
public static class OnlineHere
{
    private static string Dir => Path.Combine(AppInfo.UserTemp, "online");
    private static string Mine => Path.Combine(Dir, $"{Environment.ProcessId}.txt");

    /// <summary>What this copy of FenraLin is running right now; nothing removes its token.</summary>
    public static void Set(IEnumerable<string> avatars)
    {
        // Empty names and duplicates are dropped; an empty result deletes this copy's token
        // instead of writing an empty file.
        var list = avatars.Where(n => n.Length > 0).Distinct().ToList();
        try
        {
            if (list.Count == 0) File.Delete(Mine);
            else
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(Mine, list);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Everyone else running FenraLin on this machine. Tokens left behind by a copy that's gone are swept away.</summary>
    public static List<string> Others()
    {
        var ours = new List<string>();
        string[] files;
        try { files = Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.txt") : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ours; }
        foreach (var f in files)
        {
            // Names that are not a process id, and this process's own token, are skipped.
            if (!int.TryParse(Path.GetFileNameWithoutExtension(f), out var pid) || pid == Environment.ProcessId) continue;
            if (!IsMc(pid))
            {
                // A token whose process is gone or is not this program is deleted, so a reused pid
                // held by another program clears it.
                try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                continue;
            }
            // Names from several copies may repeat; duplicates are not removed here.
            try { ours.AddRange(File.ReadAllLines(f).Where(l => l.Trim().Length > 0).Select(l => l.Trim())); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return ours;
    }

    private static bool IsMc(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A "dotnet" host counts too, so a copy run through dotnet keeps its token. Any
            // failure, including a process that has exited, counts as not this program.
            return !p.HasExited && (p.ProcessName.Contains("FenraLin", StringComparison.OrdinalIgnoreCase)
                                    || p.ProcessName.Equals("dotnet", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }
}
