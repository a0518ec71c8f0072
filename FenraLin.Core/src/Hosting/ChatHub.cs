using FenraLin.Data;
using FenraLin.Net;
using System.Text.RegularExpressions;
using LibreMetaverse;

namespace FenraLin.Hosting;

/// <summary>
/// Sending what was typed into a conversation: chat, /me, /5, /shout, /whisper and
/// gesture triggers; starting conferences and opening group chats.
/// </summary>
public sealed partial class ChatHub
{
    // --- chat -----------------------------------------------------------

    /// <summary>
    /// A typed line: /me, /shout, /whisper, /5, a gesture's trigger, or chat in the
    /// conversation it was typed in.
    /// </summary>
    public async Task<string?> SendAsync(Conversation c, string text) => await SendAsync(c, text, false);

    private async Task<string?> SendAsync(Conversation c, string text, bool fromGesture)
    {
        text = text.TrimEnd();
        if (text.Length == 0) return null;
        if (!Session.Online) return "Not online: log in to send.";

        // A gesture's trigger typed into local chat: it runs, and what's left of the line is said.
        if (c.Kind == ConversationKind.Local && !fromGesture)
        {
            var seen = Session.ActiveGestures.Select(kv => new GestureInfo(kv.Key, kv.Value, "", Session.KnownGesture(kv.Value)))
                                             .ToList();
            var (hit, rest) = Gestures.Match(text, seen);
            if (hit != null)
            {
                // Not awaited: its reply is dropped, and the rest of the line goes on at once.
                RunGestureAsync(hit.ItemId, hit.AssetId); // fire and forget: says what it should, when it should
                if (rest.Length == 0) return null;
                // The rest still passes the channel and command checks below.
                text = rest;
            }
        }

        var spoken = SpokenAs(text);
        if (spoken != null) return Say(spoken);

        var notCommand = CommandNotChat(text);
        if (notCommand != null) return notCommand;

        return await SendPlainAsync(c, text);
    }

    /// <summary>What /log does with the chat logs folder: the shell opens it.</summary>
    public Func<string, Task>? OpenFolder { get; set; }

    /// <summary>
    /// Runs a gesture: the words it says go into local chat as if typed.
    /// </summary>
    public async Task<string?> RunGestureAsync(UUID item, UUID asset)
    {
        // The local tab is made if it doesn't exist yet.
        var local = Get("local", ConversationKind.Local, "Local chat", UUID.Zero, "Local chat");
        try
        {
            // Each line the gesture says runs on Thread, and fromGesture stops it triggering
            // gestures again.
            return await Session.RunGestureAsync(item, asset, said => Thread.InvokeAsync(async () =>
            {
                var note = await SendAsync(local, said, fromGesture: true);
                if (note != null) Window?.Note(note);
                return true;
            }));
        }
        catch (Exception x) when (x is not OutOfMemoryException) { return "the gesture stopped: " + x.Message; }
    }

    /// <summary>
    /// A conference with the given people, and its tab: what <c>/conf</c> does.
    /// <c>show</c> false only raises <see cref="Changed"/> instead of showing it.
    /// <paramref name="people"/> is (key, display name) pairs.
    /// </summary>
    public async Task<string?> StartConferenceAsync(IReadOnlyList<(UUID key, string name)> people, bool show = true)
    {
        if (people.Count < 2) return "A conference needs at least two other people (one is just an IM).";
        // The first RLV refusal stops everything before the grid is asked.
        var blocked = people.Select(p => Session.Rlv.CheckIm(p.key, true)).FirstOrDefault(w => w != null);
        if (blocked != null) return "Not started: " + blocked + " (RLV).";
        var conf = await Session.StartConferenceAsync(people.Select(p => p.key).ToList());
        if (conf is not { } id) return "The grid didn't start the conference.";
        // Plain first names while they're all distinct; else the full names.
        var firsts = people.Select(p => p.name.Split(' ')[0]).ToList();
        // First names only when they're all different: "Ann Lee, Bo Cole" gives "Ann, Bo", but
        // "Ann Lee, Ann Cole" keeps the full names.
        var titles = firsts.Distinct(StringComparer.OrdinalIgnoreCase).Count() == firsts.Count
            ? firsts : people.Select(p => p.name);
        var join = string.Join(", ", titles);
        // Titles over 60 characters are cut to 60 plus an ellipsis.
        if (join.Length > 60) join = join[..60] + "…";
        var c = Get("conf:" + id, ConversationKind.Conference, join, id, "Conference - " + join);
        c.Open = true;
        if (show) Show(c); else Changed?.Invoke();
        return null;
    }

    public Conversation OpenGroup(UUID group, string name)
    {
        var c = Group(group, name);
        Show(c);
        return c;
    }

    /// <summary>Makes sure a group's chat has a tab, open and not muted for the session.</summary>
    public Conversation Group(UUID group, string name)
    {
        var c = Get("group:" + group, ConversationKind.Group, name, group, "Group - " + name);
        c.Open = true;
        // Opening a group again lifts a mute made for this session.
        c.MutedForSession = false;
        return c;
    }
}
