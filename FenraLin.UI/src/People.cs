using System.Runtime.CompilerServices;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI
{
    /// <summary>
    /// The people behind rows: friends, set members, grid search hits, group
    /// members and blocked residents.
    /// </summary>
    internal static class People
    {
        /// <summary>The agent in a search result, a friend, a group member, or a block-list entry.</summary>
        public static (UUID Id, string Name)? Of(InvEntry e) => e.Tag switch
        {
            FriendTag f => (f.Id, f.Name),
            SetMember m => (m.Person.Id, m.Person.Name),
            GridHitTag { Hit: { Kind: DirKind.People } h } => (h.Id, h.Name),
            GroupPart { Kind: GroupPartKind.Member, Data: (GroupMember m, string name) } => (m.ID, name),
            BlockedTag { Type: LibreMetaverse.MuteType.Resident, ChatOf: null } b
                when b.Id != UUID.Zero => (b.Id, b.Name),
            _ => null,
        };

        /// <summary>The people among these rows.</summary>
        public static List<(UUID Id, string Name)> In(IEnumerable<InvEntry> entries) =>
            [.. entries.Select(Of).Where(p => p.HasValue).Select(p => p!.Value)];

        /// <summary>The person's display name for a profile, or null if the row is no one's.</summary>
        public static string? NameOf(InvEntry e)
        {
            // An offer shows its own title.
            if (e.Tag is Offer o) return o.Title;
            // A row that isn't a person, or one whose name is empty, gets null, so its name is
            // left as it is.
            var p = Of(e);
            // The shown name goes through SlSession.ShowName, keyed by the person's id as well as
            // the stored name.
            return p is { Name.Length: > 0 } p2 ? SlSession.ShowName(p2.Id, p2.Name) : null;
        }

        /// <summary>Renames the rows to the names their people show.</summary>
        public static bool Rename(InvFolder folder)
        {
            var any = false;
            foreach (var it in folder.Items)
            {
                // Only rows whose name actually changes are counted, so the result is true only if
                // something was renamed.
                if (NameOf(it) is { } n && n != it.Name) { it.Name = n; any = true; }
            }
            // Subfolders are walked depth first; a change anywhere below makes the whole call
            // return true.
            foreach (var f in folder.Folders) any |= Rename(f);
            return any;
        }
    }
}
