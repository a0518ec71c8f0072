using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>What kind of conversation a chat tab holds.</summary>
public enum ConversationKind { Local, Im, Group, Conference, Objects, Rlv }

/// <summary>
/// What the shell draws and what its bridges drive, so the same session model
/// runs under both. Calls arrive on the main thread, or via one marshalled
/// closure — never from a streaming tab.
/// </summary>
public interface IChatView
{
    /// <summary>Whether a chat tab is up — gates tab switching.</summary>
    bool IsActive { get; }

    /// <summary>The conversation on screen — what a new reply flashes toward.</summary>
    Conversation? Showing { get; }

    /// <summary>
    /// Adds a line to the conversation's tab.
    /// </summary>
    void LineAdded(Conversation c, ChatLine line);

    /// <summary>Bring a conversation's tab forward, creating it if needed (N23 — unread switches to it).</summary>
    void Select(Conversation c);

    /// <summary>Something worth seeing in the active conversation (a transcript notice) without speaking for the user.</summary>
    void Note(string text);

    /// <summary>Remove a tab for good (N30 — a lone other leaving the call, or the user's Close).</summary>
    void CloseTab(Conversation c);

    /// <summary>
    /// The session is over; why is the text shown to the user.
    /// </summary>
    void Ended(string why);
}
