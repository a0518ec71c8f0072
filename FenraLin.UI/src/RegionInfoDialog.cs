/*
 * Lists labelled facts about an avatar's location as a two-column grid inside the shared NcDialog
 * frame. Each (Key, Value) pair becomes one row, with a selectable value so it can be copied. The
 * Cancel button is hidden before the buttons are added, so only the remaining buttons are shown.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenraLin.UI;

/// <summary>Where an avatar is, with the region name, position and parcel spelled out.</summary>
internal sealed class RegionInfoDialog : NcDialog
{
    public RegionInfoDialog(string avatar, IReadOnlyList<(string Key, string Value)> lines)
        : base("Where " + avatar + " is", 640)
    {
        // The key column is fixed at 150 and the value column takes the rest, so long values wrap
        // instead of pushing the keys.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };
        for (int i = 0; i < lines.Count; i++)
        {
            // One Auto row per pair keeps row i matched to lines[i]; an empty list gives a grid
            // with no rows.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = new TextBlock { Text = lines[i].Key, Foreground = Note, Margin = new Avalonia.Thickness(0, 2) };
            var val = new SelectableTextBlock
            {
                Text = lines[i].Value, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 2),
            };
            Grid.SetRow(key, i);   Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }
        Add(grid);

        Cancel.IsVisible = false;
        AddButtons();
    }
}
