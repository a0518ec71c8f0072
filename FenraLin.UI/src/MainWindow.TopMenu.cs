using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;

namespace FenraLin.UI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Hand the self-update machinery what it needs to know to decide whether to take an
    /// update and to swap it in quietly.
    /// </summary>
    private void HookSelfUpdate()
    {
        SelfUpdate.Mode = "window";
        SelfUpdate.Prefs = () => Prefs;
        SharedPrefs.Get = () => Prefs;
        SharedPrefs.Save = _settings.Save;
        SelfUpdate.OnlineAvatars = () => _avatars.Where(a => a.Online).Select(a => a.Session.AvatarName).ToList();
        // Only grants with a stored token hash count; an empty hash stands for a grant that holds
        // no live token.
        SelfUpdate.GrantAvatars = () => Prefs.ApiGrants.Where(g => g.TokenHash.Length > 0).Select(g => g.Avatar).ToList();
        SelfUpdate.Show = text => Dispatcher.UIThread.Post(() => SetStatus(text));
        SelfUpdate.SkipVersion = v => Dispatcher.UIThread.Post(() => { Prefs.SkipVersion = v; _settings.Save(); });
        SelfUpdate.RestartInto = (installed, display) =>
            Dispatcher.UIThread.InvokeAsync(() => RestartIntoAsync(installed, display, null));
        // Keyboard and mouse in this window push back the automatic restart, so it waits for an
        // idle moment when it can.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>((_, _) => SelfUpdate.Touch(),
            RoutingStrategies.Tunnel, true);
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>((_, _) => SelfUpdate.Touch(),
            RoutingStrategies.Tunnel, true);
        // Give the avatars a few seconds to log in, then let the checker resume anything it
        // was doing before a restart swapped the program out from under it.
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            _ = SelfUpdate.ResumeAsync(this, Array.Empty<string>())));
    }

    /// <summary>
    /// Log every avatar out, let go of the API port, start the new build, and close this copy.
    /// If the restart fails, say why.
    /// </summary>
    private async Task RestartIntoAsync(Installed installed, string display, UpdateProgressWindow? window)
    {
        // The list is copied with ToList because each pass sets Session to null, which changes
        // what Online reports while the loop is running. Each avatar's local state is saved before
        // it logs out, so nothing pending is lost across the restart.
        foreach (var av in _avatars.Where(a => a.Online).ToList())
        {
            window?.Show(new UpdateStep("Logging " + NameOf(av) + " out…", null, false));
            SetStatus("Updating: logging " + NameOf(av) + " out…");
            await SaveLocalAsync(av, false);
            await av.Session!.LogoutAsync();
            av.Session.Dispose();
            av.Session = null;
        }
        // Stopping the API before the log-out loop finishes would be harmless, but it has to
        // happen before Updates.Restart, or the new process can start while this one still holds
        // the port.
        _api?.Stop();               // so the dying window doesn't hold the port the new one needs
        WriteApiFile();

        // Say something before the window disappears; if this copy goes away with no new one
        // to replace it, nothing explains itself.
        window?.Show(new UpdateStep("Restarting as " + display + "…", null, false));
        try
        {
            // Puts a staged build in place first if there is one, then starts whatever is newest.
            Updates.Restart(installed, SelfUpdate.RestartArgs());
        }
        catch (Exception e)
        {
            window?.Finish();
            await MessageDialog.Show(this, "Restart",
                installed.StagedApp != null
                    ? "The new version is ready, but couldn't be put in place (" + e.Message +
                      "). This copy keeps working; try the update again."
                    : "The new version is in place, but couldn't be started (" + e.Message +
                      "). Start it yourself.");
            // A staged build that couldn't be put in place means the old files are still the
            // program, so this copy stays open. If only the start failed, the new files are
            // already in place and this copy shuts down anyway, leaving the user to start it.
            if (installed.StagedApp != null) return;
        }
        window?.Finish();

        // Set before the windows close, so close handlers can tell a shutdown for a restart from
        // one the user asked for.
        _closing = true;
        foreach (var av in _avatars)
            (av.Chat?.Window as Window)?.Close();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            // An avatar with a transfer in flight keeps the process alive after the windows
            // close; the new one is already running, so don't leave this one stuck (and the
            // checker's single-instance lock held).
            _ = Task.Delay(TimeSpan.FromSeconds(5))
                .ContinueWith(_ => Environment.Exit(0));
            life.Shutdown();
        }
        else Close();
    }

    /// <summary>
    /// Tell the maintainer something isn't working: the report and the technical details, sent as
    /// IMs. The avatar that sends it is the one this window is showing, or else the first one
    /// online; if none is logged in, say so rather than guess (and say where to write to instead).
    /// </summary>
    private async Task ReportInWorldAsync()
    {
        // The window's own avatar is preferred only while it is online; otherwise the first online
        // avatar in list order sends the report.
        var who = Cur is { Online: true } ? Cur : _avatars.FirstOrDefault(a => a.Online);
        var session = who?.Session;
        if (session is null)
        {
            await MessageDialog.Show(this,
                "Report a problem in Second Life",
                "Log an avatar in first: it sends the report to Robin Vale" +
                " as an IM. Or use Help → Report a problem… to email it.");
            _active.Focus();
            return;
        }
        var version = "FenraLin" + " " + AppInfo.Display + " (" + Updates.Platform + ")";
        var system = System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim();
        var dlg = new BugReportImDialog(session.AvatarName, version, system);
        var go = await dlg.ShowAsync(this);
        _active.Focus();
        // A report that is only whitespace counts as cancelled.
        if (!go || dlg.Report.Trim().Length == 0) return;

        List<string> ims;
        // Build throws ArgumentException when the report can't be split into IMs; its message goes
        // to the status line and nothing is sent.
        try { ims = BugReportIm.Build(dlg.Report, version, system); }
        catch (ArgumentException e) { SetStatus(e.Message); return; }

        var to = LibreMetaverse.UUID.Parse("00000000-0000-0000-0000-000000000000");
        for (var i = 0; i < ims.Count; i++)
        {
            // There is no wait before the first IM, so a one-IM report goes out at once. Three IMs
            // take about 1.4 seconds.
            if (i > 0) await Task.Delay(700);   // a pause between IMs keeps it under the sim's rate limit
            session.SendIm(to, "Robin Vale", ims[i]);
        }
        SetStatus("Sent your report to " + "Robin Vale" + " (" +
                  (ims.Count == 1 ? "one IM" : ims.Count + " IMs") + "). Thank you!");
    }

    /// <summary>
    /// Open the email app with a report to the maintainer, the version and system already in it;
    /// if there's a crash log, ask for it to be attached and offer to show where it is.
    /// </summary>
    private async Task ReportProblemAsync()
    {
        var crash = File.Exists(CrashLog.Path);
        var text = "This opens your email app with a message to bugs@app-site.example" +
                   ", with your version and system already in it. Add what you did and what happened; " +
                   "a screenshot helps." +
                   (crash ? "\n\nThere's a crash log: please attach it. It's " + AppInfo.Pretty(CrashLog.Path) + "." : "") +
                   "\n\nQuestions and suggestions: hello@app-site.example.";
        var actions = crash ? new[] { "Write email", "Show the crash log", "Cancel" }
                            : new[] { "Write email", "Cancel" };
        var choice = await MessageDialog.Show(this, "Report a problem", text, actions);
        _active.Focus();
        if (choice == "Show the crash log")
        {
            // Opening the crash log's folder is best-effort. If the launch fails, the dialog has
            // already shown the path.
            try { await Launcher.LaunchUriAsync(new Uri(Path.GetDirectoryName(CrashLog.Path)!)); } catch (Exception) { }
            return;
        }
        if (choice != "Write email") return;

        var body = string.Join("\n", new[]
        {
            "What I did:", "", "", "What happened (and what I expected):", "", "",
            "---",
            "FenraLin" + " " + AppInfo.Display + " (" + Updates.Platform + ")",
            System.Runtime.InteropServices.RuntimeInformation.OSDescription ?? "",
            crash ? "Crash log (please attach): " + CrashLog.Path : "No crash log."
        });
        // The subject and the body are escaped separately, so newlines, ampersands and question
        // marks in the body can't break the query string.
        var uri = "mailto:" + "bugs@app-site.example" +
                  "?subject=" + Uri.EscapeDataString("FenraLin " + AppInfo.Version + ": ") +
                  "&body=" + Uri.EscapeDataString(body);
        // The launcher answers false, rather than throwing, when nothing opens the link.
        try { if (!await Launcher.LaunchUriAsync(new Uri(uri))) throw new InvalidOperationException(); }
        catch (Exception) { await MessageDialog.Show(this, "Report a problem", "No email app opened. Please write to bugs@app-site.example."); }
    }

    private Task OpenWebsiteAsync() => OpenUrlAsync("https://app-site.example");

    /// <summary>Show the About box; its links open through the browser-opener.</summary>
    internal async Task ShowAboutAsync()
    {
        await new AboutDialog(OpenUrlAsync).ShowAsync(this);
        _active.Focus();
    }

    private async Task OpenUrlAsync(string url)
    {
        // If no browser opens, the URL is put on the status line so the user can copy it.
        try { if (!await Launcher.LaunchUriAsync(new Uri(url))) SetStatus(url); } catch (Exception) { SetStatus(url); }
    }

    private async Task ShowHelp()
    {
        await new HelpWindow().ShowAsync(this);
        _active.Focus();   // focus goes back to the active panel
    }

    /// <summary>
    /// The user menu: logins and logouts, pending changes, undo history, other caches, find,
    /// duplicates, filing rules and preferences.
    /// </summary>
    private async Task UserMenuAsync()
    {
        // Each key is what the switch below matches on. A login or logout key carries its avatar
        // after the colon, so the label text can change freely.
        var actions = new List<(string key, string label)>();

        var online = _avatars.Where(a => a.Online).ToList();
        // Avatars not logged in right now with a password saved: one click logs them in.
        // A name that's already in one of the online accounts isn't offered.
        foreach (var u in _settings.SavedLogins.OrderBy(u => u))
            if (!online.Any(a => OtherViewers.SameAvatar(a.Session.AvatarName, u)))
                actions.Add(("login:" + u, "Log in as " + u));
        actions.Add(("login", "Log in…"));
        foreach (var a in online)
            actions.Add(("logout:" + a.AgentId, "Log out " + a.Session.AvatarName));
        actions.Add(("pending", $"Pending changes ({CurQueue?.OpenCount ?? 0})…"));
        actions.Add(("undo", "Undo history…  (Ctrl+Z)"));
        actions.Add(("cache", "Open another avatar's cache…"));
        actions.Add(("find", "Find…  (Alt+F7)"));
        actions.Add(("dupes", "Find duplicates…  (Ctrl+D)"));
        actions.Add(("filing", "Filing rules…  (Ctrl+Shift+F)"));
        actions.Add(("prefs", "Preferences…  (Ctrl+,)"));

        var dlg = new UserMenuDialog(actions, "User menu");
        var go = await dlg.ShowAsync(this);
        if (!go) { _active.Focus(); return; }
        switch (dlg.Choice)
        {
            case "login": await LoginAsync(); break;
            // The slice [6..] drops the "login:" prefix, which is 6 characters long. The plain
            // "login" case above has to stay first, because "login" itself doesn't start with
            // "login:".
            case string c when c.StartsWith("login:"): await LoginAsync(c[6..]); break;
            case string c when c.StartsWith("logout:"):
                // If the avatar logged out while the menu was open, FirstOrDefault finds nothing
                // and LogoutAsync gets null.
                await LogoutAsync(_avatars.FirstOrDefault(a => ("logout:" + a.AgentId) == c), true); break;
            case "pending": await ShowPendingAsync(); break;
            case "undo": await UndoAsync(); break;
            case "cache": await OpenCache(); break;
            case "find": await ShowFind(); break;
            case "dupes": await ShowDuplicatesAsync(); break;
            case "filing": await FilingAsync(); break;
            case "prefs": await PreferencesAsync(); break;
        }
        _active.Focus();
    }

    /// <summary>Open another avatar's saved inventory tree.</summary>
    private async Task OpenCache()
    {
        // The pane is captured before the dialog opens, so the cache loads into the panel that was
        // active when the command started.
        var pane = _active;                    // the button steals focus; restore for the status line
        var dlg = new AccountDialog(ViewerCache.Find(_settings.ExtraCacheDirs), _settings,
            Cur?.Cache?.Path ?? "");
        if (await dlg.ShowAsync(this))
        {
            if (dlg.Selected is not null) { await LoadCacheAsync(dlg.Selected, pane); return; }
        }
        // A cancelled dialog that didn't ask for a file picker ends here. A picker that is
        // cancelled returns without refocusing.
        if (!dlg.BrowseRequested) { _active.Focus(); return; }
        var picked = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Pick a viewer inventory cache (<uuid>.inv.llsd.gz)",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Inventory cache") { Patterns = new[] { "*.inv.llsd.gz", "*.gz" } }
            }
        })).FirstOrDefault()?.TryGetLocalPath();
        if (picked is null) return;
        var cf = ViewerCache.FromPath(picked);
        if (cf is null)
        {
            await MessageDialog.Show(this, "Not an inventory cache",
                "Expected a file named <avatar-uuid>.inv.llsd.gz.");
            return;
        }
        // Remember where it was, so the next time's dialog lists it.
        var dir = Path.GetDirectoryName(picked)!;
        // The folder is added once only; that comparison is exact and case-sensitive.
        if (!_settings.ExtraCacheDirs.Contains(dir)) _settings.ExtraCacheDirs.Add(dir);
        await LoadCacheAsync(cf, pane);
    }

    /// <summary>Ask for a name, show the matches in the active panel. Enter on one goes to it.</summary>
    private async Task ShowFind()
    {
        if (CurModel is null || RlvBlocksView("showinv", "Your inventory")) return;
        // Offer every type the loaded tree actually uses.
        var types = CurModel.Items.Values.Select(i => TypeNames.Label(i.Type)).Distinct()
            .OrderBy(t => t);
        // While results are showing there is no real current folder to offer, so the dialog gets
        // null.
        var dlg = new FindDialog(types, _active.InResults ? null : _active.CurrentFolder?.Name);
        if (!await dlg.ShowAsync(this)) { _active.Focus(); return; }
        FindNow(dlg.Query, dlg.TypeLabel, dlg.CurrentFolderOnly, dlg.Descriptions, dlg.Links);
    }

    private void FindNow(string query, string? typeLabel = null, bool currentFolderOnly = false,
        bool descriptions = false, bool links = false)
    {
        if (CurModel is null) return;
        Func<string, bool> match;
        // Matcher throws ArgumentException on a pattern it can't use, such as a malformed
        // expression. The error is reported and the current view stays as it was.
        try { match = Matcher(query); }
        catch (ArgumentException e) { SetStatus("Bad pattern: " + e.Message); return; }
        IEnumerable<InvItem> items = CurModel.Items.Values;
        IEnumerable<InvFolder> folders = CurModel.Folders.Values;
        // Under Current folder only, the search runs over the folder you're standing in and
        // everything below it.
        if (currentFolderOnly && _active.CurrentFolder is { } cur)
        {
            // Walks the subtree depth-first with an explicit stack, so a deep tree can't overflow
            // the call stack. An item counts as inside when its parent folder is anywhere in the
            // subtree. The starting folder is in the set, but under this filter it never appears
            // among the results itself.
            var inside = new HashSet<LibreMetaverse.UUID>();
            var stack = new Stack<InvFolder>(new[] { cur });
            while (stack.Count > 0)
            {
                var f = stack.Pop();
                inside.Add(f.Id);
                foreach (var sub in f.Folders) stack.Push(sub);
            }
            items = items.Where(i => inside.Contains(i.ParentId));
            folders = folders.Where(f => inside.Contains(f.ParentId));
        }
        var results = new List<InvEntry>();
        // Filtering by type leaves the folders out.
        if (typeLabel is null)
            results.AddRange(folders.Where(f => match(f.Name)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase));
        results.AddRange(items
            .Where(i => (links || !i.IsLink)                 // a link isn't what it points at
                     && (typeLabel is null || TypeNames.Label(i.Type) == typeLabel))
            .Where(i => match(i.Name) || (descriptions && match(i.Desc)))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase));
        // An empty query is shown as "*" so the results heading isn't blank.
        _active.ShowResults(query.Length > 0 ? query : "*", results, "Find");
        _active.Focus();
        SetStatus($"{results.Count:N0} found. Enter on a result opens its folder; Esc returns.");
    }
}
