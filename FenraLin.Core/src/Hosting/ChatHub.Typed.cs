using LibreMetaverse;

namespace FenraLin.Hosting;

/// <summary>
/// A line typed into a tab: a /command (<see cref="CommandList"/> is the grammar,
/// <see cref="ChatHub.Commands"/> the definitions) or chat, said in that tab.
/// </summary>
public sealed partial class ChatHub
{
    /// <summary>
    /// What the avatar says in local chat on a channel: /5, /shout, /whisper.
    /// The one place these are decided: a gesture's words use it too.
    /// </summary>
    public sealed record Spoken(int Channel, ChatType Type, string Text);

    public async Task<string?> RunCommandAsync(Conversation c, string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        // Being online is checked before anything else is read.
        if (!Session.Online) return "Not online: log in first.";
        if (!text.StartsWith('/')) return "Commands start with /. /help lists them.";
        // An emote always goes to local chat, whatever tab it was typed in.
        if (IsEmote(text)) return await SendPlainAsync(Local, text); // an emote: heard where the avatar is
        // Channel, shout and whisper lines are sent before the command lookup, where their entries
        // have no Run.
        if (SpokenAs(text) is { } spoken) return Say(spoken);
        return await CommandAsync(c, text);
    }

    /// <summary>
    /// /5 (any channel), /5hello glued, /shout and /whisper (/s, /w).
    /// null: every other text.
    /// </summary>
    public static Spoken? SpokenAs(string text)
    {
        text = text.Trim();
        if (!text.StartsWith('/')) return null;
        // "/5 hi" says "hi" on channel 5; "/5" alone gives empty text, which Say refuses.
        var cut = text.IndexOf(' ');
        var cmd = (cut < 0 ? text : text[..cut]).ToLowerInvariant();
        var rest = cut < 0 ? "" : text[(cut + 1)..].Trim();
        // /5 and any number, signed too (channel 0 is normal chat).
        if (cmd.Length > 1 && int.TryParse(cmd[1..], System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var ch))
            return new Spoken(ch, ChatType.Normal, rest);
        // …and glued to the words, as most everyone types them: /5hello, /-10say.
        if (GluedChannel(text) is var (glued, words))
            return new Spoken(glued, ChatType.Normal, words);
        // Shout and whisper are always on channel 0.
        return cmd switch
        {
            "/shout" or "/s" => new Spoken(0, ChatType.Shout, rest),
            "/whisper" or "/w" => new Spoken(0, ChatType.Whisper, rest),
            _ => null,
        };
    }

    /// <summary>
    /// Case-sensitive: "/ME waves" is not an emote, while "/me's" is.
    /// </summary>
    private static bool IsEmote(string text) => text.StartsWith("/me ", StringComparison.Ordinal)
                                              || text.StartsWith("/me'", StringComparison.Ordinal);

    private string? Say(Spoken s)
    {
        if (s.Text.Length == 0) return "Nothing to say.";
        var blocked = Session.SayLocalChecked(s.Text, s.Channel, s.Type); // RLV (@sendchat etc.) decides
        if (blocked != null) return "Not sent: " + blocked + " (RLV).";
        // Channel 0 is ordinary chat and gets no note.
        return s.Channel == 0 ? null : $"(sent on channel {s.Channel})";
    }

    /// <summary>
    /// A /command typed into a chat isn't sent as chat: the reply to those; null, the
    /// words are chat for <c>c</c>.
    /// </summary>
    public string? CommandNotChat(string text)
    {
        // Emotes, channel lines and unknown /words pass through as chat; only a known command is
        // held back.
        if (!text.StartsWith('/') || IsEmote(text) || SpokenAs(text) != null) return null;
        var word = text.Split(' ', 2)[0].ToLowerInvariant();
        if (CommandList.Find(word, Commands, WindowCommands) == null) return null;
        return "Not sent: " + word + " is a command, typed on the main window's command line (/ in a panel). "
             + "Here it's chat: /me, /shout, /whisper, /5 and gesture triggers.";
    }

    /// <summary>Plain chat in a conversation.</summary>
    public async Task<string?> SendPlainAsync(Conversation c, string text, int channel = 0, ChatType type = ChatType.Normal)
    {
        // Only trailing space is trimmed; leading space is sent.
        text = text.TrimEnd();
        if (text.Length == 0) return "Nothing to say.";
        if (!Session.Online) return "Not online: log in to send.";
        switch (c.Kind)
        {
            case ConversationKind.Local:
                var blocked = Session.SayLocalChecked(text, channel, type); // RLV (@sendchat etc.) decides
                return blocked != null ? "Not sent: " + blocked + " (RLV)." : null;
            case ConversationKind.Im:
                // The second argument is whether you haven't said anything in this IM yet.
                var imBlocked = Session.Rlv.CheckIm(c.Id, !c.Lines.Any(l => l.IsOwn));
                if (imBlocked != null) return "Not sent: " + imBlocked + " (RLV).";
                Session.SendIm(c.Id, c.Title, text);
                return null;
            case ConversationKind.Group:
                if (Session.Rlv.CheckIm(c.Id) is { } groupBlocked) return "Not sent: " + groupBlocked + " (RLV).";
                return await Session.SendGroupAsync(c.Id, c.Title, text);
            case ConversationKind.Conference:
                if (Session.Rlv.CheckIm(c.Id) is { } confBlocked) return "Not sent: " + confBlocked + " (RLV).";
                Session.SendConference(c.Id, c.Title, text);
                return null;
            case ConversationKind.Rlv:
                return "The RLV tab is a record: it can't be answered.";
            // Every other kind, object tabs included, lands here.
            default:
                return "Object messages can't be answered.";
        }
    }
}
