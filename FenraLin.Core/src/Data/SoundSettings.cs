namespace FenraLin.Data;

/// <summary>
/// Which sounds play and how: shared by every avatar, or one avatar's own
/// (Preferences → Sounds). Saved with the Preferences.
/// </summary>
public sealed class SoundSettings
{
    /// <summary>Any sound at all.</summary>
    public bool On { get; set; } = true;
    /// <summary>0–100.</summary>
    public int Volume { get; set; } = 50;
    /// <summary>The theme whose sounds play where nothing else is chosen.</summary>
    public string Theme { get; set; } = "norton";
    /// <summary>Per event name, the sound chosen instead of the theme's; "" is none.</summary>
    public Dictionary<string, string> Chosen { get; set; } = new();
    /// <summary>The events (by name) that stay silent. A group notice or a friend's sign-in is news to no one.</summary>
    public HashSet<string> Off { get; set; } =
        [nameof(SoundEvent.GroupNotice), nameof(SoundEvent.FriendOnline), nameof(SoundEvent.FriendOffline)];

    public bool IsOn(SoundEvent e) => !Off.Contains(e.ToString());

    public void SetOn(SoundEvent e, bool on)
    {
        if (on) Off.Remove(e.ToString()); else Off.Add(e.ToString());
    }

    /// <summary>A copy to edit, leaving this one as it is.</summary>
    public SoundSettings Copy() => new()
    {
        On = On, Volume = Volume, Theme = Theme, Chosen = new(Chosen), Off = new(Off),
    };
}
