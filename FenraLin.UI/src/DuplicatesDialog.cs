/*
 * Collects the options for a duplicate search and exposes them as properties that the caller reads
 * after the dialog closes. The options are a mode from the fixed Modes table, an item type, a
 * scope, switches for Trash and for marking, and a list of folder names to leave out. Update ties
 * the other controls to the chosen mode: it shows the mode's note, disables the type list for
 * folder hunts and resets the mark box. The scope list gets a second entry only when a current
 * folder name is given, and CurrentFolderOnly tests for that entry by its index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>Ask for the kind of duplicate hunt and how to run it.</summary>
internal sealed class DuplicatesDialog : NcDialog
{
    private readonly ComboBox _mode, _type, _scope;
    private readonly CheckBox _trash, _mark;
    private readonly TextBlock _note;
    private readonly TextBox _leaveOut;

    /// <summary>Folder names to leave out of the search, as the viewer stores them.</summary>
    public string LeaveOut => _leaveOut.Text?.Trim() ?? "";

    /// <summary>
    /// The combo's rows are built from this array in order, and Update, Mode and ModeLabel index it
    /// by the combo's position, so a row's position is its mode. Entry 0 is the default.
    /// </summary>
    private static readonly (string Label, DupMode Mode, string Note)[] Modes =
    {
        ("Identical folders (same product twice)", DupMode.Folders,
         "Whole folders whose contents match all the way down. The safest to clean up."),
        ("Identical items (true copies)", DupMode.Asset,
         "Same content. Bundled extras (alphas, landmarks, notecards) show up here a lot. Objects and no-mod items can't be compared this way."),
        ("Similar name, same creator", DupMode.SimilarName,
         "Ignores case and endings like \" (copy)\", \" 2\", \"#3\". Catches redeliveries, and some near-misses: look before you delete."),
        ("Same name in the same folder", DupMode.SameFolder,
         "Same name and type side by side in one folder."),
    };

    /// <summary>
    /// Entry 0 is the "All types" row with a null Type. Each later row pairs the caller's display
    /// name with its type string.
    /// </summary>
    private readonly List<(string Label, string? Type)> _types;

    public DuplicatesDialog(IEnumerable<(string name, string type)> types, string? currentFolder,
        string leaveOut = "")
        : base("Find duplicates", 560)
    {
        _types = new List<(string, string?)> { ("All types", null) };
        // The caller's pairs keep their order, after the catch-all row.
        _types.AddRange(types.Select(t => (t.name, t.type)));

        AddLabel("Look for:");
        _mode = Add(new ComboBox
        {
            ItemsSource = Modes.Select(m => m.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        });
        _note = Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Note });
        _mode.SelectionChanged += (_, _) => Update();

        AddLabel("Type:");
        _type = Add(new ComboBox
        {
            ItemsSource = _types.Select(t => t.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        });

        AddLabel("Look in:");
        var scopes = new List<string> { "Whole inventory" };
        // With a null folder there is one scope, so index 1 can't be chosen and CurrentFolderOnly
        // stays false.
        if (currentFolder != null) scopes.Add("Current folder: " + currentFolder);
        _scope = Add(new ComboBox { ItemsSource = scopes, SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });

        _trash = Add(new CheckBox { Content = "Leave out Trash", IsChecked = true });
        _mark = Add(new CheckBox
        {
            Content = "Mark the extra copies (keeps one of each, never a worn or outfit copy)",
            IsChecked = true,
        });
        AddLabel("Leave out folders named:");
        _leaveOut = Add(new TextBox
        {
            Text = leaveOut,
            PlaceholderText = "e.g. HUD, Alpha, Reborn, Avalon",
        });
        AddLabel("Folders you repeat on purpose, like the HUD or Alpha folder inside every " +
                 "product: left out with what's in them. Comma-separated, * and ? work, " +
                 "case doesn't matter. A whole product unpacked twice is still found. " +
                 "Remembered, and used by the Duplicates report too.", Note);

        // Runs after every control exists, because it writes _note, _type and _mark. It sets the
        // first mode's note and re-applies the mark default for that mode.
        Update();
        Ok.Content = "Find";
        AddButtons();
        Opened += (_, _) => _mode.Focus();
    }

    private void Update()
    {
        // Math.Max turns a SelectedIndex of -1 (no selection) into 0, so the first mode is used.
        // The properties below use the same guard.
        var m = Modes[Math.Max(0, _mode.SelectedIndex)];
        _note.Text = m.Note;
        _type.IsEnabled = m.Mode != DupMode.Folders;
        // Changing mode resets the mark box: on for Asset and Folders, off for SimilarName and
        // SameFolder, whose matches need a look before deleting.
        _mark.IsChecked = m.Mode is DupMode.Asset or DupMode.Folders;
    }

    public DupMode Mode => Modes[Math.Max(0, _mode.SelectedIndex)].Mode;
    public string ModeLabel => Modes[Math.Max(0, _mode.SelectedIndex)].Label;
    /// <summary>
    /// Folder mode gives null whatever the disabled type list still shows.
    /// </summary>
    public string? TypeName => Mode == DupMode.Folders ? null : _types[Math.Max(0, _type.SelectedIndex)].Type;
    public bool CurrentFolderOnly => _scope.SelectedIndex == 1;
    public bool SkipTrash => _trash.IsChecked == true;
    public bool MarkExtras => _mark.IsChecked == true;
}
