using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;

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
    readonly IReadOnlyCollection<string> _taken;

    public string SetName { get; private set; } = "";
    public string Colour { get; private set; } = "";
    public string Notices { get; private set; } = "";

    protected override void OnOk()
    {
        var name = (_name.Text ?? "").Trim();
        if (name.Length == 0) { Warn("A set needs a name."); return; }
        // A new name may not equal an existing set's name in any case.
        if (_taken.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { Warn($"There's a set called {name} already."); return; }
        var typed = (_hex.Text ?? "").Trim();
        // The leading # is optional; three-digit or eight-digit forms are refused here.
        if (typed.Length > 0 && !Regex.IsMatch(typed, "^#?[0-9A-Fa-f]{6}$")) { Warn("A color is six hex digits, like #4A8FE0."); return; }
        SetName = name;
        // A typed colour wins over the list. It is stored as # and six upper-case digits, so
        // "4a8fe0" becomes "#4A8FE0".
        Colour = typed.Length > 0 ? "#" + typed.TrimStart('#').ToUpperInvariant() : (_colour.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // With neither radio button checked the set keeps the default notices setting.
        Notices = _on.IsChecked == true ? "on" : _off.IsChecked == true ? "off" : "default";
        base.OnOk();
    }

    /// <summary>
    /// The warning is not awaited: OK returns before the user dismisses it, and the dialog stays
    /// open.
    /// </summary>
    void Warn(string text) => MessageDialog.Show(this, Title ?? "", text);

    void FocusName(object? sender, EventArgs e)
    {
        _name.Focus();
        _name.SelectAll();
    }
}
