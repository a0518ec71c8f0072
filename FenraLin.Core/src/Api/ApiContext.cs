namespace FenraLin.Api;
 
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;


/// <summary>What a command runs with: the grant, the avatar hosts and the cancellation token, plus the avatar's
/// <see cref="FenraLin.Hosting.EventLog"/>.</summary>
public sealed class ApiContext
{
    public ApiContext(ApiGrant grant, IAvatarHosts hosts, CancellationToken ct)
    {
        Grant = grant;
        Hosts = hosts;
        Ct = ct;
    }
 
    public ApiGrant Grant { get; }
    public IAvatarHosts Hosts { get; }
    public CancellationToken Ct { get; }
 
    /// <summary>The avatar's event log.</summary>
    public EventLog Events => EventLog.For(Grant.Avatar);
 
    /// <summary>Null when the avatar isn't online; throwing about that is the caller's call, for the commands that need a viewer.</summary>
    public AvatarHost? Host
    {
        get
        {
            var h = Hosts.Find(Grant.Key);
            // A host that exists but is offline counts as no host.
            return h is { Online: true } ? h : null;
        }
    }
 
    /// <summary>The avatar's key: from the online host, else from the avatar names kept in the settings.</summary>
    public UUID? AgentId
    {
        get
        {
            if (Host is { } host) return host.AgentId;
            // Offline fallback: settings map key strings to names, and the first matching name
            // with a parseable key wins.
            foreach (var (key, name) in AppSettings.Load().AvatarNames)
                if (OtherViewers.SameAvatar(name, Grant.Avatar) && UUID.TryParse(key, out var id)) return id;
            return null;
        }
    }

    /// <summary>The host, logging in first if the grant allows it.</summary>
    public async Task<AvatarHost> OnlineAsync()
    {
        if (Host is { } online)  return online;
        // Both the grant's login-when-needed flag and the "login" permission are required before
        // logging in on the AI's behalf.
        if (!Grant.LoginWhenNeeded || !Grant.Allows("login"))  throw new ApiError("Offline: log in first (the login command).");
 
        // A null result means success; otherwise it is the reason the login failed.
        string? why = await Hosts.LoginAsync(Grant.Avatar, "last", force: false);
        if (why is not null)  throw new ApiError($"Offline, and logging in didn't work: {why}");
        // Host is checked again because the session may drop between login and this read.
        return Host ?? throw new ApiError("Offline: the login didn't stay up.");
    }
}
