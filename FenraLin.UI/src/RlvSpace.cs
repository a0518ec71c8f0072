using System;
using System.Collections.Generic;
using System.Linq;
using FenraLin.Model;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// <summary>
/// The Favorites tab's RLV folder: the requesters currently holding
/// behaviours on this agent, one item per requester with its rules as
/// the description.
/// </summary>
sealed class RlvSpace
{
    public InvFolder Folder { get; }

    public RlvSpace(LibreMetaverse.UUID agent)
    {
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 122, 0), ParentId = LibreMetaverse.UUID.Zero,
            Name = "RLV", PreferredType = "virtual", IsVirtual = true
        };
    }

    public static RlvSource SourceOf(InvEntry e) => e.Tag as RlvSource;

    /// Replaces the contents with the given requesters, alphabetical by
    /// name; the folder name shows the total number of rules.
    public void Set(IEnumerable<RlvSource> sources)
    {
        // Items are rebuilt on each call, so ids follow the order within this call.
        Folder.Items.Clear();
        int i = 0, rules = 0;
        foreach (var src in sources.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            rules += src.Rules.Count;
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(src.Id, 123, i++), ParentId = Folder.Id,
                Name = src.Name.Length > 0 ? src.Name : src.Id.ToString()[..8],
                Type = "RLV", IsVirtual = true, Tag = src,
                Desc = string.Join(", ", src.Rules.Take(12)) +
                       (src.Rules.Count > 12 ? $", … ({src.Rules.Count})" : "")
            });
        }
        // The count totals rules over all requesters; with none the name stays plain "RLV".
        Folder.Name = rules > 0 ? $"RLV ({rules})" : "RLV";
    }
}
