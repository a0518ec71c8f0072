/*
 * Edits a notecard or script text in a window and hands back the edited text as the window's close
 * result, or null when there is nothing to save. Line endings are turned into "\n" both when the
 * text is loaded and when it is read back, so comparing against the loaded text tells whether
 * anything changed; that comparison drives the status line, the quit prompt and the Closing guard.
 * A notecard save closes the window with the text. A script save awaits the supplied callback with
 * the text and the Mono flag, keeps the window open, and fills the error list and status line from
 * the result. Function keys reach HandleKey both from the key bar and from a window-level
 * tunneling handler.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// A small text editor for the things you open with NEDIT: notecards,
/// and — with a save function for scripts — LSL scripts.
///
/// A script is handed to that save function, and the grid's errors come
/// back and are listed under the editor with the line and column of each
/// one; double‑click an error to go to it.
/// </summary>
internal sealed class NotecardEditWindow : Window
{
    /// <summary>
    /// Counted in UTF-8 bytes, not characters, and checked before both kinds of save.
    /// </summary>
    private const int MaxBytes = 63000;     // a notecard's practical limit

    /// <summary>"(12, 37) : ERROR : Syntax error" — position and the rest.</summary>
    private static readonly Regex ErrorAt = new(@"^\((\d+),\s*(\d+)\)\s*:\s*(?:ERROR\s*:\s*)?(.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Null means notecard mode; every script-only branch tests this.
    /// </summary>
    private readonly Func<string, bool, Task<ScriptResult>>? _saveScript;
    /// <summary>
    /// The text last treated as saved; Changed compares against it, and a successful script save
    /// moves it.
    /// </summary>
    private string _original;
    private string _search = "";
    /// <summary>
    /// The server's message is shown only while the editor text still equals _resultFor, so any
    /// edit after a save hides the message.
    /// </summary>
    private string _result = "";
    private string _resultFor = "";
    /// <summary>
    /// Set only by Finish, so the Closing handler lets that close through without asking.
    /// </summary>
    private bool _closingAllowed;
    private bool _mono;
    /// <summary>
    /// Stops a second save starting while one is still awaiting the grid, for example F2 followed
    /// by Ctrl+S.
    /// </summary>
    private bool _saving;
    private readonly string _note;

    private readonly TextBox _text;
    private readonly TextBlock _status;
    private readonly KeyBar _keys = new();
    private readonly ListBox _errors = new() { IsVisible = false, MaxHeight = 150 };

    public NotecardEditWindow(string name, string location, string text, string note,
                              Func<string, bool, Task<ScriptResult>>? saveScript = null,
                              bool mono = true)
    {
        _saveScript = saveScript;
        _mono = mono;
        _original = text.Replace("\r\n", "\n");
        Title = $"Editing {name}";
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.Back;

        var title = new TextBlock
        {
            Text = $" {(saveScript != null ? "EDIT SCRIPT" : "EDIT")}  {name}   ·   {location} ",
            Background = Nc.CursorBack, Foreground = Nc.CursorText,
            FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };

        _text = new TextBox
        {
            Text = _original, AcceptsReturn = true, AcceptsTab = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize,
            Background = Nc.Back, Foreground = Nc.Folder,
            CaretBrush = Nc.Header, SelectionBrush = Nc.CursorBack,
            SelectionForegroundBrush = Nc.CursorText,
            BorderThickness = new Avalonia.Thickness(0), Padding = new Avalonia.Thickness(8, 4)
        };
        _text.Resources["TextControlBackgroundPointerOver"] = Nc.Back;
        _text.Resources["TextControlBackgroundFocused"] = Nc.Back;
        _text.Resources["TextControlForegroundPointerOver"] = Nc.Folder;
        _text.Resources["TextControlForegroundFocused"] = Nc.Folder;
        // Every keystroke rebuilds the status line, so the modified flag and byte count stay
        // current.
        _text.TextChanged += (_, _) => UpdateStatus();

        _status = new TextBlock
        {
            FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize,
            Foreground = Nc.StatusText, Background = Nc.Screen,
            Padding = new Avalonia.Thickness(4, 1)
        };
        _note = note;

        UpdateStatus();

        _keys.Set(1, "");
        _keys.Set(2, "Save", true);
        _keys.Set(3, "");
        _keys.Set(4, "");
        // Script language — F5 switches it; the save serves the rest.
        _keys.Set(5, saveScript != null ? _mono ? "Mono" : "LSL2" : "", saveScript != null);
        _keys.Set(6, "");
        _keys.Set(7, "Search", true);
        _keys.Set(8, "");
        _keys.Set(9, "");
        _keys.Set(10, "Quit", true);
        // Clicks always pass shift as false, so only the keyboard's Shift+F7 repeats a search
        // without asking.
        _keys.KeyClicked += k => _ = HandleKey(k, false);

        // Errors land here, each one clickable to the spot it was reported at.
        _errors.Background = Nc.Screen;
        _errors.Foreground = Nc.NoCopy;
        _errors.FontFamily = Nc.MonoFamily;
        _errors.FontSize = Nc.FontSize - 1;
        _errors.DoubleTapped += (_, _) => GoToError();
        _errors.KeyDown += (_, e) => { if (e.Key == Key.Enter) { GoToError(); e.Handled = true; } };

        var root = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(_keys, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(_errors, Dock.Bottom);
        root.Children.Add(title);
        root.Children.Add(_keys);
        root.Children.Add(_status);
        root.Children.Add(_errors);
        // Added last so the DockPanel gives the editor all the space the docked bars leave.
        root.Children.Add(_text);
        Content = root;

        // Catch the function keys wherever the focus is — even the error lines.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                // Tunnel routing lets the window see these keys before the TextBox does. F1 to F10
                // map to 1 to 10, for example F7 gives 7.
                case >= Key.F1 and <= Key.F10: e.Handled = true; await HandleKey(e.Key - Key.F1 + 1, shift); break;
                case Key.Escape: e.Handled = true; await QuitAsync(); break;
                case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.Control): e.Handled = true; await SaveAsync(); break;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // When there are unsaved changes the close is cancelled before the await, and QuitAsync
        // asks instead; Finish sets _closingAllowed so the next close goes through.
        Closing += async (_, e) =>
        {
            if (_closingAllowed || !Changed) return;
            e.Cancel = true;
            await QuitAsync();
        };
        Opened += (_, _) =>
        {
            _text.Focus();
            _text.CaretIndex = 0;
        };
    }

    private string Current => (_text.Text ?? "").Replace("\r\n", "\n");
    private bool Changed => Current != _original;
    private int Bytes => System.Text.Encoding.UTF8.GetByteCount(Current);

    private void UpdateStatus()
    {
        var size = $"{Bytes:N0} / {MaxBytes:N0} bytes";
        // Past the limit the whole status line turns to the NoCopy colour.
        _status.Foreground = Bytes > MaxBytes ? Nc.NoCopy : Nc.StatusText;
        var compiled = _saveScript != null ? "  ·  " + (_mono ? "Mono" : "LSL2") + " (F5)" : "";
        var shown = _result.Length > 0 && Current == _resultFor ? "  ·  " + _result : "";
        _status.Text = $"{(Changed ? "● modified" : "unchanged")}  ·  {size}{compiled}  ·  F2 save{shown}  ·  {_note}";
    }

    private async Task HandleKey(int key, bool shift)
    {
        switch (key)
        {
            case 2: await SaveAsync(); break;
            case 10: await QuitAsync(); break;
            case 5:
                if (_saveScript != null)
                {
                    // Clears the old message because it came from a compile in the other language.
                    _mono = !_mono;
                    _keys.Set(5, _mono ? "Mono" : "LSL2", true);
                    _result = "";
                    UpdateStatus();
                }
                break;
            case 7:
                // Shift+F7 repeats the last term; without Shift, or with no term yet, the dialog
                // opens prefilled with the last term, and an empty answer keeps the old one.
                if (shift && _search.Length > 0) FindNext();
                else
                {
                    var s = await InputDialog.Ask(this, "Search", "Find text:", _search);
                    if (!string.IsNullOrEmpty(s)) { _search = s; FindNext(); }
                    _text.Focus();     // the dialog hands the focus back to nothing in particular
                }
                break;
        }
    }

    private async Task SaveAsync()
    {
        // Scripts never close on save; their own path keeps the window open.
        if (_saveScript != null) { await SaveScriptAsync(); return; }

        // An unchanged notecard closes with null, so the caller has nothing to write.
        if (!Changed) { Finish(null); return; }
        if (Bytes > MaxBytes)
        {
            await MessageDialog.Show(this, "Too long",
                $"Notecards are limited to about {MaxBytes:N0} bytes; this is {Bytes:N0}.");
            return;
        }
        Finish(Current);
    }

    /// <summary>
    /// Saves the script and shows what the server said: the errors, and where they are.
    /// </summary>
    private async Task SaveScriptAsync()
    {
        if (_saving) return;
        // Oversized text never reaches the callback.
        if (Bytes > MaxBytes)
        {
            await MessageDialog.Show(this, "Too long",
                $"Scripts are limited to about {MaxBytes:N0} bytes; this is {Bytes:N0}.");
            return;
        }

        _saving = true;
        var text = Current;
        // This text remains until UpdateStatus runs after the callback returns.
        _status.Text = "Saving… the grid compiles it";
        try
        {
            // If the callback throws, the finally block still clears _saving, but the exception
            // skips UpdateStatus and propagates.
            var result = await _saveScript!(text, _mono);
            ShowResult(result, text);
        }
        finally { _saving = false; }
        UpdateStatus();
    }

    /// <summary>What the server said about the script, with each error one line under the editor.</summary>
    internal void ShowResult(ScriptResult r, string savedText)
    {
        // Only a successful save moves the baseline; after a failed compile the text still counts
        // as modified.
        if (r.Saved) _original = savedText;     // it stays open
        _result = r.Message;
        _resultFor = savedText;
        _errors.Items.Clear();
        foreach (var e in r.Errors)
        {
            var m = ErrorAt.Match(e);
            _errors.Items.Add(new ListBoxItem
            {
                Content = m.Success ? $"line {int.Parse(m.Groups[1].Value) + 1}, col {int.Parse(m.Groups[2].Value) + 1}: {m.Groups[3].Value}" : e,
                Tag = m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null
            });
        }
        _errors.IsVisible = _errors.Items.Count > 0;
        if (_errors.Items.Count > 0)
        {
            // The first error is selected and the caret jumps straight to it.
            _errors.SelectedIndex = 0;
            GoToError();
        }
        UpdateStatus();
    }

    private void GoToError()
    {
        // Entries without a position tuple, such as unmatched messages, do nothing.
        if (_errors.SelectedItem is not ListBoxItem { Tag: (int line, int col) }) return;
        var text = _text.Text ?? "";
        int start = 0;
        // Skips one newline per line to find where zero-based line starts; if there are fewer
        // lines than that, start becomes -1 and then the end of the text.
        for (int i = 0; i < line && start >= 0; i++)
            start = text.IndexOf('\n', start) is int n && n >= 0 ? n + 1 : -1;
        if (start < 0) start = text.Length;
        var end = text.IndexOf('\n', start);
        if (end < 0) end = text.Length;
        _text.CaretIndex = Math.Min(start + col, end);
        _text.Focus();
    }

    private async Task QuitAsync()
    {
        if (!Changed) { Finish(null); return; }
        var what = _saveScript != null ? "script" : "notecard";
        var answer = await MessageDialog.Show(this, "Unsaved changes",
            $"Save your changes to the {what}?", "Save", "Discard", "Keep editing");
        // A script closes only if its save succeeded, which leaves Changed false; a failed compile
        // keeps it open with the errors listed.
        if (answer == "Save" && _saveScript != null)
        {
            await SaveScriptAsync();
            if (!Changed) Finish(null);     // it saved; otherwise it stays open
        }
        else if (answer == "Save") await SaveAsync();
        else if (answer == "Discard") Finish(null);
        else _text.Focus();
    }

    private void Finish(string? result)
    {
        // Must be set before Close, or the Closing handler would ask about unsaved changes again.
        _closingAllowed = true;
        Close(result);
    }

    private void FindNext()
    {
        var text = _text.Text ?? "";
        // Starts after the current selection, so repeated finds move forward through the text.
        int start = Math.Max(_text.SelectionEnd, _text.SelectionStart);
        int i = text.IndexOf(_search, start, StringComparison.OrdinalIgnoreCase);
        // Nothing after the caret, so the search wraps round to the beginning.
        if (i < 0 && start > 0) i = text.IndexOf(_search, 0, StringComparison.OrdinalIgnoreCase);
        // This message lasts only until the next UpdateStatus, which the next keystroke triggers.
        if (i < 0) { _status.Text = $"\"{_search}\" not found."; return; }
        _text.SelectionStart = i;
        _text.SelectionEnd = i + _search.Length;
        _text.CaretIndex = i + _search.Length;
    }
}
