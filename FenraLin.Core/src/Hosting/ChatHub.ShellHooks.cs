namespace FenraLin.Hosting;

using FenraLin.Net;
using LibreMetaverse;
using FenraLin.Model;

/// <summary>
/// The shell's hooks for commands that reach out: teleports, payments, links.
/// </summary>
public sealed partial class ChatHub
{
    /// <summary>
    /// /tp: the shell asks first and teleports.
    /// </summary>
    public Func<Slurl, Task>? TeleportTo { get; set; }

    /// <summary>/pay to a person: key, name, amount, why; the shell asks first.</summary>
    public Func<UUID, string, int, string, Task>? Pay { get; set; }

    /// <summary>/pay to something nearby by its name: whether it was found, and the reply.</summary>
    public Func<string, int, Task<(bool, string)>>? PayNearby { get; set; }

    /// <summary>A link in a chat line: the shell opens it.</summary>
    public Func<string, Task>? OpenLink { get; set; }
}
