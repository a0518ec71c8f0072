using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// One pending inventory edit.
/// <see cref="Target"/> and the folder ids inside are UUID strings - the
/// persisted form.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "op")]
[JsonDerivedType(typeof(UpdateItemOp), "update_item")]
[JsonDerivedType(typeof(RenameFolderOp), "rename_folder")]
[JsonDerivedType(typeof(CreateFolderOp), "create_folder")]
[JsonDerivedType(typeof(MoveOp), "move")]
[JsonDerivedType(typeof(CopyOp), "copy")]
[JsonDerivedType(typeof(UpdateNotecardOp), "update_notecard")]
[JsonDerivedType(typeof(GiveOp), "give")]
[JsonDerivedType(typeof(CreateItemOp), "create_item")]
[JsonDerivedType(typeof(LinkOp), "link")]
public abstract class InvOp
{
    /// <summary>Assigned in the initializer; a deserialised op keeps its stored id.</summary>
    public string Id     { get; set; } = Guid.NewGuid().ToString("N");
    public string Target { get; set; } = "";
    public string TargetName { get; set; } = "";
    public OpStatus Status { get; set; }
    public string Message { get; set; } = "";
    /// <summary>The name the target will have once the op is applied, if the op sets one.</summary>
    public virtual string? PendingName => null;
    public DateTime Created { get; set; } = DateTime.Now;
    public bool Force { get; set; }
    public string? UndoOf { get; set; }
    public string? By { get; set; }

    [JsonIgnore]
    public UUID TargetId => UUID.TryParse(Target, out UUID id) ? id : UUID.Zero;

    [JsonIgnore]
    public bool IsOpen => Status is OpStatus.Pending or OpStatus.Conflict;

    /// <summary>
    /// One-line summary for queries and messages, e.g.
    /// "Gun Flare Set: rename to "Gun Flare""
    /// </summary>
    public abstract string Describe();

    public abstract (OpCheck, string) Check(InventoryModel truth);

    public abstract OSDMap BuildPatch(InventoryModel truth);
}

/// <summary>
/// Rename and/or re-describe an item, and/or change its next-owner or
/// "anyone can copy" permission bits. Any subset may be set.
///
/// Each field carries the pre-edit value it was made against, so
/// <see cref="Check"/> can tell "someone else already changed it" from
/// "it's already your value".
/// </summary>
public sealed class UpdateItemOp : InvOp
{
    /// <summary>The permission bits this op may change.</summary>
    public const uint NextBits     = 0xE000;
    public const uint EveryoneBits = 0x8000;

    public string? OldName { get; set; } public string? NewName { get; set; }
    public string? OldDesc { get; set; } public string? NewDesc { get; set; }
    public uint? OldNext    { get; set; } public uint? NewNext    { get; set; }
    public uint? OldEveryone { get; set; } public uint? NewEveryone { get; set; }

    [JsonIgnore]
    public bool IsEmpty => NewName is null && NewDesc is null
        && NewNext is null && NewEveryone is null;
    public override string? PendingName => NewName;

    public override string Describe()
    {
        var parts = new List<string>();
        if (NewName is not null) parts.Add($"rename to \"{NewName}\"");
        if (NewDesc is not null) parts.Add("new description");
        if (NewNext is { } n) parts.Add(
            $"next owner {Perm.Format(OldNext ?? 0)} → {Perm.Format(n)}");
        if (NewEveryone is { } e) parts.Add(e != 0 ? "anyone can copy" : "anyone can't copy");
        return $"{TargetName}: {string.Join(", ", parts)}";
    }

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        if (!truth.Items.TryGetValue(TargetId, out InvItem? it))
            return (OpCheck.Gone, "the item no longer exists");

        int todo = 0;
        var conflicts = new List<string>();

        Field(NewName, OldName, it.Name, "name", ref todo, conflicts);
        Field(NewDesc, OldDesc, it.Desc, "description", ref todo, conflicts);
        // The current mask is cut to NextBits before comparing, so bits outside the mask never
        // make a conflict.
        Mask(NewNext, OldNext, it.NextOwnerMask & NextBits, "next-owner permissions",
            ref todo, conflicts);
        Mask(NewEveryone, OldEveryone, it.EveryoneMask & EveryoneBits,
            "\"anyone can copy\"", ref todo, conflicts);

