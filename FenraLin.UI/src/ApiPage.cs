/*
 * Builds and runs the API section of the Preferences dialog: server switch, port and address, and
 * for each avatar its token, permissions, flood limits and payment limits. The constructor creates
 * the controls and loads them from Preferences, Build places them through the dialog's row and add
 * callbacks and hooks their handlers, and Apply writes the results back. Edits to a grant go into
 * a working list of grant copies, and Preferences changes only when Apply assigns that list. Show
 * refills the controls for the selected avatar while the _loading flag makes the change handlers
 * do nothing. MakeToken creates a token and fills in ready-made connection text for the user to
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace FenraLin.UI;

/// <summary>
/// Preferences → API: on/off, port, address, avatars and their tokens, what programs may do, and
/// what went in and out lately — controls built in code like the rest of the dialog. "What went in
/// and out" is the current session's trail; the files are in the log folder.
/// </summary>
internal sealed class ApiPage
{
    /// <summary>
    /// Controls and state shared by the handlers; _allow holds one checkbox per permission, with
    /// the permission id in its Tag.
    /// </summary>
    private readonly CheckBox _on, _loginWhenNeeded;
    private readonly TextBox _port, _address, _floodIm, _floodLocal, _payEach, _payDay;
    private readonly List<CheckBox> _allow = new();
    private readonly TextBlock _addressWarning;
    private readonly ComboBox _who;
    private readonly TextBlock _tokenState, _activity;
    private readonly Button _make, _revoke;
    private readonly StackPanel _shown, _avatarPanel;
    private readonly TextBox _tokenBox, _claudeBox, _stdioBox;
    /// <summary>
    /// Working grants; a grant is added only when the user changes a setting for an avatar that has
    /// none, or makes a token.
    /// </summary>
    private readonly List<ApiGrant> _grants;
    /// <summary>
    /// Items of the avatar combo box, so _who.SelectedIndex indexes straight into this list.
    /// </summary>
    private readonly List<string> _avatars;
    private readonly Func<TopLevel?> _top;
    private readonly Func<List<ApiActivity>> _recent;
    /// <summary>
    /// True while Show sets the controls, so the change events that raises do not create or edit
    /// grants.
    /// </summary>
    private bool _loading;
    private static readonly HashSet<string> NotYet = new();

    /// <summary>
    /// The constructor only creates and loads controls; Build must run afterwards to place them and
    /// attach the handlers that keep the grants up to date.
    /// </summary>
    public ApiPage(Preferences p, IEnumerable<string> savedLogins, Func<TopLevel?> top,
                   Func<List<ApiActivity>> recent)
    {
        _on = new CheckBox { Content = "Let programs and AI assistants drive avatars through MC (the API and MCP server)" };
        _port = new TextBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        _address = new TextBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        _addressWarning = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) };
        _who = new ComboBox();
        _tokenState = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _make = new Button { Content = "Make a token" };
        _revoke = new Button { Content = "Revoke" };
        _shown = new StackPanel { Spacing = 4, IsVisible = false };
        _tokenBox = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace") };
        _claudeBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace") };
        _stdioBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, FontFamily = new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace") };
        _loginWhenNeeded = new CheckBox { Content = "Log in when needed: a command that needs the grid logs the avatar in first" };
        _activity = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _floodIm = new TextBox { Width = 60 };
        _floodLocal = new TextBox { Width = 60 };
        _payEach = new TextBox { Width = 80 };
        _payDay = new TextBox { Width = 80 };
        _avatarPanel = new StackPanel { Spacing = 4 };
        _grants = p.ApiGrants.Select(g => g.Copy()).ToList();
        // Saved logins come first, so when a login and a grant name give the same EventLog.Key,
        // DistinctBy keeps the login's spelling; the result is sorted ignoring case.
        _avatars = savedLogins.Concat(_grants.Select(g => g.Avatar))
            .DistinctBy(EventLog.Key).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
        _top = top;
        _recent = recent;
        _on.IsChecked = p.ApiEnabled;
        _port.Text = p.ApiPort.ToString();
        _address.Text = p.ApiAddress;
        _who.ItemsSource = _avatars;
        // Selects the first avatar, or none when the list is empty, which makes Selected null.
        _who.SelectedIndex = _avatars.Count > 0 ? 0 : -1;
    }

    public void Build(Action<string, Control> row, Func<Control, Control> add, IBrush note, IBrush warning)
    {
        add(_on);
        add(new TextBlock { Text = "MC listens on 127.0.0.1 unless the address below says otherwise: programs on this computer "
                                  + "that have an avatar's token. Web pages can't reach it, nor can other computers. Off, nothing listens. "
                                  + "No window needed: FenraLin --headless serves the same avatars and tokens on a server or an "
                                  + "always-on computer.",
                            Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        var doc = new Button { Content = "How to connect programs and assistants (docs.example/api.html)",
                               Margin = new Thickness(26, 0, 0, 4) };
        // Opens the help page in the system browser when the window has a launcher; any exception
        // from launching is ignored.
        doc.Click += async (_, _) =>
        {
            try { var t = _top(); if (t?.Launcher != null) await t.Launcher.LaunchUriAsync(new Uri("https://docs.example/api.html")); } catch (Exception) { }
        };
        add(doc);

        var port = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        port.Children.Add(_port);
        port.Children.Add(new TextBlock { Text = $"default {ApiServer.DefaultPort}", Foreground = note,
                                          VerticalAlignment = VerticalAlignment.Center });
        row("Port", port);
        var addr = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        addr.Children.Add(_address);
        addr.Children.Add(new TextBlock { Text = "127.0.0.1: this computer only (the default). 0.0.0.0: other computers too",
                                          Foreground = note, VerticalAlignment = VerticalAlignment.Center });
        row("Address", addr);
        _addressWarning.Foreground = warning;
        _addressWarning.Text = "Other computers can reach MC now (each still needs a token). Tokens and everything else travel unencrypted, "
                               + "so use this only on a network you trust, or through a VPN. From another computer, use this computer's "
                               + "address or name in place of 127.0.0.1. The firewall may ask whether MC may listen.";
        add(_addressWarning);
        // Runs once now so the warning matches the address loaded by the constructor, then again
        // on every edit.
        _address.TextChanged += (_, _) => AddressChanged();
        AddressChanged();

        add(new TextBlock { Text = "Avatars", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 10, 0, 0) });
        // With no avatars there is nothing to grant, so only the hint is shown and no per-avatar
        // controls or handlers are set up.
        if (_avatars.Count == 0)
        {
            add(new TextBlock { Text = "Programs log avatars in with MC's saved login, so log one in first with \"Remember password\" ticked.", Foreground = note, TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            row("Avatar", _who);
            add(_avatarPanel);

            _tokenState.Margin = new Thickness(0, 2, 0, 0);
            _avatarPanel.Children.Add(_tokenState);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(_make);
            buttons.Children.Add(_revoke);
            _avatarPanel.Children.Add(buttons);
            _make.Click += (_, _) => MakeToken();
            // Grant(false) so revoking never creates a grant; the shown token is hidden because it
            // no longer works.
            _revoke.Click += (_, _) => { Grant(false)?.Revoke(); _shown.IsVisible = false; Show(); };
            _avatarPanel.Children.Add(_shown);
            _shown.Children.Add(new TextBlock { Text = "The token is shown only now: MC keeps just its fingerprint. It works once you press OK. "
                                                      + "Lost it? Make a new one (the old one stops working).",
                                                Foreground = warning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            _shown.Children.Add(Copyable("Token", _tokenBox));
            _shown.Children.Add(Copyable("Claude Code (run in a terminal)", _claudeBox));
            _shown.Children.Add(Copyable("Claude Desktop's config file (Settings → Developer → Edit Config). Already has \"mcpServers\"? Add only the \"mc-…\" entry inside it, after a comma", _stdioBox));

            _avatarPanel.Children.Add(new TextBlock { Text = "It may", Margin = new Thickness(0, 8, 0, 0) });
            // One checkbox per permission, in ApiPermission.All order; its Tag keeps the id so
            // Show can tick it from a grant's Allow list.
            foreach (var (id, level, said) in ApiPermission.All)
            {
                var check = new CheckBox { Content = level + ": " + said, Tag = id, IsEnabled = !NotYet.Contains(id),
                                           Margin = new Thickness(16, 0, 0, 0) };
                check.IsCheckedChanged += (_, _) =>
                {
                    if (_loading) return;
                    var g = Grant(true);
                    if (g == null) return;
                    // Remove then Add keeps the id in Allow at most once, whatever the earlier
                    // state was.
                    g.Allow.Remove(id);
                    if (check.IsChecked == true) g.Allow.Add(id);
                    (string, bool)? pair = id == "inventory" && check.IsChecked == true ? ("inventory_read", true)
                                         : id == "inventory_read" && check.IsChecked != true ? ("inventory", false)
                                         : ((string, bool)?)null;
                    if (pair is { } found)
                    {
                        var (otherId, value) = found;
                        var other = _allow.FirstOrDefault(c => (string?)c.Tag == otherId);
                        if (other != null) other.IsChecked = value;
                    }
                };
                _allow.Add(check);
                _avatarPanel.Children.Add(check);
            }
            _avatarPanel.Children.Add(new TextBlock { Text = "Nothing is asked of anyone at the desk: what's ticked, a program just does "
                + "(RLV's limits still apply). A program can never empty the Trash, delete for good, let a script take L$, pay past the limits below, "
                + "or change passwords, Preferences or tokens.", Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 2, 0, 0) });

            _loginWhenNeeded.Margin = new Thickness(16, 4, 0, 0);
            // Like the permission boxes, a change is ignored while Show is loading and otherwise
            // creates the grant if needed.
            _loginWhenNeeded.IsCheckedChanged += (_, _) => { if (!_loading) { var g = Grant(true); if (g != null) g.LoginWhenNeeded = _loginWhenNeeded.IsChecked == true; } };
            _avatarPanel.Children.Add(_loginWhenNeeded);

            var flood = new WrapPanel { Margin = new Thickness(16, 6, 0, 0) };
            flood.Children.Add(new TextBlock { Text = "Programs get at most ", VerticalAlignment = VerticalAlignment.Center });
            flood.Children.Add(_floodIm);
            flood.Children.Add(new TextBlock { Text = " IMs and ", VerticalAlignment = VerticalAlignment.Center });
            flood.Children.Add(_floodLocal);
            flood.Children.Add(new TextBlock { Text = " local chat lines a minute from any one sender", VerticalAlignment = VerticalAlignment.Center });
            _avatarPanel.Children.Add(flood);
            _avatarPanel.Children.Add(new TextBlock { Text = "More is held back from programs (with a \"flood\" event saying so), so a spammer "
                + "can't run up an AI's usage. MC itself still shows and logs everything. 0: no limit.", Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 2, 0, 0) });
            // Both flood boxes share one handler that re-reads both fields, so editing either one
            // saves both when they are valid.
            _floodIm.TextChanged += (_, _) => FloodChanged();
            _floodLocal.TextChanged += (_, _) => FloodChanged();

            var pay = new WrapPanel { Margin = new Thickness(16, 6, 0, 0) };
            pay.Children.Add(new TextBlock { Text = "Programs may pay at most L$", VerticalAlignment = VerticalAlignment.Center });
            pay.Children.Add(_payEach);
            pay.Children.Add(new TextBlock { Text = " at a time and L$", VerticalAlignment = VerticalAlignment.Center });
            pay.Children.Add(_payDay);
            pay.Children.Add(new TextBlock { Text = " a day", VerticalAlignment = VerticalAlignment.Center });
            _avatarPanel.Children.Add(pay);
            _avatarPanel.Children.Add(new TextBlock { Text = "Only with L$ ticked, and only people (not objects). 0 in either: programs "
                + "can't pay. Every payment shows here and on the message line, and is in the L$ log.", Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 2, 0, 0) });
            _payEach.TextChanged += (_, _) => MoneyChanged();
            _payDay.TextChanged += (_, _) => MoneyChanged();

            // Switching avatar hides any token on display, so one avatar's token never appears
            // under another's name.
            _who.SelectionChanged += (_, _) => { _shown.IsVisible = false; Show(); };
            Show();
        }

        add(new TextBlock { Text = "Lately", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 10, 0, 0) });
        _activity.Foreground = note;
        add(_activity);
        // The recent list is read once when the page is built; it is not refreshed while the
        // dialog stays open.
        var recent = _recent();
        // Shows at most the first eight entries, one line each, with the summary cut down by
        // Short.
        _activity.Text = recent.Count == 0 ? "Nothing yet this session." : string.Join("\n", recent.Take(8).Select(a =>
            $"{a.Time:HH:mm:ss}  {a.Avatar}: {a.Command}{(a.Ok ? "" : " (failed)")}: {Short(a.Summary)}"));
        var openLog = new Button { Content = "Open the API log folder" };
        openLog.Click += async (_, _) =>
        {
            // Creates the folder first so the launcher has something to open on a fresh install.
            Directory.CreateDirectory(ApiLog.Dir);
            var t = _top(); if (t?.Launcher != null) await t.Launcher.LaunchUriAsync(new Uri(ApiLog.Dir));
        };
        add(openLog);
    }

    /// <summary>
    /// Caps a summary at 90 characters; a 100-character summary becomes its first 90 characters
    /// plus an ellipsis.
    /// </summary>
    private static string Short(string s) => s.Length > 90 ? s[..90] + "…" : s;

    /// <summary>
    /// Lays out the label across the top row, with the box and a Copy button side by side beneath
    /// it. The button reads box.Text when clicked, so after a new token is made it copies the new
    /// text.
    /// </summary>
    private Control Copyable(string label, TextBox box)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        grid.Children.Add(new TextBlock { Text = label });
        var copy = new Button { Content = "Copy", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 0, 0, 0) };
        copy.Click += async (_, _) => { var c = _top()?.Clipboard; if (c != null) await c.SetTextAsync(box.Text ?? ""); };
        Grid.SetRow(box, 1); Grid.SetRow(copy, 1); Grid.SetColumn(copy, 1);
        grid.Children.Add(box); grid.Children.Add(copy);
        return grid;
    }

    /// <summary>
    /// The selected avatar's name, or null when nothing is selected or the index is out of range.
    /// </summary>
    private string? Selected => _who.SelectedIndex >= 0 && _who.SelectedIndex < _avatars.Count ? _avatars[_who.SelectedIndex] : null;
    /// <summary>
    /// Finds the grant for the selected avatar by comparing EventLog.Key values. With create true
    /// it adds an empty grant when none exists; it returns null only when no avatar is selected, or
    /// when create is false and there is no grant.
    /// </summary>
    private ApiGrant? Grant(bool create)
    {
        if (Selected is not { } who) return null;
        var g = _grants.FirstOrDefault(x => EventLog.Key(x.Avatar) == EventLog.Key(who));
        if (g == null && create) _grants.Add(g = new ApiGrant { Avatar = who });
        return g;
    }

    private void Show()
    {
        // Everything up to the final line sets controls whose change handlers would otherwise call
        // Grant(true) and add a grant just for viewing an avatar.
        _loading = true;
        var grant = Grant(false);
        // False both when there is no grant and when its hash is empty, because the
        // null-propagated comparison yields false.
        bool has = grant?.TokenHash?.Length > 0;
        _tokenState.Text = has
            ? $"{Selected} has a token (ending …{grant!.TokenEnd}, made {grant.Created:yyyy-MM-dd HH:mm}): " +
              "programs with it can drive this avatar."
            : $"{Selected} has no token: no program can drive it.";
        _make.Content = has ? "Make a new token" : "Make a token";
        _revoke.IsEnabled = has;
        // An avatar without a grant shows the default permissions, so what is ticked matches what
        // an unchanged grant would allow.
        var allow = grant?.Allow ?? ApiPermission.Defaults();
        foreach (var c in _allow) c.IsChecked = allow.Contains((string)c.Tag!);
        _loginWhenNeeded.IsChecked = grant?.LoginWhenNeeded ?? false;
        // A fresh ApiGrant supplies the default flood limits; Apply compares against the same
        // defaults to decide which grants to keep.
        var d = new ApiGrant();
        _floodIm.Text = (grant?.FloodPerMinute ?? d.FloodPerMinute).ToString();
        _floodLocal.Text = (grant?.FloodLocalPerMinute ?? d.FloodLocalPerMinute).ToString();
        // Payment limits default to 0, which the page describes as programs not being allowed to
        // pay.
        _payEach.Text = (grant?.PayEach ?? 0).ToString();
        _payDay.Text = (grant?.PayDay ?? 0).ToString();
        _loading = false;
    }

    /// <summary>
    /// Exposes MakeToken to code outside this class.
    /// </summary>
    internal void MakeTokenForShots() => MakeToken();

    private void MakeToken()
    {
        if (Grant(true) is not { } grant) return;
        var token = grant.NewToken();            // the only time it's plaintext
        // Any whole number from 1 to 65535 in the box is used, otherwise ApiServer.DefaultPort;
        // for example, "abc" or "70000" gives the default port.
        int port = int.TryParse(_port.Text, out var x) && x is > 0 and < 65536 ? x : ApiServer.DefaultPort;
        // The server name comes from the first word of the avatar name, lowercased with everything
        // but letters and digits removed: "Test Avatar" gives "mc-test".
        var name = "mc-" + new string(grant.Avatar.Split('.', ' ')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        _tokenBox.Text = token;
        var host = ApiServer.ParseAddress(_address.Text, out _) is { } ip ? ApiServer.ConnectHost(ip) : "127.0.0.1";
        _claudeBox.Text = $"claude mcp add --transport http {name} http://{host}:{port}/mcp --header \"Authorization: Bearer {token}\"";
        // APPIMAGE is set when the program runs from an AppImage, and that outer file path is what
        // must be launched, not the process path inside the mount.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        // Escapes for a JSON string. Backslashes are doubled before quotes are escaped, since the
        // other order would double the backslash just added: C:\App\x.exe becomes C:\\App\\x.exe.
        var command = (string.IsNullOrEmpty(appImage) ? Environment.ProcessPath ?? "FenraLin" : appImage)
            .Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Doubled braces in the interpolated strings produce literal JSON braces, and the config
        // runs the program with --mcp and passes the token in MC_API_TOKEN.
        _stdioBox.Text =
            $"{{\n  \"mcpServers\": {{\n    \"{name}\": {{\n      \"command\": \"{command}\",\n      \"args\": [\"--mcp\"],\n"
            + $"      \"env\": {{ \"MC_API_TOKEN\": \"{token}\" }}\n    }}\n  }}\n}}";
        _shown.IsVisible = true;
        if (_on.IsChecked != true) _on.IsChecked = true;   // a token for a server that's off is a dead end
        // Show refreshes the token status and buttons, so the button now reads "Make a new token"
        // and Revoke is enabled.
        Show();
    }

    /// <summary>
    /// Validates (a typo here could lock the feature away), keeps the grants that differ from the
    /// defaults, and returns a warning if the port or the address can't be used (the text stays as it is).
    /// </summary>
    public string? Apply(Preferences p)
    {
        // The switch is always saved, while the port and address are saved only when they are
        // valid.
        p.ApiEnabled = _on.IsChecked == true;
        string? warn = null;
        // Apply accepts only 1024 to 65535; "80", for example, leaves the old port in place and
        // produces the warning.
        if (int.TryParse(_port.Text?.Trim(), out var port) && port is >= 1024 and <= 65535) p.ApiPort = port;
        else warn = $"The API port has to be a number from 1024 to 65535; it stays {p.ApiPort}.";
        if (ApiServer.ParseAddress(_address.Text, out var addrError) is { } ip) p.ApiAddress = ip.ToString();
        else warn = (warn == null ? "" : warn + " ") + $"The API address: {addrError}. It stays {p.ApiAddress}.";
        var d = new ApiGrant();
        // Keeps a grant only if it differs from a fresh one in at least one way: it has a token
        // hash, its permission set differs from the defaults, it logs in when needed, or it has a
        // flood or payment limit other than the default. Grants created just by clicking and then
        // set back to the defaults are dropped.
        p.ApiGrants = _grants.Where(g => g.TokenHash.Length > 0
                                         || !g.Allow.ToHashSet().SetEquals(ApiPermission.Defaults())
                                         || g.LoginWhenNeeded
                                         || g.FloodPerMinute != d.FloodPerMinute
                                         || g.FloodLocalPerMinute != d.FloodLocalPerMinute
                                         || g.PayEach != 0 || g.PayDay != 0).ToList();
        return warn;
    }

    private void AddressChanged()
    {
        // The warning shows only for an address that parses and is not loopback; text that does
        // not parse hides it.
        _addressWarning.IsVisible = ApiServer.ParseAddress(_address.Text, out _) is { } ip && !System.Net.IPAddress.IsLoopback(ip);
    }

    private void FloodChanged()
    {
        // Skips during Show; otherwise it creates the grant so the first edit for an avatar is
        // kept.
        if (_loading || Grant(true) is not { } g) return;
        // Text that is not a whole number of zero or more is ignored, so the grant keeps its last
        // valid value while the box shows what was typed.
        if (int.TryParse(_floodIm.Text?.Trim(), out var im) && im >= 0) g.FloodPerMinute = im;
        if (int.TryParse(_floodLocal.Text?.Trim(), out var local) && local >= 0) g.FloodLocalPerMinute = local;
    }

    private void MoneyChanged()
    {
        // Same rules as FloodChanged: skipped while loading, and invalid or negative input leaves
        // the saved limit unchanged.
        if (_loading || Grant(true) is not { } g) return;
        if (int.TryParse(_payEach.Text?.Trim(), out var each) && each >= 0) g.PayEach = each;
        if (int.TryParse(_payDay.Text?.Trim(), out var day) && day >= 0) g.PayDay = day;
    }
}
