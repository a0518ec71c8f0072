using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// The operation that undoes a finished one, rebuilt from a journal's record.
/// </summary>
public static class Undo
{
    /// <summary>The inverse operation, or the reason there isn't one.</summary>
    public static (InvOp? Op, string Why) Inverse(InvOp done, InventoryModel model)
    {
        // A null result falls through to the message switch below, which explains why this kind of
        // operation has no inverse.
        InvOp? op = done switch
        {
            UpdateItemOp u => Item(u),
            RenameFolderOp r when r.OldName.Length > 0 && r.NewName.Length > 0
                => new RenameFolderOp { Target = r.Target, TargetName = r.NewName, OldName = r.NewName,
                                        NewName = r.OldName },
            MoveOp m => model.FindFolder(m.OldParentId) is not null
                ? new MoveOp
                {
                    Target = m.Target, TargetName = m.TargetName, IsFolder = m.IsFolder,
                    OldParent = m.NewParent, NewParent = m.OldParent, NewParentName = model.PathOf(model.FindFolder(m.OldParentId)!),
                }
                : null,
            // A created folder is undone by moving it to the trash.
            CreateFolderOp c when model.Trash is { } trash && model.FindFolder(c.TargetId) is not null
                => new MoveOp { Target = c.Target, TargetName = c.Name, IsFolder = true,
                                OldParent = c.Parent, NewParent = trash.Id.ToString(),
                                NewParentName = "Trash", ToTrash = true },
            UpdateNotecardOp n => Notecard(n, model),
            // What a creation or a link made is moved to the trash.
            CreateItemOp c => ToTrash(c.MadeId, c.Name, model),
            LinkOp l => ToTrash(l.MadeId, l.TargetName + " (link)", model),
            _ => null,
        };
        if (op is not null)
        {
            // Ties the undo to its journal entry, so UndoneIds can hide that entry once the undo
            // is queued or done.
            op.UndoOf = done.Id;
            return (op, "");
        }
        return (null, done switch
        {
            MoveOp => "the folder it came from no longer exists",
            CreateFolderOp => "the folder no longer exists",
            UpdateNotecardOp { IsScript: true } => "the old source wasn't kept (it is for script edits saved in 0.9.26 and later)",
            UpdateNotecardOp => "the old text wasn't kept (it's kept once you've opened the notecard)",
            CopyOp => "copies aren't undone automatically: delete the copy with F8",
            CreateItemOp => "the new item no longer exists",
            LinkOp => "the link no longer exists",
            GiveOp => "a give can't be taken back: give it back from the other avatar",
            _ => "this kind of change can't be undone",
        });
    }

    private static MoveOp? ToTrash(UUID made, string name, InventoryModel model)
    {
        if (model.Trash is not { } trash || !model.Items.TryGetValue(made, out var item))
            return null;
        // Already inside the trash.
        if (model.SystemAncestor(item, new[] { "trash" }) is not null) return null;
        return new MoveOp
        {
            Target = made.ToString(), TargetName = name, OldParent = item.ParentId.ToString(),
            NewParent = trash.Id.ToString(), NewParentName = "Trash", ToTrash = true,
        };
    }

    /// <summary>The setting one way becomes the setting back the other way, for the fields
    /// the operation changed.</summary>
    private static UpdateItemOp? Item(UpdateItemOp u)
    {
        // Only fields that record both their old and new value are reversed. If none do, IsEmpty
        // is true and there is no inverse.
        var back = new UpdateItemOp { Target = u.Target, TargetName = u.NewName ?? u.TargetName };
        if (u.NewName is not null && u.OldName is not null) { back.OldName = u.NewName; back.NewName = u.OldName; }
        if (u.NewDesc is not null && u.OldDesc is not null) { back.OldDesc = u.NewDesc; back.NewDesc = u.OldDesc; }
        if (u.NewNext is not null && u.OldNext is not null) { back.OldNext = u.NewNext; back.NewNext = u.OldNext; }
        if (u.NewEveryone is not null && u.OldEveryone is not null)
        { back.OldEveryone = u.NewEveryone; back.NewEveryone = u.OldEveryone; }
        return back.IsEmpty ? null : back;
    }

    /// <summary>Stores the old text again over the current asset: null when the old text
    /// isn't known or there is no asset to replace.</summary>
    private static UpdateNotecardOp? Notecard(UpdateNotecardOp n, InventoryModel model)
    {
        // The old text comes from the operation itself or from the text cache by the old asset id.
        // Without either there is no inverse.
        var text = n.OldText ?? Data.TextCache.Get(n.OldAssetId);
        if (text is null) return null;
        // The asset being replaced is the one the edit produced, or else the item's current asset.
        var old = n.NewAsset.Length > 0 ? n.NewAsset
                : model.Items.TryGetValue(n.TargetId, out var item) ? item.AssetId.ToString() : "";
        return old.Length != 0
            ? new UpdateNotecardOp
            {
                Target = n.Target, TargetName = n.TargetName, OldAsset = old,
                NewText = text, Kind = n.Kind, Mono = n.OldMono ?? n.Mono,
                // For a script, the source being replaced is kept as the old text.
                OldText = n.IsScript ? n.NewText : null, OldMono = n.IsScript ? n.Mono : null,
            }
            : null;
    }
}
