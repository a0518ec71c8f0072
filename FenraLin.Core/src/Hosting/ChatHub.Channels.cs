/*
 * Helpers for the chat hub: queue an incoming line onto the hub's thread, split a channel number
 * glued to its words, wrap a ready reply as a task, and run /help and /log.
 */
namespace FenraLin.Hosting;

using FenraLin.Data;
using FenraLin.Net;
using System.Text.RegularExpressions;
using LibreMetaverse;

using System.Threading.Tasks;

public sealed partial class ChatHub
{
    public void Post(ChatLine line) => Thread.Post(() => Add(line));

    /// <summary>A channel glued to its words: /5hello, /-10say. Null: not that.</summary>
    public static (int Channel, string Words)? GluedChannel(string text)
    {
        // The words must start with a character that is neither whitespace nor a digit, so
        // "/5hello" gives (5, "hello") while "/5 hello" does not match here.
        var m = Regex.Match(text, @"^/(-?\d+)([^\s\d].*)$", RegexOptions.Singleline);
        // A number too large for int fails TryParse, so it gives null instead of a channel.
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var channel)) return null;
        return (channel, m.Groups[2].Value.Trim());
    }

    internal static Task<string?> Tell(string said) => Task.FromResult<string?>(said);

    private Task<string?> C_Help(CommandCall x) => Tell(HelpText(x.Rest));

    private async Task<string?> C_Log(CommandCall x)
    {
        Directory.CreateDirectory(ChatLog.DirFor(AvatarName)); // an empty folder still opens
        if (OpenFolder != null) await OpenFolder(ChatLog.DirFor(AvatarName));
        return null;
    }
}