        if (conflicts.Count > 0) return (OpCheck.Conflict, string.Join("; ", conflicts));
        // Conflicts win over pending work: one changed field blocks the whole op even if others
        // are ready.
        if (todo == 0)         return (OpCheck.AlreadyDone, "already like this");
        return (OpCheck.Ready, "");
    }

    private void Mask<T>(T? wanted, T? old, T current,
        string what, ref int todo, List<string> conflicts) where T : struct, IEquatable<T>
    {
        // A field with no wanted value is not part of the op and is skipped.
        if (wanted is not { } want) return;
        if (current.Equals(want)) return;
        // A missing old value counts as a conflict unless forced, since nothing proves the current
        // value is the one the edit was made against.
        if (!Force && (old is not { } o || !current.Equals(o)))
        {
            conflicts.Add($"{what} changed elsewhere");
            return;
        }
        todo++;
    }

    private void Field(string? wanted, string? old, string current, string what,
        ref int todo, List<string> conflicts)
    {
        if (wanted is null || current == wanted) return;
        // Force takes the current value as the baseline, so a change made elsewhere is
        // overwritten.
        if (Force || current == old) { todo++; return; }
        conflicts.Add($"{what} is now \"{current}\"");
    }

    /// <summary>
    /// Folds a newer edit of the same item into this op: the newer wanted
    /// values win, fields that end up unchanged are dropped, and the op is
    /// pending again.
    /// </summary>
    public void Merge(UpdateItemOp newer)
    {
        if (newer.NewName is not null)
        {
            // Old values stick: the earliest baseline is kept.
            OldName ??= newer.OldName;
            NewName   = newer.NewName;
        }
        if (newer.NewDesc is not null)
        {
            OldDesc ??= newer.OldDesc;
            NewDesc   = newer.NewDesc;
        }
        if (newer.NewNext is not null)
        {
            OldNext ??= newer.OldNext;
            NewNext   = newer.NewNext;
        }
        if (newer.NewEveryone is not null)
        {
            OldEveryone ??= newer.OldEveryone;
            NewEveryone   = newer.NewEveryone;
        }
        // An edit that ends up back at the baseline is dropped entirely; afterwards IsEmpty may be
        // true.
        if (NewName == OldName) (OldName, NewName) = (null, null);
        if (NewDesc == OldDesc) (OldDesc, NewDesc) = (null, null);
        if (NewNext == OldNext) (OldNext, NewNext) = (null, null);
        if (NewEveryone == OldEveryone) (OldEveryone, NewEveryone) = (null, null);

        Status  = OpStatus.Pending;
        // Force and the message are cleared so the merged op is checked again from scratch.
        Force   = false;
        Message = "";
    }

    public override OSDMap BuildPatch(InventoryModel truth)
    {
        // The indexer throws if the item is gone; call this only after Check returned Ready.
        InvItem it = truth.Items[TargetId];
        var patch = new OSDMap();

        // Fields that already match are left out of the patch, so a forced op sends only real
        // changes.
        if (NewName is not null && it.Name != NewName)
            patch["name"] = OSD.FromString(NewName);
        if (NewDesc is not null && it.Desc != NewDesc)
            patch["desc"] = OSD.FromString(NewDesc);
        // Only the edited bits change; the rest of each mask goes back
        // unchanged so the full permission set is always sent.
        if (NewNext is not null || NewEveryone is not null)
        {
            // The new bits are ORed in after the old ones are cleared; a wanted value with bits
            // outside NextBits would set those too.
            uint next = NewNext is { } nn
                ? (it.NextOwnerMask & ~NextBits) | nn : it.NextOwnerMask;
            uint ev = NewEveryone is { } ee
                ? (it.EveryoneMask & ~EveryoneBits) | ee : it.EveryoneMask;
            patch["permissions"] = new OSDMap
            {
                ["creator_id"]      = OSD.FromUUID(it.CreatorId),
                ["owner_id"]        = OSD.FromUUID(truth.AgentId),
                ["last_owner_id"]   = OSD.FromUUID(it.LastOwnerId),
                ["group_id"]        = OSD.FromUUID(it.GroupId),
                ["is_owner_group"]  = OSD.FromBoolean(it.GroupOwned),
                ["base_mask"]       = OSD.FromInteger((int)it.BaseMask),
                ["owner_mask"]      = OSD.FromInteger((int)it.OwnerMask),
                ["group_mask"]      = OSD.FromInteger((int)it.GroupMask),
                ["everyone_mask"]   = OSD.FromInteger((int)ev),
                ["next_owner_mask"] = OSD.FromInteger((int)next)
            };
        }
        return patch;
    }
}

/// <summary>
/// Rename one folder. The patch carries only the new name.
/// </summary>
public sealed class RenameFolderOp : InvOp
{
    public string OldName { get; set; } = "";
    public string NewName { get; set; } = "";
    public override string? PendingName => NewName;

    public override string Describe() => $"{OldName}/: rename folder to \"{NewName}\"";

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        if (!truth.Folders.TryGetValue(TargetId, out InvFolder? f))
            return (OpCheck.Gone, "the folder no longer exists");
        // Matching the new name counts as done even when forced, so nothing is resent.
        if (f.Name == NewName) return (OpCheck.AlreadyDone, "already named that");
        if (Force || f.Name == OldName) return (OpCheck.Ready, "");
        return (OpCheck.Conflict, $"folder is now named \"{f.Name}\"");
    }

    public override OSDMap BuildPatch(InventoryModel truth) =>
        new() { ["name"] = OSD.FromString(NewName) };
}

