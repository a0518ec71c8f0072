using Avalonia.Controls;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;

namespace FenraLin.UI;

internal sealed class InfoDialog : NcDialog
{
    /// What the entry's grid id stands for, and the id; ("", UUID.Zero) when it has none.
    private static (string Kind, UUID Id) GridId(InvEntry e)
    {
        // Order matters: the BlockedTag case with ChatOf must come before the general BlockedTag
        // case, and the specific GroupPart kinds before the group fallback.
        switch (e.Tag)
        {
            case FriendTag f: return ("the avatar", f.Id);
            case BlockedTag { ChatOf: UUID chat }: return ("the group", chat);
            case BlockedTag b: return (b.Type == MuteType.Object ? "the object" : b.Type == MuteType.Group ? "the group" : "the avatar", b.Id);
            case GridHitTag { Hit: var h }: return (h.Kind == DirKind.Avatar ? "the avatar" : h.Kind == DirKind.Group ? "the group" : "the parcel", h.Id);
            // A member entry's data is a pair, and only its GroupMember half gives the id.
            case GroupPart g when g is { Kind: GroupPartKind.Member, Data: (GroupMember m, string) }: return ("the avatar", m.ID);
            case GroupPart g when g is { Kind: GroupPartKind.Role, Data: GroupRole r }: return ("the role", r.ID);
            case GroupPart g when g is { Kind: GroupPartKind.Notice, Data: GroupNoticesListEntry n }: return ("the notice", n.NoticeID);
            case GroupPart g: return ("the group", g.GroupId);
            // A worn entry with an inventory item reports the item id; otherwise it reports the
            // object key.
            case WornTag t when t.Item != null: return ("the inventory item", t.Item.Id);
            case WornTag t: return ("the object", t.Key);
            case RlvSource s: return ("the object", s.Id);
            // A recipient that is not a valid UUID falls through to the empty default.
            case OutgoingIm im when UUID.TryParse(im.To, out var id): return ("the avatar it's for", id);
            default: return ("", UUID.Zero);
        }
    }
}
