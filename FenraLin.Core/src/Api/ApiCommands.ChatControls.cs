using System.Text.Json.Nodes;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Net;

namespace FenraLin.Api;

/// <summary>The local API's command handlers.</summary>
public static partial class ApiCommands
{
    /// <summary>Show the avatar typing in a conversation ("local" or "im:&lt;id&gt;"), or stop showing it; "seconds" (1 to 120) bounds how long.</summary>
    internal static async Task<JsonObject> TypingAsync(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var conversation = a.Need("conversation").Trim();
        if (!TypingTracker.HasTyping(conversation))
            throw new ApiError("\"" + conversation + "\" has no typing: only IMs (\"im:<id>\") and \"local\" do.");
        var on = a.Bool("on") ?? true;
        // An id that doesn't parse isn't refused here; only an "im:" id that parses to all zeros
        // is.
        if (conversation.StartsWith("im:", StringComparison.OrdinalIgnoreCase) && UUID.TryParse(conversation[3..], out var id) && id == UUID.Zero)
            throw new ApiError("The null UUID (all zeros) isn't anyone.");
        // The range is checked only when turning typing on. 0 or 121 is refused, and a missing
        // "seconds" passes on as null.
        if (on && a.Num("seconds") is { } seconds && (seconds < 1 || seconds > 120))
            throw new ApiError("\"seconds\" is from 1 to 120.");
        // A false return is reported as the avatar's own settings hiding its typing.
        if (!h.Chat.ProgramTyping(conversation, on, a.Num("seconds")))
            return new() { ["said"] = "Not shown: this avatar's settings don't let others see it typing (Preferences → Chat)." };
        return new() { ["said"] = on ? "Showing the avatar typing there." : "Stopped showing it typing." };
    }

    /// <summary>Take someone off the block list ("who": a name or a UUID), or unmute a group's chat ("group_chat": its name or UUID), which is set back to quiet.</summary>
    internal static async Task<JsonObject> UnblockAsync(ApiContext ctx, ApiArgs a)
    {
        var h = await ctx.OnlineAsync();
        var s = h.Session;
        var groupChat = a.Str("group_chat");
        if (!string.IsNullOrEmpty(groupChat))
        {
            UUID group;
            string name;
            // A non-UUID, or the zero UUID, falls through to a lookup by group name.
            if (UUID.TryParse(groupChat.Trim(), out var g) && g != UUID.Zero)
            {
                group = g;
                name = s.GroupName(g) ?? g.ToString();
            }
            else (group, name) = await GroupAsync(h, groupChat);
            // Either an "always" mode or a session mute counts as muted, so only when both are
            // absent is there nothing to lift.
            if (h.Chat.GroupMode(group) != "always" && !s.IsGroupChatMuted(group))
                return new() { ["said"] = name + "'s chat isn't muted." };
            h.Chat.SetGroupMode(group, name, "quiet");
            // This is sent after the mode is set, so listeners see the new state.
            h.NotifyChanged();
            return new() { ["said"] = name + "'s chat is unmuted (quiet: a count only, unless the avatar is mentioned)." };
        }

        var who = (a.Str("who") ?? throw new ApiError("\"who\" or \"group_chat\" is needed.")).Trim();
        var blocked = s.Blocked;
        // A UUID matches by ID only. A name tries an exact, case-insensitive match before the
        // first prefix match, so "Ann" finds "Ann" ahead of "Anna Lee".
        var entry = UUID.TryParse(who, out var id) && id != UUID.Zero
            ? blocked.FirstOrDefault(e => e.ID == id)
            : blocked.FirstOrDefault(e => string.Equals(e.Name, who, StringComparison.OrdinalIgnoreCase))
              ?? blocked.FirstOrDefault(e => e.Name.StartsWith(who, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            throw new ApiError("\"" + who + "\" isn't on the block list (blocked lists it).");
        // A by-name mute that names a group is a group-chat mute. It is lifted by setting the chat
        // to quiet, not by unblocking.
        if (entry.Type == MuteType.ByName && SlSession.GroupOfMuteName(entry.Name) is { } mutedGroup)
        {
            h.Chat.SetGroupMode(mutedGroup, s.GroupName(mutedGroup) ?? mutedGroup.ToString(), "quiet");
            h.NotifyChanged();
        }
        else s.Unblock(entry.ID, entry.Name);
        // Entries without a name are shown by their ID.
        var shown = entry.Name.Length > 0 ? entry.Name : entry.ID.ToString();
        return new() { ["said"] = shown + " is unblocked." };
    }
}

/// <summary>The local API's own ledger per avatar — how much the API has paid out today, kept as paid-&lt;avatar&gt;.json in the api folder
/// so quitting doesn't reset it.</summary>
public static class PayLedger
{
    private static readonly object Lock = new();
    /// <summary>
    /// Each file holds only one day. Writing on a new day replaces the old total.
    /// </summary>
    private sealed record Day(string Date, int Total);

    public static string FileFor(string avatar) => Path.Combine(ApiLog.Dir, "paid-" + EventLog.Key(avatar).Replace(' ', '.') + ".json");

    /// <summary>
    /// This is local time, so the day turns over at local midnight.
    /// </summary>
    private static string TodayKey => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>How much was paid today; nothing set — or nothing today — is 0.</summary>
    public static int Today(string avatar)
    {
        lock (Lock)
        {
            try
            {
                var d = System.Text.Json.JsonSerializer.Deserialize<Day>(File.ReadAllText(FileFor(avatar)));
                // A total stored under any other date reads as 0.
                return d != null && d.Date == TodayKey ? d.Total : 0;
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return 0; }
        }
    }

    /// <summary>Paid in today (a negative amount if money came back); the total never goes below 0.</summary>
    public static void Add(string avatar, int amount)
    {
        // Today takes the same lock, and C# locks are re-entrant for the same thread. The read and
        // the write stay under one lock, so two Adds can't lose each other's amount.
        lock (Lock)
        {
            // If today is 50 and the amount is -80, the total stored is 0.
            var t = Math.Max(0, Today(avatar) + amount);
            try
            {
                Directory.CreateDirectory(ApiLog.Dir);
                // If the write fails, the amount is dropped, and Today keeps returning the old
                // total.
                File.WriteAllText(FileFor(avatar), System.Text.Json.JsonSerializer.Serialize(new Day(TodayKey, t)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
