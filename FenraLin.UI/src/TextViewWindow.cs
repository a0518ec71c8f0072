/*
 * Shows read-only text in a window with a title line, a status line and a function-key bar. The
 * constructor builds the layout and sends both F1–F10 presses and key-bar clicks into HandleKey.
 * HandleKey toggles wrapping, searches, saves, or calls the caller's details and item-list
 * delegates. SetText replaces the content in place while keeping the user's position, and
 * ShowItems enables F5 after construction. Search state lives in _search and in the TextBox
 * selection, so FindNext continues from whatever match is currently selected. Text is held with
 * "\n" line ends and converted back to the platform's line ending only when saved.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenraLin.UI;

internal sealed class TextViewWindow : Window
{
    private readonly TextBox _text;
    private readonly TextBlock _status = new();
    private readonly KeyBar _keys = new();
    private readonly string _name;
    private readonly string _ext;
    private string _search = "";

    public void SetText(string text, string source)
    {
        // Keep the view where the user has it; only a file that was showing
        // its end (viewing a log that's still growing) follows new lines.
        string old = _text.Text ?? "";
        // With an empty old text the bound is -1, so any caret counts as at the end; a caret on or
        // just after the last character also does.
        bool followsEnd = _text.CaretIndex >= old.Length - 1;
        int caret = _text.CaretIndex, selStart = _text.SelectionStart,
            selEnd = _text.SelectionEnd;
        // Line ends are normalised as in the constructor, so lengths, caret positions and search
        // offsets all stay in "\n" terms.
        _text.Text = text.Replace("\r\n", "\n");
        if (followsEnd)
            _text.CaretIndex = _text.Text.Length;
        else
        {
            // Restored positions are clamped because the new text may be shorter; e.g. a caret at
            // 500 in a new 300-character text lands at 300.
            _text.CaretIndex = Math.Min(caret, _text.Text.Length);
            _text.SelectionStart = Math.Min(selStart, _text.Text.Length);
            _text.SelectionEnd = Math.Min(selEnd, _text.Text.Length);
        }
        // Counted on the raw text, so "a\nb" gives 2 lines and an empty text gives 1.
        int lines = text.Count(c => c == '\n') + 1;
        _status.Text = $"{lines:N0} lines · {text.Length:N0} characters · {source}";
    }

    /// <summary>Open with the caret at the end of the text (log files follow new lines).</summary>
    public bool StartAtEnd { get; set; }

    /// <summary>
    /// Set by ShowItems; while it is null, F5 does nothing.
    /// </summary>
    private Func<Task>? _items;

    /// <summary>Notecards can carry embedded inventory items; F5 lists them.</summary>
    public void ShowItems(int count, Func<Task> open)
    {
        // The note is appended to the current status, so a later SetText, search message or save
        // message replaces it.
        _items = open;
        _keys.Set(5, "Items", true);
        _status.Text += $" · {count} embedded item(s): F5 lists them";
    }

    /// <summary>
    /// When non-null, F9 shows this message in the status line instead of opening a save dialog.
    /// </summary>
    private readonly string? _cantSave;

    public TextViewWindow(string name, string location, string text, string source,
        bool isScript = false, Func<Task>? showDetails = null, string? cantSave = null)
    {
        _name = name;
        _cantSave = cantSave;
        // The extension feeds both the suggested file name and the save dialog's default
        // extension.
        _ext = isScript ? ".lsl" : ".txt";
        Title = name + " (FenraLin viewer)";
        Width = 1100; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.Back;

        var title = new TextBlock { Text = $" {name}   ·   {location} ",
            Background = Nc.CursorBack, Foreground = Nc.CursorText,
            FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize,
            TextTrimming = TextTrimming.CharacterEllipsis };
        _text = new TextBox
        {
            Text = text.Replace("\r\n", "\n"),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Nc.MonoFamily,
            FontSize = Nc.FontSize,
            Background = Nc.Back,
            Foreground = Nc.Text,
            CaretBrush = Nc.Header,
            SelectionBrush = Nc.CursorBack,
            SelectionForegroundBrush = Nc.CursorText,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(8, 4)
        };
        // Keep the hover and focus states in the screen colours.
        foreach (string key in new[] {
            "TextControlBackgroundPointerOver", "TextControlBackgroundFocused" })
            _text.Resources[key] = Nc.Back;
        foreach (string key in new[] {
            "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
            _text.Resources[key] = Nc.Text;

        int lines = text.Count(c => c == '\n') + 1;
        _status.FontFamily = Nc.MonoFamily; _status.FontSize = Nc.FontSize;
        _status.Foreground = Nc.StatusText; _status.Background = Nc.Screen;
        _status.Padding = new Avalonia.Thickness(4, 1);
        _status.Text = $"{lines:N0} lines · {text.Length:N0} characters · {source}";

        // The Details and Save labels follow whether their action can run: a details callback
        // exists, or no refusal message was given.
        _keys.Set(1, "Details", showDetails is not null);
        _keys.Set(2, "Wrap", true);
        _keys.Set(3, "Quit", true);
        // Keys without an action get blank labels.
        _keys.Set(4, ""); _keys.Set(5, ""); _keys.Set(6, ""); _keys.Set(8, "");
        _keys.Set(7, "Search", true);
        _keys.Set(9, "Save", cantSave is null);
        _keys.Set(10, "Quit", true);
        // Clicks always pass shift as false, so the Shift+F7 next-match step is reachable only
        // from the keyboard.
        _keys.KeyClicked += k => _ = HandleKey(k, false, showDetails);

        var panel = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(_keys, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        panel.Children.Add(title);
        panel.Children.Add(_keys);
        panel.Children.Add(_status);
        // Added last, the text box fills the space the docked children leave; _keys is added
        // before _status, so the key bar sits at the very bottom with the status line above it.
        panel.Children.Add(_text);
        Content = panel;

        // Tunnel routing lets the window see keys before the focused TextBox; only Escape and
        // F1–F10 are marked handled, so other keys still move the caret and selection.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Escape:
                    Close(); e.Handled = true; break;
                case >= Key.F1 and <= Key.F10:
                    // F1–F10 are consecutive Key values, so subtracting F1 and adding one gives
                    // key numbers 1–10; e.g. F7 becomes 7.
                    e.Handled = true; await HandleKey(e.Key - Key.F1 + 1, shift, showDetails); break;
            }
        }, RoutingStrategies.Tunnel);

        Opened += (_, _) =>
        {
            _text.Focus();
            // StartAtEnd is read only here, so it must be set before the window opens.
            _text.CaretIndex = StartAtEnd ? (_text.Text ?? "").Length : 0;
        };
    }

    private async Task HandleKey(int key, bool shift, Func<Task>? showDetails)
    {
        switch (key)
        {
            // Without a details callback, F1 matches no case and does nothing.
            case 1 when showDetails is not null: await showDetails(); break;
            case 2: _text.TextWrapping = _text.TextWrapping == TextWrapping.Wrap
                    ? TextWrapping.NoWrap : TextWrapping.Wrap; break;
            case 3 or 10: Close(); break;
            case 5: if (_items is not null)
                {
                    await _items();
                    _text.Focus(); // back from the list window
                }
                break;
            case 7: // Search; Shift+F7: next match
                // Shift+F7 with no earlier search term falls through to the prompt.
                if (shift && _search.Length > 0)
                    FindNext();
                else
                {
                    string? s = await InputDialog.Ask(this, "Search", "Find text:",
                        _search, false);
                    // A cancelled or empty answer keeps the previous search term.
                    if (!string.IsNullOrEmpty(s))
                    {
                        _search = s;
                        FindNext();
                    }
                    _text.Focus(); // the dialog takes the keyboard; put it back
                }
                break;
            case 9:
                if (_cantSave is not null) _status.Text = _cantSave;
                else await SaveAsync();
                break;
        }
    }

    private void FindNext(bool fromStart = false)
    {
        string text = _text.Text ?? "";
        // Starting from the larger selection edge skips past the match that is already selected,
        // so repeated calls step through the text.
        int from = fromStart ? 0 :
            Math.Max(_text.SelectionEnd, _text.SelectionStart);
        int at = text.IndexOf(_search, from, StringComparison.OrdinalIgnoreCase);
        // The search wraps around: if nothing is found after the selection, it runs again from the
        // start. In "abcab" with "ab" selected at 3–5, the search from 5 fails and the retry finds
        // 0.
        if (at < 0 && from > 0)
            at = text.IndexOf(_search, 0, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            _status.Text = $"\"{_search}\" not found.";
            return;
        }
        _text.SelectionStart = at;
        _text.SelectionEnd = at + _search.Length;
        _text.CaretIndex = at + _search.Length;
        // The line number is the count of line breaks before the match, plus one.
        int line = text.AsSpan(0, at).Count('\n') + 1;
        _status.Text = $"\"{_search}\" at line {line:N0}.   Shift+F7 for the next one.";
    }

    private async Task SaveAsync()
    {
        // Each character not allowed in file names becomes '_'; a name left empty after trimming
        // falls back to "notecard".
        string safe = string.Concat(_name.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save text",
            SuggestedFileName = (safe.Length > 0 ? safe : "notecard") + _ext,
            DefaultExtension = _ext.TrimStart('.')
        });
        // Null means the picker was cancelled.
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        // The writer is disposed before the stream, so its buffer is flushed into the file first.
        await using var w = new StreamWriter(stream);
        // Converts the stored "\n" line ends back to the platform's line ending.
        await w.WriteAsync((_text.Text ?? "").Replace("\n", Environment.NewLine));
        _status.Text = "Saved to " + file.Name + ".";
    }
}
