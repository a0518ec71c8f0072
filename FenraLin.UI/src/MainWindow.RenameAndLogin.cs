/*
 * Renames and moves inventory entries, from a dialog or a typed command, logs an avatar in, and
 * opens a window listing what a nearby avatar wears. The dialog path and the /rename command both
 * turn their requests into RenameFolderOp, UpdateItemOp or move ops and hand them to AddOpsAsync.
 * Login retries up to three times, asking for a two-factor code or terms acceptance between
 * attempts when interactive, and saves settings as it goes. _busy stays set for the whole login,
 * and the session is disposed unless syncing returns an avatar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one dialog for the current selection. Entries that can't move are counted by reason
    /// rather than dropped silently, rename is offered only when exactly one entry is picked, and
    /// nothing is queued unless the dialog returns true.
    /// </summary>
    private async Task RenMovAsync()
    {
        if (CurModel == null || CurQueue == null) return;
        // Taken before any ops are queued so that, after a move, moved entries that carried a
        // cleanup tag can be removed from the avatar's cleanup list.
        bool tagged = _active.MarkedOrCurrent().Any(e => CleanupSpace.TagOf(e) != null);
        List<InvEntry> picked = Picked();
        if (picked.Count == 0) return;
        HashSet<UUID> worn = CurModel.WornItemIds();
        // When null, the two destination checks below are skipped, no move op is ever queued, and
        // why becomes the dialog's note.
        var dest = Destination(out string why);
        var movable = new List<InvEntry>();
        var skipped = new Dictionary<string, int>();
        foreach (InvEntry e in picked)
        {
            // Each entry is counted under the first failing check only: a general reason, then a
            // folder moved into itself, then already in the destination. Two entries with the same
            // reason and one already there leave two keys, with counts 2 and 1.
            string? reason = WhyNotMovable(e, worn);
            if (reason != null) Count(skipped, reason);
            else if (dest != null && e is InvFolder f && IsInside(dest, f)) Count(skipped, "into itself");
            else if (dest != null && e.ParentId == dest.Id) Count(skipped, "already there");
            else movable.Add(e);
        }
        InvEntry? single = picked.Count == 1 ? picked[0] : null;
        bool renamable = single != null && InvRules.WhyNotRenamable(CurModel, CurQueue, single) == null;
        // A missing destination takes priority over the skipped summary; with neither, the dialog
        // shows no note.
        string? note = dest == null ? "Can't move: " + why + "." : skipped.Count > 0 ? Skipped(skipped).Trim() : null;
        var dialog = new RenMovDialog(picked.Count, single != null ? DisplayName(single) : null, renamable,
            dest != null ? CurModel.PathOf(dest) : null, movable.Count > 0, note);
        // Canceling returns focus to the active pane and changes nothing.
        if (!await dialog.ShowAsync(this))
        {
            _active.Focus();
            return;
        }
        var ops = new List<InvOp>();
        if (single != null && renamable)
        {
            string? newName = dialog.NewName;
            // An empty or unchanged name queues nothing. Folders get RenameFolderOp and items get
            // UpdateItemOp, and both record the old name.
            if (!string.IsNullOrEmpty(newName) && newName != DisplayName(single))
                ops.Add(single is InvFolder folder
                    ? new RenameFolderOp { Target = folder.Id.ToString(), TargetName = folder.Name, OldName = folder.Name, NewName = newName }
                    : new UpdateItemOp { Target = single.Id.ToString(), TargetName = single.Name, OldName = single.Name, NewName = newName });
        }
        if (dialog.Move && dest != null)
            ops.AddRange(movable.Select(new MoveScope { owner = this, dest = dest }.MakeMove));
        _active.Focus();
        // Reached when, for example, the dialog is confirmed with the name unchanged and moving
        // turned off.
        if (ops.Count == 0)
        {
            SetStatus("Nothing changed.");
            return;
        }
        await AddOpsAsync(ops);
        // Cleanup entries are dropped only when a move was actually queued for tagged entries, and
        // only for the entries that were movable.
        if (tagged && dialog.Move && dest != null && movable.Count > 0)
        {
            Avatar? av = Cur;
            if (av != null)
                CleanupList.For(av.AgentId).Remove(av.AgentId, movable.Select(e => e.Id), false);
        }
    }

    /// <summary>
    /// Returns a message for the user, or null once the rename is queued. Input such as "Red dress
    /// to Party dress" is split into the current name and the new one.
    /// </summary>
    private async Task<string?> RenameCommandAsync(string rest)
    {
        string? notReady = InventoryNotReady("/rename", out Avatar av);
        if (notReady != null) return notReady;
        if (SplitTo(rest) is not { } parts)
            return "/rename <name> to <new name>: /rename Red dress to Party dress.";
        var (name, newName) = parts;
        // Rejects over-long names before any lookup; a 64-character name fails here.
        if (newName.Length > 63) return "Names can be at most 63 characters in Second Life.";
        // Virtual entries are excluded from the match, so they can't be renamed this way.
        var (entry, _, error) = InvPick.Named(av.Model, name, x => !x.IsVirtual, Here);
        if (entry == null) return error;
        string? why = InvRules.WhyNotRenamable(av.Model, av.Queue, entry);
        if (why != null) return $"\"{entry.Name}\" can't be renamed: {why}.";
        // An unchanged name is reported instead of being queued as an op.
        if (DisplayName(entry) == newName) return "It's already called \"" + newName + "\".";
        await AddOpsAsync(new InvOp[]
        {
            entry is InvFolder folder
                ? new RenameFolderOp { Target = folder.Id.ToString(), TargetName = folder.Name, OldName = folder.Name, NewName = newName }
                : new UpdateItemOp { Target = entry.Id.ToString(), TargetName = entry.Name, OldName = entry.Name, NewName = newName }
        });
        return null;
    }

    /// <summary>
    /// Returns (avatar, null) on success, otherwise a null or offline avatar with an error text.
    /// </summary>
    private async Task<(Avatar?, string?)> RunLoginAsync(LoginRequest req, bool interactive = false)
    {
        // Only interactive logins remember the username and start location.
        if (interactive)
        {
            _settings.Username = req.Username;
            _settings.Start = req.Start;
            _settings.Save();
        }
        // The lowercase key lets a saved two-factor hash match however the name was typed.
        string user = req.Username.ToLowerInvariant();
        string mfaHash = _settings.MfaHashes.GetValueOrDefault(user, "");
        string mfaCode = "";
        bool acceptTos = false;
        _busy = true;
        var session = new SlSession { SendAppearance = Prefs.ShowDressed };
        var said = new SessionScope { owner = this, session = session };
        session.Status += said.OnStatus;
        session.Disconnected += said.OnLoggedOut;
        Avatar? avatar = null;
        string? error = null;
        try
        {
            try
            {
                // Each prompt uses one attempt: two-factor on the first, terms on the second,
                // success on the third. If all three end in prompts, the loop exits without
                // success and the Online check below reports the failure.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    SetStatus("Logging in…");
                    LoginOutcome outcome = await session.LoginAsync(req.Username, req.Password, req.Start, mfaCode, mfaHash, acceptTos, CancellationToken.None);
                    if (outcome.Success)
                    {
                        // Storing the returned hash lets later logins, including non-interactive
                        // ones, skip the code.
                        if (outcome.MfaHash.Length > 0)
                        {
                            _settings.MfaHashes[user] = outcome.MfaHash;
                            _settings.Save();
                        }
                        RememberPassword(req);
                        break;
                    }
                    if (outcome.NeedsMfa)
                    {
                        // Without a window to prompt in, the login stops here with an explanation.
                        if (!interactive)
                            return (null, "the account asks for a two-factor code: log in once in MC's window (it remembers this computer for a while)");
                        string code = await InputDialog.Ask(this, "Two-factor authentication", "Enter the 6-digit code from your authenticator app:", "", false);
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            SetStatus("Login canceled.");
                            return (null, "canceled");
                        }
                        mfaCode = code.Trim();
                        continue;
                    }
                    if (outcome.NeedsTos)
                    {
                        if (!interactive)
                            return (null, "Linden Lab's terms (or an important message) must be accepted first: log in once in MC's window");
                        string message = outcome.Message.Trim();
                        // A message reading only "Canceled" is treated as having no text.
                        string text = message.Length > 0 && !message.Equals("Canceled", StringComparison.OrdinalIgnoreCase) ? message : "";
                        string prompt = outcome.Reason != "critical"
                            ? "Linden Lab has updated its Terms of Service, and they must be accepted before logging in." + (text.Length > 0 ? "\n\n" + text : "")
                            : "Linden Lab has an important message that must be accepted before logging in" + (text.Length > 0 ? ":\n\n" + text : ". It didn't come with any text here; log in once with another viewer to read it.");
                        prompt += "\n\nDo you accept? (You can also log in once with another viewer to read and accept them there.)";
                        string choice;
                        // The dialog keeps coming back after the terms page is opened. Any answer
                        // other than Accept, including closing the dialog, counts as refusal.
                        while ((choice = await MessageDialog.Show(this, "Terms of Service", prompt, new[] { "Accept", "Read the terms", "Don't accept" })) == "Read the terms")
                            await Launcher.LaunchUriAsync(new Uri("https://lindenlab.com/tos"));
                        if (choice != "Accept")
                        {
                            SetStatus("Login canceled: terms not accepted.");
                            return (null, "terms not accepted");
                        }
                        acceptTos = true;
                        continue;
                    }
                    // The server's message is preferred, with the reason code as the fallback.
                    error = outcome.Message.Length > 0 ? outcome.Message : outcome.Reason;
                    if (interactive)
                        await MessageDialog.Show(this, "Login failed", error + (req.TypedNewPassword ? "" : "\n\n(This used the saved password. If it changed, log in with the dialog and retype it.)"), Array.Empty<string>());
                    SetStatus("Login failed.");
                    return (null, error);
                }
                if (!session.Online) return (null, error ?? "the login didn't stay up");
                _settings.AvatarNames[session.AgentId.ToString()] = session.AvatarName;
                _settings.Save();
                // The session is kept only if this sync returns an avatar.
                avatar = await SyncAfterLoginAsync(session);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (interactive)
                    await MessageDialog.Show(this, "Login error", ex.Message, Array.Empty<string>());
                SetStatus("Login error.");
            }
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so a session that
            // produced no avatar is always disposed.
            if (avatar == null) session.Dispose();
            _busy = false;
            if (interactive) _active.Focus();
        }
        // An avatar that went offline during sync still yields an error.
        return (avatar, avatar == null || !avatar.Online ? error ?? "the login didn't work" : null);
    }

    private async Task ShowOutfitAsync(Avatar av, UUID id, string name)
    {
        SlSession? s = av.Session;
        if (s == null || !s.Online) return;
        // RLV restrictions on seeing nearby people or names block the lookup entirely.
        if (s.Rlv.HidesNearby || s.Rlv.HidesNames)
        {
            SetStatus("Seeing who's nearby is blocked by RLV.");
            return;
        }
        SetStatus("Asking what " + name + " is wearing…");
        OutfitOf outfit = await s.OutfitAsync(id, default, false);
        // With nothing to list, a text description goes to the status bar instead of a window.
        if (outfit.Things.Count == 0)
        {
            SetStatus(await s.DescribeOutfitAsync(outfit, name, default));
            return;
        }
        // The scope keeps the session and avatar id so the window's callbacks can refetch the
        // outfit or touch worn items after this method returns. Its OnClosed handler is tied to
        // the window's Closed event.
        var scope = new OutfitScope { s = s, id = id, owner = this };
        await scope.LoadCreatorNamesAsync(outfit);
        SetStatus("");
        var window = new OutfitWindow(name, s.RegionName, outfit, s.CreatorName,
            scope.TouchWorn, scope.RefetchAsync);
        window.Closed += scope.OnClosed;
        window.Show(this);
    }
}
