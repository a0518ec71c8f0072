/*
 * Keeps a virtual "Blocked" folder whose items Set rebuilds from a mute list. Each entry becomes a
 * BlockedTag, and a by-name entry that SlSession maps to a group becomes a group-chat tag. Tags
 * are ordered with group chats after the others, and by label within each part. Each tag is then
 * wrapped in an InvItem whose Tag holds it, so TagOf can get it back from the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;
using FenraLin.UI;

namespace FenraLin.Model;

/// Blocked avatars, objects and groups, and which chats are muted.
internal sealed class BlockedSpace
{
    public InvFolder Folder { get; }

    public BlockedSpace(UUID agent)
    {
        // Mixing the agent id with 107 gives the folder the same id for the same agent each time.
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 107),
            ParentId = UUID.Zero,
            Name = "Blocked",
            PreferredType = "virtual",
            IsVirtual = true,
        };
    }

    public static BlockedTag? TagOf(InvEntry e) => e.Tag as BlockedTag;

    /// Rebuild from the viewer's mute list.
    public void Set(IEnumerable<MuteEntry> entries, Func<UUID, string> groupName)
    {
        Folder.Items.Clear();
        foreach (var t in entries.Select(m =>
        {
            // A muted group chat is a by-name entry whose name tells which group it is.
            if (m.Type == MuteType.ByName
                && SlSession.GroupOfMuteName(m.Name) is { } gid)
                return new BlockedTag(m.ID, m.Name, m.Type,
                    "Group chat: " + (groupName(gid) ?? gid.ToString()),
                    ChatOf: gid);
            // An entry with an empty name is labelled with its id instead.
            return new BlockedTag(m.ID, m.Name, m.Type,
                m.Name.Length > 0 ? m.Name : m.ID.ToString());
        })
            .OrderBy(t => t.ChatOf != null).ThenBy(t => t.Label, StringComparer.OrdinalIgnoreCase))
        {
            var kind = t.ChatOf != null ? "Group chat"
                : t.Type == MuteType.Resident ? "Avatar" : t.Type == MuteType.Object ? "Object"
                : t.Type == MuteType.Group ? "Group" : t.Type == MuteType.ByName ? "By name" : "Other";
            // A chat mixes its group id with 109, and any other entry mixes its own id with 108.
            // An entry with a zero id mixes the folder id with a hash of its name, so such entries
            // still get ids of their own.
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(t.ChatOf ?? (t.Id != UUID.Zero ? t.Id : Folder.Id),
                    t.ChatOf != null ? (byte)109 : (byte)108,
                    t.ChatOf == null && t.Id == UUID.Zero ? StableHash(t.Name) : 0),
                ParentId = Folder.Id,
                Name = t.Label,
                Type = kind,
                Desc = t.ChatOf != null ? "its chat is muted (logged, never shown), here and in Firestorm · F8: unmute"
                    : t.Type == MuteType.ByName ? "objects with this name · F8: unblock" : "F8: unblock",
                IsVirtual = true,
                Tag = t,
            });
        }
        // For example, three entries give "Blocked (3)".
        Folder.Name = Folder.Items.Count > 0 ? "Blocked (" + Folder.Items.Count + ")" : "Blocked";
        People.Rename(Folder);
    }

    /// <summary>
    /// Lowercases first, so names that differ only in case hash alike; "ab" gives 17*31+97=624,
    /// then 624*31+98=19442.
    /// </summary>
    private static int StableHash(string s)
    {
        int h = 17;
        foreach (var c in s.ToLowerInvariant()) h = h * 31 + c;
        return h;
    }
}
