/*
 * Builds a dialog that asks what kind of item to create, what to name it and, for a gesture, its
 * trigger, replacement text and starting state. Checking a radio button calls Pick, which sets
 * Kind, shows or hides the gesture fields, relabels the OK button and swaps the suggested name.
 * The constructor calls Pick once after every control exists. OnOk then copies the trimmed inputs
 * into the remaining public properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenraLin.UI;

/// <summary>
/// Asks what new thing the file menu's "New" makes (Notecard / Script / Gesture) and under what name (and, for a gesture, its trigger, what it says
/// and whether it starts active)
/// </summary>
internal sealed class NewItemDialog : NcDialog
{
    private static readonly (string Kind, string Label, string Suggested)[] Kinds =
    [
        ("notecard", "Notecard: write it now, in the editor (made when you save)", "New Note"),
        ("script", "Script: made with a short starting script, then opens in the editor", "New Script"),
        ("gesture", "Gesture: a word you type in chat, and what's said in its place", "New Gesture")
    ];

    private readonly List<Avalonia.Controls.RadioButton> _kinds;
    private readonly TextBox _name, _trigger, _replace;
    private readonly CheckBox _active;
    private readonly StackPanel _gesture;
    private string _suggested;

    public string Kind { get; private set; } = "notecard";
    public string ItemName { get; private set; } = "";
    public string Trigger { get; private set; } = "";
    public string ReplaceWith { get; private set; } = "";
    public bool StartActive { get; private set; }

    /// <summary>Something new in the folder at path; lastKind is what was made last time, picked again.</summary>
    public NewItemDialog(string path, string? lastKind) : base("New in " + path, 620)
    {
        // Any lastKind that is not one of the three kinds, including null, falls back to notecard.
        var kind = Kinds.Any(k => k.Kind == lastKind) ? lastKind! : "notecard";
        AddLabel("Make a new:");
        _kinds = new();
        foreach (var (k, label, _) in Kinds)
        {
            var r = Add(new Avalonia.Controls.RadioButton { GroupName = "kind", Content = label, IsChecked = k == kind });
            // A radio button also raises this event when it is unchecked, so only the newly
            // checked button calls Pick.
            r.IsCheckedChanged += (_, _) => { if (r.IsChecked == true) Pick(k); };
            _kinds.Add(r);
        }
        AddLabel("Name:");
        // This holds the suggestion currently shown, so Pick can later tell whether the user has
        // edited the name.
        _suggested = Kinds.First(k => k.Kind == kind).Suggested;
        _name = Add(new TextBox { Text = _suggested });

        _gesture = Add(new StackPanel { Spacing = 4 });
        _gesture.Children.Add(new TextBlock { Text = "Trigger (what you type in chat, like /wave):", Margin = new(0, 6, 0, 0) });
        _trigger = new TextBox();
        _gesture.Children.Add(_trigger);
        _gesture.Children.Add(new TextBlock { Text = "Said in its place (empty: nothing is said):", Margin = new(0, 6, 0, 0) });
        _replace = new TextBox();
        _gesture.Children.Add(_replace);
        _active = new CheckBox { Content = "Start it active", IsChecked = true };
        _gesture.Children.Add(_active);

        AddButtons();
        // This runs last because Pick touches _gesture, _name and the OK button. The handlers
        // never fired during setup, since IsChecked was set before they were attached.
        Pick(kind);
        Opened += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    private void Pick(string kind)
    {
        Kind = kind;
        _gesture.IsVisible = kind == "gesture";
        Ok!.Content = kind == "notecard" ? "Write…" : "Make";
        var suggested = Kinds.First(k => k.Kind == kind).Suggested;
        // For example, switching from script to gesture while the box still reads "New Script"
        // changes it to "New Gesture", but a typed name is kept.
        if ((_name.Text ?? "").Trim() == _suggested) _name.Text = suggested;      // still the suggestion, not something the user typed
        _suggested = suggested;
    }

    protected override void OnOk()
    {
        var name = (_name.Text ?? "").Trim();
        name = name.Length > 0 ? name : _suggested;
        // An empty name falls back to the suggestion. A 70-character name keeps only its first 63
        // characters.
        ItemName = name.Length > 63 ? name[..63] : name;              // the region's item name limit
        Trigger = (_trigger.Text ?? "").Trim();
        // Unlike the trigger, the replacement text is kept exactly as typed, with surrounding
        // spaces.
        ReplaceWith = _replace.Text ?? "";
        StartActive = _active.IsChecked == true;
    }
}
