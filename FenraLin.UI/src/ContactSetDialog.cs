/*
 * Lets the user name a contact set, give it a tag colour and choose whether its members' messages
 * raise notices. The constructor fills the controls from the set being edited, or leaves them
 * blank when making a new one. OnOk checks the name and any typed colour, and it copies the
 * results into the public properties only once every check passes. A failed check warns and
 * returns early, leaving the properties at their previous values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>A set's own settings: its name, its tag colour and its notices setting.</summary>
internal sealed class ContactSetDialog : NcDialog
{
    /// <summary>Colours that come up sensible against either a light or a dark background.</summary>
    static readonly (string Name, string Hex)[] Colours =
    {
        ("None", ""), ("Red", "#E05050"), ("Orange", "#E08A30"), ("Gold", "#C8A82C"), ("Green", "#3FAF5A"),
        ("Teal", "#2FA8A0"), ("Blue", "#4A8FE0"), ("Purple", "#9B6BD8"), ("Pink", "#D860A8"), ("Gray", "#8A8A8A"),
    };

    readonly TextBox _name = new() { UseFloatingWatermark = false }, _hex = new() { Width = 90 };
    readonly ComboBox _colour = new();
    readonly RadioButton _default, _on, _off;
    /// <summary>
    /// Checked in OnOk while ignoring case, so "friends" clashes with a taken "Friends".
    /// </summary>
    readonly IReadOnlyCollection<string> _taken;

    public string SetName { get; private set; } = "";
    public string Colour { get; private set; } = "";
    public string Notices { get; private set; } = "";

    /// <summary>Edits a set, or makes one when set is null; otherNames are the names already taken.</summary>
    public ContactSetDialog(ContactSet? set, IReadOnlyCollection<string> otherNames) : base(set == null ? "New contact set" : "Set " + set.Name, 520)
    {
        _taken = otherNames;
        AddLabel("Name:");
        _name.Text = set?.Name ?? "";
        Add(_name);

        AddLabel("Tag colour (a name's colour wherever a member is listed):");
        foreach (var (name, hex) in Colours)
            _colour.Items.Add(new ComboBoxItem { Content = name, Tag = hex });
        // A colour of the list is picked there; any other stays typed in the box beside it.
        var listed = Array.FindIndex(Colours, c => c.Hex.Equals(set?.Color ?? "", StringComparison.OrdinalIgnoreCase));
        // FindIndex gives -1 for a colour not in the list; Math.Max turns that into "None", and
        // the next line shows the colour in the hex box instead. For example, "#123456" shows None
        // plus "#123456", while "#e05050" picks Red because the match ignores case.
        _colour.SelectedIndex = Math.Max(0, listed);
        if (listed < 0) _hex.Text = set?.Color ?? "";
        var colourRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        colourRow.Children.Add(_colour);
        colourRow.Children.Add(new TextBlock { Text = "or #", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        colourRow.Children.Add(_hex);
        Add(colourRow);

        AddLabel("Notices (toasts and sounds) for the members' messages:");
        // Only a null setting or "default" checks this box; any other unknown word checks none,
        // and OnOk then saves "default".
        _default = Add(new RadioButton { GroupName = "notices", Content = "As the preferences say", IsChecked = set?.Notices is null or "default" });
        _on = Add(new RadioButton { GroupName = "notices", Content = "Always", IsChecked = set?.Notices == "on" });
        _off = Add(new RadioButton { GroupName = "notices", Content = "Never", IsChecked = set?.Notices == "off" });

        Ok.Content = "Save";
        AddButtons();
        // Selecting the whole name lets typing replace it straight away.
        Opened += FocusName;
    }

    protected override void OnOk()
    {
        var name = (_name.Text ?? "").Trim();
        if (name.Length == 0) { Warn("A set needs a name."); return; }
        if (_taken.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { Warn($"There's a set called {name} already."); return; }
        var typed = (_hex.Text ?? "").Trim();
        // A leading '#' is optional, but exactly six hex digits are required, so a short form such
        // as "#F00" is refused.
        if (typed.Length > 0 && !Regex.IsMatch(typed, "^#?[0-9A-Fa-f]{6}$")) { Warn("A color is six hex digits, like #4A8FE0."); return; }
        SetName = name;
        // A typed colour wins over the list and is normalised, so "4a8fe0" becomes "#4A8FE0".
        // Without one, the picked item's Tag is used, which is "" for None.
        Colour = typed.Length > 0 ? "#" + typed.TrimStart('#').ToUpperInvariant() : (_colour.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        Notices = _on.IsChecked == true ? "on" : _off.IsChecked == true ? "off" : "default";
        base.OnOk();
    }

    void Warn(string text) => MessageDialog.Show(this, Title ?? "", text);

    void FocusName(object? sender, EventArgs e)
    {
        _name.Focus();
        _name.SelectAll();
    }
}
