/*
 * Lets the player manage an ordered list of filing rules, edit one rule at a time, and review what
 * the rules would move before anything happens. FilingRulesDialog changes the caller's rule list
 * in place and calls the save callback after each change. A new or edited rule goes through
 * FilingRuleDialog, and edits are only kept if that dialog is confirmed. Its OK button is labelled
 * Preview and is only enabled while some rule is on. FilingPreviewDialog lists the computed moves,
 * what was skipped and which rules could not run, and can only be confirmed when there is
 * something to move.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>Where a rule may send and find things.</summary>
internal sealed record PanelFolder(string Panel, InvFolder Folder, string Path);

/// <summary>The rules as a list: make, change, put in order, on and off.
/// Rules never move anything by themselves, only when someone runs them —
/// first the preview, then what the player tells us.</summary>
sealed class FilingRulesDialog : NcDialog
{
    /// <summary>
    /// This is the caller's own list, so every change here is a change to their rules. _save runs
    /// after each change so they can store it.
    /// </summary>
    readonly List<FilingRule> _rules;
    readonly Action _save;
    readonly IReadOnlyList<PanelFolder> _panels;
    readonly IReadOnlyList<(string Name, string Description)> _types;
    readonly ListBox _list;

    public FilingRulesDialog(List<FilingRule> rules, Action save,
                             IReadOnlyList<PanelFolder> panels,
                             IReadOnlyList<(string Name, string Description)> types)
        : base("Filing rules", 980)
    {
        _rules = rules;
        _save = save;
        _panels = panels;
        _types = types;
        _list = new ListBox { Height = 300, FontFamily = Nc.MonoFamily };

        AddLabel("Rules move things into place when you run them, never by themselves. "
            + "They run top to bottom; the first rule that matches something decides where "
            + "it goes. You'll see everything before it moves.");
        Add(_list);

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8,
                                 Margin = new Thickness(0, 6, 0, 0) };
        foreach ((string label, Func<Task> act) in new (string, Func<Task>)[]
        {
            ("New…", NewAsync), ("Edit…", EditAsync), ("On / off", Toggle),
            ("Move up", () => Shift(-1)), ("Move down", () => Shift(1)), ("Delete", DeleteAsync)
        })
        {
            Button b = new() { Content = label };
            b.Click += async (_, _) => await act();
            row.Children.Add(b);
        }
        Add(row);

        ((ContentControl)Ok).Content = "Preview…";
        AddButtons();
        _list.DoubleTapped += async (_, _) => await EditAsync();
        Refresh();
    }

    /// <summary>
    /// Rebuilds every row from _rules, then selects the requested index. Disabled rules are drawn
    /// in the note colour.
    /// </summary>
    void Refresh(int select = 0)
    {
        _list.Items.Clear();
        foreach (FilingRule r in _rules)
        {
            _list.Items.Add(new TextBlock
            {
                Text = $"{(r.Enabled ? "[x]" : "[ ]")} {r.Name}: {r.Summary()}",
                Foreground = r.Enabled ? Nc.DialogText : Note,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        if (_rules.Count == 0)
            _list.Items.Add(new TextBlock { Text = "No rules yet: New… makes one.", Foreground = Note });
        // The selection is clamped to a valid row. For example, after deleting the last of three
        // rules, Refresh(2) selects index 1.
        _list.SelectedIndex = _rules.Count == 0 ? -1 : Math.Clamp(select, 0, _rules.Count - 1);
        Ok.IsEnabled = _rules.Any(r => r.Enabled);
    }

    /// <summary>
    /// With no rules, the list holds only the hint row, which must not be taken for rule 0.
    /// </summary>
    int Selected => _rules.Count == 0 ? -1 : _list.SelectedIndex;

    async Task NewAsync()
    {
        FilingRule rule = new();
        // The new rule starts with the first panel's folder as its source and the second panel's
        // folder as its destination, if those panels exist.
        if (_panels.Count > 0)
        {
            rule.Source = _panels[0].Folder.Id.ToString();
            rule.SourcePath = _panels[0].Path;
        }
        if (_panels.Count > 1)
        {
            rule.Dest = _panels[1].Folder.Id.ToString();
            rule.DestPath = _panels[1].Path;
        }
        // The rule is only added if the dialog was confirmed, so cancelling leaves the list as it
        // was.
        if (!await new FilingRuleDialog(rule, _panels, _types).ShowAsync(this)) return;
        _rules.Add(rule);
        _save();
        Refresh(_rules.Count - 1);
    }

    async Task EditAsync()
    {
        if (Selected < 0) return;
        int i = Selected;
        // Serialising and then deserialising gives the dialog a separate copy to edit. The stored
        // rule is only replaced after OK, so Cancel leaves it unchanged.
        FilingRule copy = JsonSerializer.Deserialize<FilingRule>(
            JsonSerializer.Serialize(_rules[i]))!;
        if (!await new FilingRuleDialog(copy, _panels, _types).ShowAsync(this)) return;
        _rules[i] = copy;
        _save();
        Refresh(i);
    }

    Task Toggle()
    {
        if (Selected < 0) return Task.CompletedTask;
        int i = Selected;
        _rules[i].Enabled = !_rules[i].Enabled;
        _save();
        Refresh(i);
        return Task.CompletedTask;
    }

    Task Shift(int by)
    {
        // Swaps the selected rule with its neighbour and keeps it selected. For example, Move up
        // on index 0 gives j = -1, which is ignored.
        int i = Selected, j = i + by;
        if (i < 0 || j < 0 || j >= _rules.Count) return Task.CompletedTask;
        (_rules[i], _rules[j]) = (_rules[j], _rules[i]);
        _save();
        Refresh(j);
        return Task.CompletedTask;
    }

    async Task DeleteAsync()
    {
        if (Selected < 0) return;
        int i = Selected;
        if (!await MessageDialog.Confirm(this, "Delete rule",
            $"Delete the rule \"{_rules[i].Name}\"? (Nothing in your inventory changes.)")) return;
        _rules.RemoveAt(i);
        _save();
        // The same index is reselected, and Refresh clamps it when the last rule was the one
        // removed.
        Refresh(i);
    }
}

/// <summary>One rule: what it takes, from where, and where it puts it. OK writes the rule.</summary>
sealed class FilingRuleDialog : NcDialog
{
    readonly FilingRule _rule;
    readonly TextBox _name, _pattern, _creator, _desc, _sub;
    readonly ComboBox _source, _dest, _applies, _type;
    readonly CheckBox _below;
    readonly List<(string Id, string Path)> _places;
    readonly IReadOnlyList<(string Name, string Description)> _types;

    /// <summary>panels are the folders the rule can be pointed at; types are the item types there
    /// are (a label, and the type it stands for).</summary>
    public FilingRuleDialog(FilingRule rule, IReadOnlyList<PanelFolder> panels,
                            IReadOnlyList<(string Name, string Description)> types)
        : base("Filing rule", 720)
    {
        _rule = rule;
        _types = types;
        // The folders the rule has now come first, then those the panels show.
        _places = new();
        if (rule.Source.Length > 0) _places.Add((rule.Source, rule.SourcePath));
        if (rule.Dest.Length > 0 && rule.Dest != rule.Source) _places.Add((rule.Dest, rule.DestPath));
        foreach (var p in panels)
            if (!_places.Any(x => x.Id == p.Folder.Id.ToString())) _places.Add((p.Folder.Id.ToString(), p.Path));
        // The labels are in the same order as _places, so a combo box index points straight into
        // _places in OnOk.
        var placeLabels = _places.Select(p => p.Path).ToList();

        AddLabel("Name:");
        _name = Add(new TextBox { Text = rule.Name });
        AddLabel("Take from (open the folder in a panel to offer it here):");
        _source = Add(new ComboBox { ItemsSource = placeLabels, HorizontalAlignment = HorizontalAlignment.Stretch });
        // If the rule has no source, or its source is not among the places, FindIndex gives -1 and
        // nothing is selected.
        _source.SelectedIndex = _places.FindIndex(p => p.Id == rule.Source);
        _below = Add(new CheckBox { Content = "and the folders below it", IsChecked = rule.IncludeSubfolders });
        _applies = Add(new ComboBox { ItemsSource = new[] { "Items", "Folders", "Items and folders" }, SelectedIndex = (int)rule.Applies });

        AddLabel("Whose name has (empty: any; * and ? as wildcards, /…/ a regular expression):");
        _pattern = Add(new TextBox { Text = rule.NamePattern });
        AddLabel("Made by (part of the creator's name; empty: anyone):");
        _creator = Add(new TextBox { Text = rule.Creator });
        AddLabel("Of the type:");
        _type = Add(new ComboBox { ItemsSource = new[] { "Any" }.Concat(types.Select(t => t.Name)).ToList() });
        // The Any entry shifts every type down by one. A type that is not found gives -1 + 1 = 0,
        // which selects Any.
        _type.SelectedIndex = 1 + types.ToList().FindIndex(t => t.Description == rule.Type);
        AddLabel("Whose description has (empty: any):");
        _desc = Add(new TextBox { Text = rule.DescContains });

        AddLabel("Put into:");
        _dest = Add(new ComboBox { ItemsSource = placeLabels, HorizontalAlignment = HorizontalAlignment.Stretch });
        _dest.SelectedIndex = _places.FindIndex(p => p.Id == rule.Dest);
        AddLabel("In a folder there called (empty: straight in; [creator], [type], [year] and [month] fill in):");
        _sub = Add(new TextBox { Text = rule.Subfolder });

        AddButtons();
        Opened += (_, _) => _name.Focus();
    }

    protected override void OnOk()
    {
        var name = (_name.Text ?? "").Trim();
        // A blank name keeps the rule's existing name.
        if (name.Length > 0) _rule.Name = name;
        // With no place selected, the source or destination stays as it was.
        if (_source.SelectedIndex >= 0) (_rule.Source, _rule.SourcePath) = _places[_source.SelectedIndex];
        if (_dest.SelectedIndex >= 0) (_rule.Dest, _rule.DestPath) = _places[_dest.SelectedIndex];
        _rule.IncludeSubfolders = _below.IsChecked == true;
        // An empty selection (-1) is stored as 0, the first choice, Items.
        _rule.Applies = (FileWhat)Math.Max(0, _applies.SelectedIndex);
        _rule.NamePattern = (_pattern.Text ?? "").Trim();
        _rule.Creator = (_creator.Text ?? "").Trim();
        // Index 0 is "Any", stored as an empty type.
        _rule.Type = _type.SelectedIndex <= 0 ? "" : _types[_type.SelectedIndex - 1].Description;
        _rule.DescContains = (_desc.Text ?? "").Trim();
        _rule.Subfolder = (_sub.Text ?? "").Trim();
    }
}

/// <summary>What the rules would move, where to, and what they leave and why, before anything moves.</summary>
sealed class FilingPreviewDialog : NcDialog
{
    /// <summary>
    /// moves are the planned moves; skipped maps a reason to how many things it left in place;
    /// broken lists rules that could not run.
    /// </summary>
    public FilingPreviewDialog(InventoryModel model, List<FilingMove> moves, Dictionary<string, int> skipped, List<string> broken)
        : base("Filing: what would move", 980)
    {
        AddLabel(moves.Count == 0 ? "Nothing to move." : $"{moves.Count:N0} to move:");
        if (moves.Count > 0)
        {
            var lines = new List<string>();
            // The model is locked while PathOf turns each destination into a path, so all the
            // lines are built under one lock.
            lock (model)
                foreach (var m in moves)
                    lines.Add($"{m.Entry.Name}{(m.Entry.IsFolder ? "/" : "")}  →  {model.PathOf(m.Dest)}{(m.Subfolder is { } s ? "/" + s : "")}   ({m.Rule.Name})");
            Add(new ListBox { ItemsSource = lines, Height = 360, FontFamily = Nc.MonoFamily });
        }
        if (skipped.Count > 0)
            AddLabel("Left where they are: " + string.Join(", ", skipped.Select(kv => $"{kv.Value:N0} {kv.Key}")) + ".", Note);
        foreach (var b in broken) AddLabel("Not run: " + b + ".", Warning);
        Ok.Content = "Move them";
        // With nothing to move, OK stays disabled and only Cancel remains.
        Ok.IsEnabled = moves.Count > 0;
        AddButtons();
    }
}
