// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Profiles and picks: read from the world, and the avatar's own written back to it.</summary>
public partial class AvatarManager
{
    public event EventHandler<AvatarPropertiesReplyEventArgs>? AvatarPropertiesReply;
    public event EventHandler<AvatarGroupsReplyEventArgs>? AvatarGroupsReply;
    public event EventHandler<AvatarInterestsReplyEventArgs>? AvatarInterestsReply;
    public event EventHandler<AvatarPicksReplyEventArgs>? AvatarPicksReply;
    public event EventHandler<PickInfoReplyEventArgs>? PickInfoReply;

    /// <summary>Someone's profile: the properties, their groups shown in profiles, and their interests.</summary>
    public void RequestAvatarProperties(UUID avatarid)
    {
        var world = World.Current;
        Avatar.AvatarProperties props;
        Avatar.Interests interests;
        var groups = new List<AvatarGroup>();
        lock (world.Gate)
        {
            // An unknown avatar gets no reply event at all here, and a known one is answered at
            // once from the in-memory world. The library instead sends a request to the simulator,
            // and the events fire only when the grid answers.
            if (world.Resident(avatarid) is not { } r) return;
            // CharterMember is always "Resident" here. ProfileURL, MaturePublish, Identified,
            // Transacted and Online keep their default values. The library fills all of these from
            // the grid's reply.
            props = new Avatar.AvatarProperties
            {
                AboutText = r.About, FirstLifeText = r.FirstLife, BornOn = r.Born, Partner = r.Partner, ProfileImage = r.Image,
                FirstLifeImage = r.FirstLifeImage, AllowPublish = r.InSearch, CharterMember = "Resident",
            };
            interests = new Avatar.Interests
            {
                WantToMask = r.WantTo, WantToText = r.WantToText, SkillsMask = r.Skills, SkillsText = r.SkillsText, LanguagesText = r.Languages,
            };
            // GroupPowers and GroupInsigniaID keep their default values in this stub, whereas the
            // library takes them from the grid's reply.
            foreach (var m in r.Groups.Where(m => m.ListInProfile))
                if (world.Group(m.Id) is { } g)
                    groups.Add(new AvatarGroup
                    {
                        GroupID = g.Id, GroupName = g.Name, GroupTitle = g.Roles.FirstOrDefault(x => x.Id == m.Role)?.Title ?? "",
                        AcceptNotices = m.AcceptNotices, ListInProfile = true,
                    });
        }
        World.Raise(Client, () =>
        {
            AvatarPropertiesReply?.Invoke(this, new AvatarPropertiesReplyEventArgs(avatarid, props));
            AvatarGroupsReply?.Invoke(this, new AvatarGroupsReplyEventArgs(avatarid, groups));
            AvatarInterestsReply?.Invoke(this, new AvatarInterestsReplyEventArgs(avatarid, interests));
        });
    }

    /// <summary>Someone's picks: id and name.</summary>
    public void RequestAvatarPicks(UUID avatarid)
    {
        var world = World.Current;
        Dictionary<UUID, string> picks;
        lock (world.Gate)
        {
            if (world.Resident(avatarid) is not { } r) return;
            picks = r.Picks.ToDictionary(p => p.Id, p => p.Name);
        }
        World.Raise(Client, () => AvatarPicksReply?.Invoke(this, new AvatarPicksReplyEventArgs(avatarid, picks)));
    }

    /// <summary>One pick in full, with where it is.</summary>
    public void RequestPickInfo(UUID avatarid, UUID pickid)
    {
        var world = World.Current;
        ProfilePick pick;
        lock (world.Gate)
        {
            if (world.Resident(avatarid)?.Picks.FirstOrDefault(p => p.Id == pickid) is not { } p) return;
            var region = world.Region(p.Region);
            pick = new ProfilePick
            {
                PickID = p.Id, CreatorID = avatarid, Name = p.Name, Desc = p.Desc, SimName = p.Region, OriginalName = p.Name,
                ParcelID = region?.ParcelAt(new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]))?.Id ?? UUID.Zero, TopPick = p.TopPick,
                SnapshotID = p.Snapshot, Enabled = true, User = world.Resident(avatarid)?.Name ?? "",
                PosGlobal = new Vector3d((region?.X ?? 0) * 256.0 + p.Pos[0], (region?.Y ?? 0) * 256.0 + p.Pos[1], p.Pos[2]),
            };
        }
        World.Raise(Client, () => PickInfoReply?.Invoke(this, new PickInfoReplyEventArgs(pickid, pick)));
    }
}

public partial class AgentManager
{
    /// <summary>Where the avatar stands on the grid: the region's corner plus the position in it.</summary>
    public Vector3d GlobalPosition => Client.Network.Region is { } r
        ? new Vector3d(r.X * 256.0 + SimPosition.X, r.Y * 256.0 + SimPosition.Y, SimPosition.Z) : new Vector3d(SimPosition.X, SimPosition.Y, SimPosition.Z);

    /// <summary>Make where the avatar stands its home: on its own parcel, or one whose flags allow it.</summary>
    public void SetHome()
    {
        if (Client.Network.Me is not { } me || Client.Network.Region is not { } r) return;
        var p = SimPosition;
        bool allowed;
        lock (World.Current.Gate)
        {
            allowed = r.ParcelAt(p) is not { } parcel || parcel.Owner == me.Id || ((ParcelFlags)parcel.Flags & ParcelFlags.AllowLandmark) != 0;
            if (allowed) me.Home = new WLocation { Region = r.Name, Pos = [p.X, p.Y, p.Z] };
        }
        var e = allowed ? new AlertMessageEventArgs("Home position set.", "HomePositionSet", null)
            : new AlertMessageEventArgs("You can only set your home on your own land, or where the land allows it.", "CouldNotSetHome", null);
        World.Raise(Client, () => AlertMessage?.Invoke(this, e));
    }

