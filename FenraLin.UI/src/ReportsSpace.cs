using System;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>
/// The Favorites tab's Reports folder: one item per report in the
/// catalog. F3 reads a report, Enter lists it.
/// </summary>
sealed class ReportsSpace
{
    public InvFolder Folder { get; }

    public ReportsSpace(LibreMetaverse.UUID agent)
    {
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 62, 0), ParentId = LibreMetaverse.UUID.Zero,
            Name = "Reports", PreferredType = "virtual", IsVirtual = true
        };
        int i = 0;
        foreach (var (kind, name, desc) in Reports.Catalog)
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(Folder.Id, 63, i++), ParentId = Folder.Id,
                Name = name, Type = "Report", Desc = desc + " · F3 reads, Enter lists",
                IsVirtual = true, Tag = kind
            });
    }

    public static ReportKind? KindOf(InvEntry e) => e.Tag is ReportKind k ? k : null;
}
