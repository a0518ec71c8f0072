using System;
using System.Collections.Generic;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>
/// The Outbox: messages you wrote while offline. They go out at your
/// next login — see <see cref="Outbox"/>.
/// 
/// It lists each message, and does little else:
///   F3   read it
///   F4   change its text
///   F8   cancel it before it is sent
/// </summary>
internal sealed class OutboxSpace
{
    private readonly UUID _agent;

    public InvFolder Folder { get; }

    public OutboxSpace(UUID agent)
    {
        _agent = agent;
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 11, 0),
            ParentId = UUID.Zero,
            Name = "Outbox",
            PreferredType = "virtual",
            IsVirtual = true
        };
        Rebuild();
    }

    /// <summary>
    /// Read anew on every access, so Count always reflects the stored Outbox, not the last Rebuild.
    /// </summary>
    public List<OutgoingIm> Waiting => Outbox.Of(_agent);
    public int Count => Waiting.Count;

    /// <summary>The message an entry in the Outbox stands for, if it is one of them.</summary>
    public static OutgoingIm? ImOf(InvEntry e) => e.Tag as OutgoingIm;

    public void Add(UUID to, string toName, string text)
    {
        Outbox.Add(_agent, to, toName, text);
        Rebuild();
    }

    public void Edit(OutgoingIm im, string text)
    {
        Outbox.Edit(_agent, im, text);
        Rebuild();
    }

    public void Remove(IEnumerable<OutgoingIm> ims)
    {
        Outbox.Remove(_agent, ims);
        Rebuild();
    }

    /// <summary>Re‑reads the Outbox into the folder's lines.</summary>
    public void Rebuild()
    {
        var all = Waiting;
        Folder.Items.Clear();
        int n = 0;
        foreach (var im in all)
        {
            // Line breaks become spaces and text over 60 characters is cut with "…", so each
            // message fits on one line in the listing.
            var text = im.Text.ReplaceLineEndings(" ");
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(Folder.Id, 12, n++),
                ParentId = Folder.Id,
                Name = $"To {im.ToName}: {(text.Length > 60 ? text[..60] + "…" : text)}",
                Type = "IM",
                Desc = "sent at your next login · F3 reads, F4 edits, F8 cancels",
                CreatedAt = (int)new DateTimeOffset(im.Written).ToUnixTimeSeconds(),
                IsVirtual = true,
                Tag = im
            });
        }
        // The count in the name lets the folder show how many messages are waiting without opening
        // it.
        Folder.Name = all.Count > 0 ? $"Outbox ({all.Count})" : "Outbox";
    }
}
