/*
 * Lists a notecard's embedded items for picking several at once and returns the picked ones
 * through Selected. Rows map back to items by position, and the copy button is disabled while
 * offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>Which inline items to pull out of a notecard.</summary>
internal sealed class EmbeddedItemsDialog : NcDialog
{
    private readonly ListBox _list;
    private readonly IReadOnlyList<EmbeddedItem> _items;

    public EmbeddedItemsDialog(IReadOnlyList<EmbeddedItem> items, bool online)
        : base("Embedded items", 620)
    {
        // Kept so that the selected row indexes can be mapped back to items; the rows below are
        // built in the same order.
        _items = items;
        AddLabel("Items in this notecard (Ctrl/Shift+click picks several). "
            + "Each copy goes to its usual folder:");
        // A not-copyable item numbered 2 and named "Hat" shows as "⟦2⟧ Hat   (<type label>, no
        // copy)".
        _list = Add(new ListBox
        {
            ItemsSource = items.Select(i => $"⟦{i.Index}⟧ {i.Name}   "
                + $"({TypeNames.Label(i.AssetType)}{(i.CanCopy ? "" : ", no copy")})").ToList(),
            SelectionMode = SelectionMode.Multiple,
            MaxHeight = 320,
            SelectedIndex = 0,
        });
        if (!online)
            AddLabel("Log in to copy them; the grid does the copying.", Warning);
        Ok.Content = "Copy to inventory";
        // Offline, OK stays disabled, and the warning above gives the reason.
        Ok.IsEnabled = online;
        AddButtons();
    }

    /// <summary>The picked items.</summary>
    public IReadOnlyList<EmbeddedItem> Selected
        => _list.Selection.SelectedIndexes.Where(i => i >= 0 && i < _items.Count)
            .Select(i => _items[i]).ToList();
}
