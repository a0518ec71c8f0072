using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraLin.Data;

public sealed class AppSettings
{
    public string LastCachePath { get; set; } = "";
    public string Username { get; set; } = "";
    public string Start { get; set; } = "last";          // "last", "home", or a user-defined location
    public List<string> SavedLogins { get; set; } = new();
    /// <summary>Saved MFA hashes per account.</summary>
    public Dictionary<string, string> MfaHashes { get; set; } = new();
    /// <summary>Display names we've had from the simulator, keyed by UUID.</summary>
    public Dictionary<string, string> AvatarNames { get; set; } = new();
    public string DuplicateLeaveOut { get; set; } = "";
    /// <summary>Extra viewer cache folders.</summary>
    public List<string> ExtraCacheDirs { get; set; } = new();
    /// <summary>The avatar on each side, by id.</summary>
    public string LeftAvatar { get; set; } = "";
    public string RightAvatar { get; set; } = "";
    /// <summary>Which thumbnails are on, per side.</summary>
    public bool LeftThumbnails { get; set; }
    public bool RightThumbnails { get; set; }
    public Preferences Prefs { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.json");

    /// <summary>Loads the saved settings. A fresh copy is used when the file can't be read,
    /// and the unreadable file is first kept aside as a dated copy.</summary>
    public static AppSettings Load()
    {
        // A missing file also succeeds here, so only an unreadable or unparsable file reaches the
        // copy below.
        if (TryLoad(out var settings)) return settings;

        // A file that exists but won't parse is kept, so the next save doesn't lose it.
        try
        {
            // The timestamp keeps one set-aside copy per second; a second failure within the same
            // second overwrites it.
            File.Copy(FilePath, Path.Combine(AppInfo.DataDir,
                $"settings.broken-{DateTime.Now:yyyyMMdd-HHmmss}.json"), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keeping a copy is best-effort: the fresh copy starts either way
        }
        // Nothing is saved at this point, so the file on disk stays as it was until the next Save.
        return new AppSettings();
    }

    /// <summary>
    /// Loads the saved settings. A missing file counts as success and gives the defaults.
    /// Returns false when the file exists but can't be read or parsed. In that case
    /// <paramref name="settings"/> holds the defaults.
    /// </summary>
    public static bool TryLoad(out AppSettings settings)
    {
        settings = new AppSettings();
        try
        {
            if (!File.Exists(FilePath)) return true; // nothing to load — fresh start
            // A file holding JSON null deserializes to null and is replaced by defaults, still
            // counting as a success.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Writes the settings to disk.</summary>
    public void Save()
    {
        // The file is written in place, so a write that fails midway can leave a file that the
        // next Load sets aside.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
        catch (IOException) { } // read-only data folder: settings just don't persist this run
        catch (UnauthorizedAccessException) { }
    }
}

public sealed class Preferences
{
    public string DefaultSort { get; set; } = "name";
    public bool ShowLibrary { get; set; } = true;
    public bool QuickViewTextures { get; set; } = true;
    public int QuickViewDelayMs { get; set; } = 500;
    public double FontSize { get; set; } = 15;
    /// <summary>Added on top of `FontSize`.</summary>
    public double FontZoom { get; set; }

    /// <summary>`FontSize` plus `FontZoom`, clamped to 9–32.</summary>
    public double ShownFontSize() => Math.Clamp(FontSize + FontZoom, 9, 32);
    /// <summary>A specific installed font, by name. Empty means the platform's own font.</summary>
    public string Font { get; set; } = "";
    public bool SystemFoldersFirst { get; set; } = true;
    public bool ConfirmWearReplace { get; set; } = true;
    public bool LynxMotion { get; set; }
    public bool WearReplacesByDefault { get; set; }
    public bool UserMenuAtStart { get; set; }
    public string Theme { get; set; } = "Norton Commander";
    public bool ConfirmCopy { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool ConfirmLogout { get; set; } = true;
    /// <summary>Show a summary window listing what changed offline before the session connects</summary>
    public bool ReviewOfflineChanges { get; set; } = true;
    public bool WarnOtherViewerSameAvatar { get; set; } = true;
    /// <summary>Keep copies of texts and notecards as you browse.</summary>
    public bool KeepTexts { get; set; } = true;
    public bool KeepTextures { get; set; } = true;
    public bool KeepChatLogs { get; set; } = true;

    /// <summary>Which name form avatars show: `display` (the default), `legacy` or `both`.</summary>
    public string NameStyle { get; set; } = "display";
    public bool LegacyNames { get; set; }
    public string FriendNotices { get; set; } = "both";
    public int PopupSeconds { get; set; }
    public bool PaymentsInChat { get; set; }
    public bool AskBeforeLinks { get; set; } = true;
    /// <summary>Sites you already trust — no need to ask before opening.</summary>
    public List<string> TrustedSites { get; set; } = new();

    /// <summary>Radar per event: entering or leaving chat range, entering or leaving the
    /// region, and the summary.</summary>
    public string RadarChatArrive { get; set; } = "off";
    public string RadarChatLeave { get; set; } = "off";
    public string RadarRegionArrive { get; set; } = "off";
    public string RadarRegionLeave { get; set; } = "off";
    public string RadarSummary { get; set; } = "off";

    public bool RadarBorders { get; set; }

    /// <summary>
    /// Every range other than Chat uses the region settings.
    /// </summary>
    public string RadarMode(Net.RadarRange range, bool arrived) => range switch
    {
        Net.RadarRange.Chat => arrived ? RadarChatArrive : RadarChatLeave,
        _ => arrived ? RadarRegionArrive : RadarRegionLeave,
    };

    public string Notifications { get; set; } = "normal";
    public SoundSettings Sounds { get; set; } = new SoundSettings();
    public int MusicVolume { get; set; } = 50;
    public bool MusicAutoPlay { get; set; }
    public bool MusicInMediaPlayer { get; set; }
    public bool MusicInChat { get; set; }
    public Dictionary<string, SoundSettings> AvatarSounds { get; set; } = new();
    public List<string> RlvAvatars { get; set; } = new();
    public List<string> RlvWearing { get; set; } = new();

    /// <summary>Agents, by id, whose typing we don't show.</summary>
    public List<string> TypingShowOff { get; set; } = new();

    /// <summary>Agents, by id, we don't send our typing to.</summary>
    public List<string> TypingSendOff { get; set; } = new();

    /// <summary>
    /// Ids are compared by their string form, so entries must be stored in the same form
    /// UUID.ToString gives.
    /// </summary>
    public bool ShowsTyping(LibreMetaverse.UUID agent) => !TypingShowOff.Contains(agent.ToString());

    public bool SendsTyping(LibreMetaverse.UUID agent) => !TypingSendOff.Contains(agent.ToString());

    /// <summary>
    /// Defaults come from other types, so these values are fixed when a Preferences object is
    /// created.
    /// </summary>
    public int ApiPort { get; set; } = Api.ApiServer.DefaultPort;

    /// <summary>What the local API listener binds to. The default is loopback.</summary>
    public string ApiAddress { get; set; } = "127.0.0.1";

    public bool ApiEnabled { get; set; }

    public List<Api.ApiGrant> ApiGrants { get; set; } = new();

    public bool CheckUpdates { get; set; } = true;
    public int CheckUpdatesDays { get; set; } = 1;
    public DateTime LastUpdateCheck { get; set; }
    public string UpdateAction { get; set; } = "tell";
    /// <summary>A version the update check skips.</summary>
    public string SkipVersion { get; set; } = "";
    public string UpdateFeed { get; set; } = "https://updates.example/api";
    public bool ShowDressed { get; set; } = true;

    /// <summary>Copies the settings that are read process-wide to where they're used.</summary>
    public void ApplyShared()
    {
        // These are process-wide statics; they stay unchanged until ApplyShared is called after
        // loading or editing.
        Net.SlSession.Style = Net.NameFormat.Parse(NameStyle);
        Net.SlSession.UseLegacyNames = LegacyNames;
        TextCache.Enabled = KeepTexts;
        TextureCache.Enabled = KeepTextures;
        ChatLog.Enabled = KeepChatLogs;
        Net.SlSession.RadarBorders = RadarBorders;
    }
}

/// <summary>
/// One entry on the cleanup list and what was decided for it.
/// </summary>
public sealed class CleanupEntry
{
    public string Id { get; set; } = "";
    public bool Folder { get; set; }
    public string Name { get; set; } = "";
    public DateTime Added { get; set; }
    public string Decision { get; set; } = "undecided";
    public string Note { get; set; } = "";
}
