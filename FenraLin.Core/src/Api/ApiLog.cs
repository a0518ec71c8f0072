using System.Text.Json.Nodes;
using FenraLin.Hosting;

namespace FenraLin.Api;

/// <summary>A boundary trace for the local API: every command received and its own answer, appended to the avatar's own
/// api/api-&lt;avatar&gt;.log in the MC folder. Nothing when the MC folder can't be written.</summary>
public static class ApiLog
{
    private static readonly object Lock = new();

    public static string Dir => Path.Combine(AppInfo.DataDir, "api");

    /// <summary>
    /// Spaces in the key become dots. PayLedger names its files the same way in the same folder.
    /// </summary>
    public static string FileFor(string avatar) => Path.Combine(Dir, "api-" + EventLog.Key(avatar).Replace(' ', '.') + ".log");

    public static void Write(string avatar, string command, JsonObject args, bool ok, string summary)
    {
        var json = args.ToJsonString();
        // For example, 1000 characters of arguments are logged as the first 600 followed by "…".
        if (json.Length > 600) json = json[..600] + "…";                            // long arguments are cut short in the trace
        // Line endings in the summary are flattened, so each command stays on one line.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {command} {json}  {(ok ? "ok" : "FAILED")}: {summary.ReplaceLineEndings(" ")}{Environment.NewLine}";
        // The lock keeps lines written from this process from interleaving. A failed write drops
        // the line.
        try { lock (Lock) { Directory.CreateDirectory(Dir); File.AppendAllText(FileFor(avatar), line); } } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>One command the local API has handled: when, for which avatar, whether it went through, and its answer in short.</summary>
public sealed record ApiActivity(DateTime Time, string Avatar, string Command, bool Ok, string Summary);
