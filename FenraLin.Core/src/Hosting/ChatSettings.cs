using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Hosting;

/// <summary>
/// An avatar's chat choices that outlast the session, one file per avatar: loud and
/// muted groups, quiet conversations, the groups-off mode and window alerts.
/// </summary>
public sealed class ChatSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where they live — one file per avatar.</summary>
    public static string Dir => Path.Combine(AppInfo.DataDir, "chat settings");

    private static string PathFor(UUID agent) => Path.Combine(Dir, agent.ToString() + ".json");

    /// <summary>Groups (by id) whose every line raises an alert.</summary>
    public HashSet<string> LoudGroups { get; set; } = new();
    /// <summary>Groups (by id) muted for good.</summary>
    public HashSet<string> MutedGroups { get; set; } = new();
    /// <summary>Conversations (by key) with beep and balloon off.</summary>
    public HashSet<string> Quiet { get; set; } = new();
    /// <summary>Every group chat off: only IMs and conferences come through.</summary>
    public bool GroupsOff { get; set; }
    /// <summary>Lines in conversations not in front raise alerts and sounds.</summary>
    public bool WindowNotify { get; set; } = true;

    /// <summary>
    /// The avatar's settings. A missing, unreadable or malformed file gives the defaults
    /// instead of an error.
    /// </summary>
    public static ChatSettings Load(UUID agent)
    {
        try
        {
            if (File.Exists(PathFor(agent)) && JsonSerializer.Deserialize<ChatSettings>(File.ReadAllText(PathFor(agent))) is { } s)
                return s;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new ChatSettings();
    }

    public void Save(UUID agent)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = PathFor(agent);
            string tmp = path + ".tmp";
            // A temporary file moved over the old one, so a crash partway never leaves half a file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
