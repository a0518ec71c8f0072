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
        // Clamping keeps a selection after a delete at the end or a stale index; with no rules
        // nothing is selected, because the only row is the placeholder.
        _list.SelectedIndex = _rules.Count == 0 ? -1 : Math.Clamp(select, 0, _rules.Count - 1);
        // Preview needs at least one enabled rule, since disabled rules never run.
        Ok.IsEnabled = _rules.Any(r => r.Enabled);
    }

    /// <summary>
    /// With no rules the list still holds the placeholder row, so its index must not be taken as a
    /// rule.
    /// </summary>
    int Selected => _rules.Count == 0 ? -1 : _list.SelectedIndex;

    async Task NewAsync()
    {
        FilingRule rule = new();
        // A new rule defaults to taking from the first panel's folder and sending to the second,
        // when those panels exist.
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
        if (!await new FilingRuleDialog(rule, _panels, _types).ShowAsync(this)) return;
        // The rule joins the list only if the dialog is confirmed; a cancelled new rule is
        // dropped.
        _rules.Add(rule);
        _save();
        Refresh(_rules.Count - 1);
    }

    async Task EditAsync()
    {
        if (Selected < 0) return;
        int i = Selected;
        // Edits go to a JSON round-trip copy, so cancelling leaves the stored rule untouched; this
        // relies on FilingRule serializing every field it needs.
        FilingRule copy = JsonSerializer.Deserialize<FilingRule>(
            JsonSerializer.Serialize(_rules[i]))!;
        if (!await new FilingRuleDialog(copy, _panels, _types).ShowAsync(this)) return;
        // The copy replaces the rule in place, keeping its position in the run order.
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
        // Refresh clamps i, so deleting the last rule selects the new last one.
        Refresh(i);
    }
}
