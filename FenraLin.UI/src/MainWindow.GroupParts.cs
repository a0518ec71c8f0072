/*
 * Moves marked nearby objects into the avatar's inventory, and opens the entries of a group list.
 * Taking or copying keeps only the objects the avatar has the right to take or copy. It picks a
 * target folder, asks the user to confirm, and then sends one derez request through the session.
 * Opening a group entry depends on whether the avatar is online: offline it shows what is kept
 * locally, and online it opens chat, changes the active group, shows profiles and roles, or reads
 * a notice and can take its attachment. Each path reports through SetStatus and gives focus back
 * to the active pane.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>The two-pane window. A user control's keys go to whichever pane is active;
/// F11 hands input to the window that has a viewer embedded (its own registry), and Escape
/// gives it back.</summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>
    /// Takes or copies the marked nearby objects into one inventory folder after the user confirms.
    /// Only objects the avatar may take (CanTake) or copy (CanCopy) are sent; the rest stay and
    /// are counted in the prompt.
    /// </summary>
    async Task ObjectTakeAsync(Avatar av, List<NearTag> tags, bool copy)
    {
        // Stops here when NearOnline fails; otherwise s is the session used for the details lookup
        // and the derez.
        if (!NearOnline(av, out SlSession s)) return;
        // OfType drops any tag whose Object is not a NearObject.
        var objects = tags.Select(t => t.Object).OfType<NearObject>().ToList();
        List<NearObject> takeable = objects.Where(o => copy ? o.CanCopy : o.CanTake).ToList();
        if (takeable.Count == 0)
        {
            SetStatus(copy ? "Nothing there you may copy (it takes copy permission for you)."
                           : "Nothing there you may take (yours, or one you may modify that can come to you).");
            return;
        }

        InvFolder? target = null;
        InvFolder? c = Other.CurrentFolder;
        // The other pane's current folder is the first choice. It must be a real folder, not in
        // the library, not a results view, shown for this same avatar, and not inside trash.
        if (c is { IsVirtual: false, IsLibrary: false } && !Other.InResults && _paneAvatar.GetValueOrDefault(Other) == av
            && av.Model.SystemAncestor(c, "trash") is null)
            target = c;
        // A single take with no folder yet goes back to the folder recorded in the object's facts.
        // If those facts are missing or partial, the full details are fetched first.
        if (target is null && !copy && takeable.Count == 1)
        {
            ObjectFacts? f = takeable[0].Facts;
            if (f is null || !f.Full) f = await s.ObjectDetailsAsync(takeable[0].Id);
            // The recorded folder is rejected if its id is zero, if it is not in the model, if it
            // is virtual or in the library, or if it sits under trash or inbox.
            if (f?.FolderId is { } fid && fid != UUID.Zero
                && av.Model.FindFolder(fid) is { IsVirtual: false, IsLibrary: false } inv
                && av.Model.SystemAncestor(inv, "trash", "inbox") is null)
                target = inv;
        }
        // If every earlier choice fails, the folder of type "object" is used; if that is missing
        // too, nothing is sent.
        target ??= FolderOfType(av.Model, "object");
        if (target is null) { SetStatus("Couldn't find your Objects folder."); return; }

        string what = takeable.Count == 1 ? takeable[0].Name : $"{takeable.Count} objects";
        // abouts counts takeable objects the avatar doesn't own, and shares counts marked objects
        // left behind. Example: 5 marked, 3 takeable, 1 not owned gives "3 objects", "1 aren't
        // yours" and "2 of those marked… stay".
        int abouts = takeable.Count(o => !o.YouOwn);
        int shares = objects.Count - takeable.Count;
        string text = !copy
            ? $"Take {what} into {av.Model.PathOf(target)}?\n\n{(takeable.Count == 1 ? "It leaves" : "They leave")} the land."
              + (abouts > 0 ? $" {(abouts == 1 && takeable.Count == 1 ? "It isn't yours" : $"{abouts} aren't yours")}: taking it makes it yours." : "")
            : $"Take a copy of {what} into {av.Model.PathOf(target)}?";
        if (shares > 0) text += $"\n\n{shares} of those marked can't be {(copy ? "copied" : "taken")} and stay.";
        // Cancelling keeps the marks. Confirming clears them before the request is sent.
        if (!await MessageDialog.Confirm(this, copy ? "Take a copy" : "Take", text))
        { _active.Focus(); return; }
        _active.Focus();
        _active.Marked.Clear();

        // A null report means the request went out, and any other value is shown as the reason it
        // failed.
        string report = s.DerezObjects(takeable, copy ? Derez.TakeCopy : Derez.Take, target.Id);
        SetStatus(report is null
            ? $"{(copy ? "Copied" : "Taking")} {what} into {av.Model.PathOf(target)}."
            : $"Not taken: {report}.");
    }

    /// <summary>Opens a group line: offline, what is kept about it; online, the line's action
    /// (on Enter a member gets an IM, otherwise their profile).</summary>
    async Task OpenGroupPartAsync(Avatar av, GroupPart part, bool enter)
    {
        // With no online session, only locally kept data can be shown, and any kind without kept
        // data asks the user to log in.
        if (av.Session is not { Online: true } s)
        {
            switch (part.Kind)
            {
                case GroupPartKind.Info when part.Data is Group info:
                    await new LinesDialog(info.Name, new List<(string Key, string Value)>
                    {
                        ("Your title", info.MemberTitle), ("Notices", info.AcceptNotices ? "you receive them" : "off"),
                        ("", "Log in for the charter and your settings."),
                    }).ShowAsync(this);
                    break;
                // A member entry carries a two-item tuple: the GroupMember and the display name to
                // show.
                case GroupPartKind.Member when part.Data is ITuple { Length: 2 } row
                    && row[0] is GroupMember member && row[1] is string name:
                    await new LinesDialog(name, new List<(string Key, string Value)>
                    {
                        ("Group", part.GroupName),
                        ("Title", member.Title),
                        ("Last seen", member.OnlineStatus),
                        ("", "(as last seen online)"),
                    }).ShowAsync(this);
                    break;
                case GroupPartKind.Role when part.Data is GroupRole role:
                    await new LinesDialog($"{part.GroupName}: {role.Name}", new List<(string Key, string Value)>
                    {
                        ("Title", role.Title), ("Members", role.Members.ToString()),
                        ("Description", role.Description), ("Abilities", string.Join("\n", GroupAbilities.Names(role.Powers))),
                    }).ShowAsync(this);
                    break;
                case GroupPartKind.Notice when part.Data is GroupNoticesListEntry entry:
                    // Only a notice that was read earlier while online comes back from here; a
                    // notice never read gives null.
                    GroupNoticeInfo? kept = av.Groups.CachedNotice(entry.NoticeID, part.GroupId, part.GroupName);
                    if (kept is null) { SetStatus("That notice hasn't been read yet: read it once while online and it's kept."); break; }
                    await new NoticeDialog(kept, "your inventory", null).ShowAsync(this);
                    break;
                default:
                    SetStatus("That needs you online (F2 logs in).");
                    break;
            }
            // Focus goes back to the active pane on every offline path, including after a dialog
            // closes.
            _active.Focus();
            return;
        }
        switch (part.Kind)
        {
            case GroupPartKind.Chat:
                av.Chat?.OpenGroup(part.GroupId, part.GroupName);
                break;
            case GroupPartKind.Activate:
                // A non-null result is the RLV reason for refusing, and then the active group is
                // left unchanged.
                string? deny = s.Rlv.CheckSetGroup();
                if (deny is not null) { SetStatus($"Not changed: {deny} (RLV)."); break; }
                s.ActivateGroup(part.GroupId);
                SetStatus($"Now wearing {part.GroupName}'s tag.");
                break;
            case GroupPartKind.Info:
                await ShowGroupInfoAsync(av, part.GroupId, part.GroupName);
                break;
            case GroupPartKind.Member when part.Data is ITuple { Length: 2 } row
                && row[0] is GroupMember member && row[1] is string name:
                if (enter && av.Chat is { } chat) { chat.OpenIm(member.ID, name); break; }
                await ShowProfileAsync(av, member.ID, name, new()
                {
                    ($"In {part.GroupName}", $"{(member.Title.Length > 0 ? member.Title : "member")}{(member.IsOwner ? " (owner)" : "")} · {member.OnlineStatus}"),
                });
                break;
            case GroupPartKind.Role when part.Data is GroupRole role:
                await new LinesDialog($"{part.GroupName}: {role.Name}", new List<(string Key, string Value)>
                {
                    ("Role", role.Name.Length > 0 ? role.Name : "Everyone"),
                    ("Title", role.Title),
                    ("Members", role.Members.ToString()),
                    ("Description", role.Description),
                    ("Abilities", string.Join("\n", GroupAbilities.Names(role.Powers))),
                })
                .ShowAsync(this);
                break;

            case GroupPartKind.Notice when part.Data is GroupNoticesListEntry entry:
                SetStatus("Reading the notice…");
                GroupNoticeInfo? notice = await s.ReadNoticeAsync(entry.NoticeID);
                if (notice is null) { SetStatus("The grid didn't send that notice."); break; }
                // The group name comes from the list entry. The sender name is also replaced from
                // the entry when it is empty or parses as a UUID, as long as the entry has a name.
                notice = notice with { GroupName = part.GroupName };
                if ((notice.FromName.Length == 0 || UUID.TryParse(notice.FromName, out _))
                    && entry.FromName.Length > 0) notice = notice with { FromName = entry.FromName };
                // Storing the notice here is what lets the offline branch show it later.
                av.Groups.RememberNotice(entry.NoticeID, notice);
                // The default folder depends on the attachment type. When none is found, the
                // dialog shows "your inventory", and the attachment is not taken even if the user
                // asks for it.
                InvFolder? default_ = DefaultFolderFor(av.Model, notice.AttachmentType);
                NoticeDialog dialog = new(notice,
                    default_ is not null ? av.Model.PathOf(default_) : "your inventory",
                    new LinkOpener { owner = this, av = av }.OpenLink);
                await dialog.ShowAsync(this);
                if (dialog.TakeAttachment && default_ is not null)
                {
                    s.AcceptNoticeAttachment(notice, default_.Id);
                    SetStatus($"Taking \"{notice.AttachmentName}\" into {av.Model.PathOf(default_)}…");
                    // The attachment arrives without any signal here, so the code waits two
                    // seconds. It then reloads that folder, relinks the model under its lock and
                    // redraws the avatar.
                    await Task.Delay(2000);
                    await new OpRunner(s).RefreshTreeAsync(av.Model, default_.Id);
                    lock (av.Model) av.Model.Link();
                    RefreshAvatar(av);
                    SetStatus($"\"{notice.AttachmentName}\" should now be in {av.Model.PathOf(default_)}.");
                }
                else SetStatus("");
                break;
        }
        _active.Focus();
    }
}
