/*
 * Builds label and value pairs that describe an inventory entry and shows each as a wrapping line
 * of selectable text. Facts that come from the model are read while holding the model's lock. The
 * grid id taken from the entry's tag is added afterwards by GridId. Items and folders get
 * different rows, and virtual entries skip creator, permissions and inventory ids.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// <summary>Ctrl+F3: what an entry is, where, and its ids, in text that can be selected and copied.</summary>
internal sealed class InfoDialog : NcDialog
{
    /// <summary>
    /// An empty name gives the window the title "Details".
    /// </summary>
    public InfoDialog(InventoryModel model, InvEntry e) : base(e.Name.Length > 0 ? e.Name : "Details", 640)
    {
        var lines = new List<(string, string)>();
        // The path, creator and counts come from the model, so they are all read inside one lock
        // on it. Other code that locks the model is kept out meanwhile.
        lock (model)
        {
            lines.Add(("Name", e.Name));
            lines.Add(("Where", model.PathOf(e)));
            if (e is InvItem it)
            {
                lines.Add(("Type", TypeNames.Label(it.Type)));
                if (it.Desc.Length > 0) lines.Add(("Description", it.Desc));
                if (!e.IsVirtual)
                {
                    lines.Add(("Creator", model.CreatorName(it)));
                    // The made date is shown only when a creation time is set.
                    if (it.CreatedAt > 0) lines.Add(("Made", it.Created.ToString("yyyy-MM-dd HH:mm")));
                    lines.Add(("You may", Perm.Format(it.OwnerMask)));
                    lines.Add(("Next owner may", Perm.Format(it.NextOwnerMask)));
                    lines.Add(("Item id", it.Id.ToString()));
                    if (it.AssetId != UUID.Zero) lines.Add(("Asset id", it.AssetId.ToString()));
                }
            }
            else if (e is InvFolder f)
            {
                // Example: "2 folders, 7 items (40 items in all)". The bracketed total comes from
                // the model and is left out for virtual folders.
                lines.Add(("Holds", $"{f.Folders.Count} folders, {f.Items.Count} items" + (e.IsVirtual ? "" : $" ({model.CountItems(f)} items in all)")));
                if (!e.IsVirtual) lines.Add(("Folder id", f.Id.ToString()));
            }
        }
        // A virtual entry stands for something on the grid; its id is that thing's.
        var (kind, id) = GridId(e);
        // Entries whose tag yields no grid id add no row.
        if (id != UUID.Zero) lines.Add(("Id of " + kind, id.ToString()));
        foreach (var (label, value) in lines)
            Add(new SelectableTextBlock { Text = label + ": " + value, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        Ok.Content = "Close";
        // With Cancel hidden, the dialog has a single Close button.
        Cancel.IsVisible = false;
        AddButtons();
    }

    /// What the entry's grid id stands for, and the id; ("", UUID.Zero) when it has none.
    private static (string Kind, UUID Id) GridId(InvEntry e)
    {
        switch (e.Tag)
        {
            case FriendTag f: return ("the avatar", f.Id);
            // This case must stay before the general BlockedTag case, because a block that carries
            // a chat id reports that id as a group.
            case BlockedTag { ChatOf: UUID chat }: return ("the group", chat);
            case BlockedTag b: return (b.Type == MuteType.Object ? "the object" : b.Type == MuteType.Group ? "the group" : "the avatar", b.Id);
            case GridHitTag { Hit: var h }: return (h.Kind == DirKind.Avatar ? "the avatar" : h.Kind == DirKind.Group ? "the group" : "the parcel", h.Id);
            // Group parts are tested as member, role and notice in turn, and fall back to the
            // group id when the data fits none of them.
            case GroupPart g when g is { Kind: GroupPartKind.Member, Data: (GroupMember m, string) }: return ("the avatar", m.ID);
            case GroupPart g when g is { Kind: GroupPartKind.Role, Data: GroupRole r }: return ("the role", r.ID);
            case GroupPart g when g is { Kind: GroupPartKind.Notice, Data: GroupNoticesListEntry n }: return ("the notice", n.NoticeID);
            case GroupPart g: return ("the group", g.GroupId);
            case WornTag t when t.Item != null: return ("the inventory item", t.Item.Id);
            case WornTag t: return ("the object", t.Key);
            case RlvSource s: return ("the object", s.Id);
            // Only a recipient string that parses as a UUID gives an id. Any other recipient falls
            // through to the empty default.
            case OutgoingIm im when UUID.TryParse(im.To, out var id): return ("the avatar it's for", id);
            default: return ("", UUID.Zero);
        }
    }
}
