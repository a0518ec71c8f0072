using System.Collections.Generic;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// <summary>
/// What the avatar has on, as a panel: body parts, clothing by layer, attachments and HUDs by point,
/// with the RLV lock on each (from <see cref="Worn.Lines"/>). F6 on layered clothing changes its
/// order, F8 takes things off.
/// </summary>
internal sealed class WearingSpace
{
    public InvFolder Folder { get; }

    public WearingSpace(UUID agent)
    {
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 130), ParentId = UUID.Zero,
            Name = "Wearing", PreferredType = "virtual", IsVirtual = true,
        };
    }

    public static WornTag? TagOf(InvEntry? e) => e?.Tag as WornTag;

    /// <summary>Rebuilds from the model and, while online, what the session says is attached.</summary>
    public void Set(InventoryModel model, SlSession? session)
    {
        Folder.Items.Clear();
        int i = 0;
        foreach (var t in Worn.Lines(model, session!))
        {
            var parts = new List<string> { t.Where };
            if (t.Locked) parts.Add("locked by RLV");
            if (t.Note.Length > 0) parts.Add(t.Note);
            // A temporary attachment has no item, so its object key keeps the id apart.
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(t.Item?.Id ?? t.Key, 131, i++), ParentId = Folder.Id,
                Name = t.Item?.Name ?? "(temporary attachment)",
                Type = t.Kind, Desc = string.Join(" · ", parts),
                IsVirtual = true, Tag = t,
            });
        }
        Folder.Name = Folder.Items.Count > 0 ? $"Wearing ({Folder.Items.Count})" : "Wearing";
    }
}
