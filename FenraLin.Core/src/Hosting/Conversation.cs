using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// One chat tab's state: who or what it's with, its lines, and whether it's open,
/// unread or quiet. The hub keeps them; the window draws them.
/// </summary>
public sealed class Conversation
{
    /// <summary>"local", "objects", "rlv", or "im:", "group:", "conf:" and the id.</summary>
    public string Key { get; set; } = "";
    public ConversationKind Kind { get; set; }
    public string Title { get; set; } = "";
    /// <summary>The person, group or conference session; zero for local chat.</summary>
    public UUID Id { get; set; }
    /// <summary>The name its lines are logged under ("IM - Name", "Group - Name", …).</summary>
    public string LogName { get; set; } = "";
    /// <summary>Beep and balloon for its lines.</summary>
    public bool Notify { get; set; } = true;
    /// <summary>A tab is shown for it; closed ones come back when someone speaks.</summary>
    public bool Open { get; set; } = true;
    public int Unread { get; set; }
    /// <summary>A group muted for this run only.</summary>
    public bool MutedForSession { get; set; }
    public List<ChatLine> Lines { get; } = new();
}
