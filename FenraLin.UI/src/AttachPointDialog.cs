/*
 * Lets the user pick an attachment point and whether to replace what is already on it. The
 * constructor builds a list of point ids and, index for index, a list of labels showing what each
 * point holds; OnOk maps the selected row back to an id. Double-tap and Enter call OnOk themselves
 * before closing, so Point and Replace are set on those paths too.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// A point on the body to attach something to.
internal sealed class AttachPointDialog : NcDialog
{
    private readonly ListBox _list;
    private readonly List<int> _points;
    private readonly CheckBox _replace;

    public int Point { get; private set; }
    public bool Replace { get; private set; }

    public AttachPointDialog(string what, IReadOnlyDictionary<int, List<string>> onPoints)
        : base("Attach to", 560)
    {
        _replace = new CheckBox { Content = "Replace what's on that point (otherwise it goes on beside it)" };

        AddLabel(@$"Attach {what} to:");
        // Ids 1 to Points.Length-1, minus those IsHudPoint marks, are sorted by name ignoring
        // case, and ids 31 to 38 follow in number order; row i of the list is always _points[i].
        _points = Enumerable.Range(1, RlvCommands.Points.Length - 1)
            .Where(p => !RlvWear.IsHudPoint(p))
            .OrderBy(WearReplace.PointName, System.StringComparer.OrdinalIgnoreCase)
            .Concat(Enumerable.Range(31, 8))
            .ToList();
        _list = Add(new ListBox
        {
            ItemsSource = _points.Select(p =>
            {
                var label = (RlvWear.IsHudPoint(p) ? "HUD " : "") + WearReplace.PointName(p);
                // A point holding items reads like "Label  (a, b)"; a missing or empty list leaves
                // the bare label.
                return onPoints.TryGetValue(p, out var here) && here.Count > 0
                    ? $"{label}  ({string.Join(", ", here)})" : label;
            }).ToList(),
            SelectedIndex = 0,
            MaxHeight = 380,
            IsTextSearchEnabled = true,
        });
        _list.DoubleTapped += (_, _) => { OnOk(); Close(true); };
        // Tunnel routing runs this before the ListBox's own key handling, and marking Enter
        // handled stops it going further.
        _list.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) { OnOk(); Close(true); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Add(_replace);
        AddLabel("Typing a point's first letters jumps to it. What RLV locks on a point stays.", Note);
        Ok.Content = "Attach";
        AddButtons();
        Opened += (_, _) => _list.ContainerFromIndex(0)?.Focus();
    }

    protected override void OnOk()
    {
        // With no row selected, Point becomes 0.
        Point = _list.SelectedIndex >= 0 ? _points[_list.SelectedIndex] : 0;
        Replace = _replace.IsChecked == true;
    }
}