/// <summary>
/// Create a new, empty folder inside <see cref="Parent"/>.
/// </summary>
public sealed class CreateFolderOp : InvOp
{
    public string Parent { get; set; } = "";
    public string ParentName { get; set; } = "";
    /// <summary>The folder name as typed.</summary>
    public string Name { get; set; } = "";
    [JsonIgnore]
    public UUID ParentId => UUID.TryParse(Parent, out UUID id) ? id : UUID.Zero;
    public override string? PendingName => Name;

    public override string Describe() => $"new folder \"{Name}\" in {ParentName}";

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        // TargetId is the id chosen for the new folder; once it exists, the op is done.
        if (truth.Folders.ContainsKey(TargetId))
            return (OpCheck.AlreadyDone, "already created");
        if (!truth.Folders.ContainsKey(ParentId))
            return (OpCheck.Conflict, $"the folder it goes in ({ParentName}) is gone");
        return (OpCheck.Ready, "");
    }

    public override OSDMap BuildPatch(InventoryModel truth) => new();
}

/// <summary>
/// Move an item or a folder to another folder, or to the Trash.
/// <see cref="ToTrash"/> marks a delete: it's the same move to a
/// different folder.
/// </summary>
public sealed class MoveOp : InvOp
{
    public bool IsFolder { get; set; }
    public string OldParent { get; set; } = "";   // as on disk
    public string NewParent { get; set; } = "";   // wanted
    public bool   ToTrash   { get; set; }
    public string NewParentName { get; set; } = "";
    [JsonIgnore]
    public UUID OldParentId => UUID.TryParse(OldParent, out UUID id) ? id : UUID.Zero;
    [JsonIgnore]
    public UUID NewParentId => UUID.TryParse(NewParent, out UUID id) ? id : UUID.Zero;

    public override string Describe() =>
        ToTrash ? $"{TargetName}: delete (to Trash)" : $"{TargetName}: move to {NewParentName}";

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        InvEntry? e = IsFolder
            ? truth.Folders.GetValueOrDefault(TargetId)
            : truth.Items.GetValueOrDefault(TargetId);
        if (e is null) return (OpCheck.Gone, $"the {(IsFolder ? "folder" : "item")} no longer exists");
        // Being already at the destination is checked before the destination's existence, so a
        // move whose target folder was later removed still counts as done.
        if (e.ParentId == NewParentId) return (OpCheck.AlreadyDone, "already there");
        if (!truth.Folders.ContainsKey(NewParentId))
            return (OpCheck.Conflict, $"the destination ({NewParentName}) doesn't exist");
        // Moving a folder under one of its own descendants would make a cycle; a folder under
        // itself is caught by the second test, which also applies to items whose target id equals
        // the destination.
        if (IsFolder && truth.Ancestors(truth.Folders[NewParentId]).Any(a => a.Id == TargetId)
            || NewParentId == TargetId)
            return (OpCheck.Conflict, "can't move a folder into itself");
        if (Force || e.ParentId == OldParentId)
            return (OpCheck.Ready, "");
        return (OpCheck.Conflict,
            $"it was moved elsewhere (now in {truth.PathOf(truth.Folders.GetValueOrDefault(e.ParentId) ?? e)})");
    }

    public override OSDMap BuildPatch(InventoryModel truth) => new();
}

/// <summary>
/// Copy an item (or a whole folder) to another folder. The original is
/// untouched.
/// </summary>
public sealed class CopyOp : InvOp
{
    public bool IsFolder { get; set; }
    public string Dest { get; set; } = "";
    public string DestName { get; set; } = "";
    [JsonIgnore]
    public UUID DestId => UUID.TryParse(Dest, out UUID id) ? id : UUID.Zero;

    public override string Describe() => $"{TargetName}: copy to {DestName}";

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        if (IsFolder ? !truth.Folders.ContainsKey(TargetId)
                     : !truth.Items.ContainsKey(TargetId))
            return (OpCheck.Gone, "the original no longer exists");
        if (!truth.Folders.ContainsKey(DestId))
            return (OpCheck.Conflict, $"the destination ({DestName}) doesn't exist");
        // Copyability is checked only for a single item; a folder copy does not look at the items
        // inside it.
        if (!IsFolder && !truth.Items[TargetId].CanCopy)
            return (OpCheck.Conflict, "the item is no longer copyable");
        return (OpCheck.Ready, "");
    }

    public override OSDMap BuildPatch(InventoryModel truth) => new();
}