    /// <summary>
    /// Only the about texts, the two images and AllowPublish are stored here. ProfileURL and
    /// MaturePublish are ignored, whereas the library sends them to the grid along with the rest.
    /// </summary>
    public void UpdateProfile(Avatar.AvatarProperties profile)
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate)
        {
            me.About = profile.AboutText ?? ""; me.FirstLife = profile.FirstLifeText ?? ""; me.Image = profile.ProfileImage;
            me.FirstLifeImage = profile.FirstLifeImage; me.InSearch = profile.AllowPublish;
        }
    }

    public void UpdateInterests(Avatar.Interests interests)
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate)
        {
            me.WantTo = interests.WantToMask; me.WantToText = interests.WantToText ?? ""; me.Skills = interests.SkillsMask;
            me.SkillsText = interests.SkillsText ?? ""; me.Languages = interests.LanguagesText ?? "";
        }
    }

    /// <summary>Create or change a pick; a new one is of the region at that grid position.</summary>
    public void PickInfoUpdate(UUID pickID, bool topPick, UUID parcelID, string name, Vector3d globalPosition, UUID textureID, string description)
    {
        // The parcelID argument is ignored here, and RequestPickInfo works out the parcel again
        // from the stored position. The library passes parcelID on to the grid in its update.
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        lock (world.Gate)
        {
            var region = world.Regions.FirstOrDefault(r => (uint)(globalPosition.X / 256) == r.X && (uint)(globalPosition.Y / 256) == r.Y);
            var pick = me.Picks.FirstOrDefault(p => p.Id == pickID);
            if (pick is null) me.Picks.Add(pick = new WPick { Id = pickID });
            pick.Name = name; pick.Desc = description; pick.TopPick = topPick; pick.Snapshot = textureID;
            pick.Region = region?.Name ?? pick.Region;
            pick.Pos = [(float)(globalPosition.X % 256), (float)(globalPosition.Y % 256), (float)globalPosition.Z];
        }
    }

    public void PickDelete(UUID pickID)
    {
        if (Client.Network.Me is { } me) lock (World.Current.Gate) me.Picks.RemoveAll(p => p.Id == pickID);
    }

    /// <summary>Block someone (or an object's name); the mute list is sent again.</summary>
    public void UpdateMuteListEntry(MuteType type, UUID id, string name)
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate)
        {
            me.Mutes.RemoveAll(m => m.Id == id && m.Name == name);
            me.Mutes.Add(new WMute { Id = id, Name = name, Type = type.ToString() });
        }
        RequestMuteList();
    }

    public void RemoveMuteListEntry(UUID id, string name)
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate) me.Mutes.RemoveAll(m => m.Id == id && (m.Name == name || id != UUID.Zero));
        RequestMuteList();
    }
}

public partial class Avatar
{
    /// <summary>The profile's text and pictures.</summary>
    public struct AvatarProperties
    {
        public UUID ProfileImage;
        public UUID FirstLifeImage;
        public UUID Partner;
        public string AboutText;
        public string FirstLifeText;
        public string BornOn;
        public string CharterMember;
        public string ProfileURL;
        public bool AllowPublish;
        public bool MaturePublish;
        public bool Identified;
        public bool Transacted;
        public bool Online;
    }

    /// <summary>What the avatar wants to do, its skills and languages.</summary>
    public struct Interests
    {
        public uint WantToMask;
        public string WantToText;
        public uint SkillsMask;
        public string SkillsText;
        public string LanguagesText;
    }
}

/// <summary>A group as it shows in someone's profile.</summary>
public struct AvatarGroup
{
    public bool AcceptNotices;
    public GroupPowers GroupPowers;
    public UUID GroupID;
    public string GroupName;
    public string GroupTitle;
    public UUID GroupInsigniaID;
    public bool ListInProfile;
}

/// <summary>A pick in full.</summary>
public struct ProfilePick
{
    public UUID PickID;
    public UUID CreatorID;
    public bool TopPick;
    public UUID ParcelID;
    public string Name;
    public string Desc;
    public UUID SnapshotID;
    public string User;
    public string OriginalName;
    public string SimName;
    public Vector3d PosGlobal;
    public int SortOrder;
    public bool Enabled;
}

public class AvatarPropertiesReplyEventArgs(UUID avatarID, Avatar.AvatarProperties properties) : EventArgs
{
    public UUID AvatarID { get; } = avatarID;
    public Avatar.AvatarProperties Properties { get; } = properties;
}

public class AvatarGroupsReplyEventArgs(UUID avatarID, List<AvatarGroup> groups) : EventArgs
{
    public UUID AvatarID { get; } = avatarID;
    public List<AvatarGroup> Groups { get; } = groups;
}

public class AvatarInterestsReplyEventArgs(UUID avatarID, Avatar.Interests interests) : EventArgs
{
    public UUID AvatarID { get; } = avatarID;
    public Avatar.Interests Interests { get; } = interests;
}

public class AvatarPicksReplyEventArgs(UUID avatarid, Dictionary<UUID, string> picks) : EventArgs
{
    public UUID AvatarID { get; } = avatarid;
    public Dictionary<UUID, string> Picks { get; } = picks;
}

public class PickInfoReplyEventArgs(UUID pickid, ProfilePick pick) : EventArgs
{
    public UUID PickID { get; } = pickid;
    public ProfilePick Pick { get; } = pick;
}
