namespace FenraLin;

using System;
using System.IO;
using FenraLin.Data;

/// <summary>
/// The last-resort record of an unhandled exception: whatever catches it cannot always show anything (a
/// handler on a background thread has no window to own a dialog), so it goes where whoever reports the
/// problem can find it.
/// </summary>
internal static class CrashLog
{
    public static string Path => System.IO.Path.Combine(AppInfo.DataDir, "crash.log");

    /// <summary>
    /// The AppDomain handlers pass null when the thrown object is not an Exception; nothing is
    /// written then.
    /// </summary>
    public static void Write(Exception? ex, string where)
    {
        if (ex is null)
        {
            return;
        }

        try
        {
            // This does nothing when the directory exists, and covers a crash that happens before
            // anything else has created it.
            Directory.CreateDirectory(AppInfo.DataDir);
            // Entries are appended, so earlier crashes are kept; each one opens with a "====" line
            // giving local time, name, version and the where tag.
            File.AppendAllText(Path,
                $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {AppInfo.Name} {AppInfo.Display} ({where}){Environment.NewLine}" +
                $"{ex}{Environment.NewLine}");
        }
        catch (Exception)
        {
            //  the log itself failed — stay quiet
        }
    }
}
