namespace FenraLin.Hosting;

using FenraLin.Ops;

/// <summary>The surface the MCP verbs sit on, both in the daemon and the one in-process.</summary>
public interface IAvatarHosts
{
    IHostThread Thread { get; }
    /// <summary>
    /// Null when no host has that key.
    /// </summary>
    AvatarHost? Find(string avatarKey);

    /// <summary>May linger while the sim moves; the caller is handed the key the instant it lands.</summary>
    Task<string> LoginAsync(string avatar, string start, bool force);
    /// <summary>
    /// Returns a string result.
    /// </summary>
    Task<string> LogoutAsync(string avatarKey);

    /// <summary>queued=false interrupts whatever is running and is refused while held; true waits.</summary>
    Task<string> ApplyAsync(AvatarHost host, IReadOnlyList<InvOp> ops, bool queued = false);
    /// <summary>
    /// Takes text to display.
    /// </summary>
    void Show(string text);

    /// <summary>Null unless the implementation hosts a music desk.</summary>
    Media.IMusicDesk? Music => null;
}
