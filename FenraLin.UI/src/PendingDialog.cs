/*
 * Lists the queue's open operations and records which of three actions the user picked, for the
 * caller to read after the dialog closes. The constructor copies queue.Open into _ops once and
 * builds the ListBox rows from that list in the same order, so Selected can map selected row
 * indexes straight back to operations. Each action button stores its PendingAction and then closes
 * with true. Closing any other way leaves Action at None.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using FenraLin.Ops;

namespace FenraLin.UI;

// The queue, and what to do about it. Conflicts are items that changed elsewhere since they were
// edited here: they can be overwritten or discarded. Pending ones can be applied while online.
internal sealed class PendingDialog : NcDialog
{
    public PendingAction Action { get; private set; } = PendingAction.None;
    /// <summary>
    /// Row index i is _ops[i] because the rows were built from _ops in order. Read this after the
    /// dialog closes to get the operations the user marked.
    /// </summary>
    public List<InvOp> Selected => _list.Selection.SelectedIndexes.Select(i => _ops[i]).ToList();

    private readonly ListBox _list;
    private readonly List<InvOp> _ops;

    public PendingDialog(OpQueue queue, bool online, string? intro = null) : base("Pending changes", 820)
    {
        // ToList fixes the list, so later changes to the queue cannot shift the row-to-operation
        // mapping.
        _ops = queue.Open.ToList();

        if (intro != null) AddLabel(intro);
        AddLabel(_ops.Count == 0
            ? "Nothing pending."
            : $"{_ops.Count:N0} change(s). Conflicts mean the item changed elsewhere since you edited it: " +
              "Overwrite applies yours anyway, Discard drops it.");

        _list = Add(new ListBox
        {
            ItemsSource = _ops.Select(o => (o.Status == OpStatus.Conflict ? "⚠ CONFLICT  " : "   pending   ") +
                                           o.Describe() + (o.Message.Length > 0 ? "   (" + o.Message + ")" : ""))
                              .ToList(),
            SelectionMode = SelectionMode.Multiple,
            Height = 300,
            FontFamily = Nc.MonoFamily,
        });

        var apply = Button("Apply ready changes", PendingAction.ApplyReady);
        // Apply needs a login and at least one Pending item, so a queue holding only conflicts
        // leaves it disabled. Discard stays enabled even when offline.
        apply.IsEnabled = online && _ops.Any(o => o.Status == OpStatus.Pending);
        if (!online) ToolTip.SetTip(apply, "Log in to apply them.");
        var overwrite = Button("Overwrite selected", PendingAction.Overwrite);
        overwrite.IsEnabled = online;
        var discard = Button("Discard selected", PendingAction.Discard);
        Ok.IsVisible = false;
        Cancel.Content = "Close";
        AddButtons(apply, overwrite, discard);
    }

    private Button Button(string text, PendingAction action)
    {
        var b = new Button { Content = text };
        // Action is set before Close so it is already in place when the caller inspects the
        // dialog.
        b.Click += (_, _) => { Action = action; Close(true); };
        return b;
    }
}

/// <summary>What the pending-changes dialog was closed with.</summary>
internal enum PendingAction { None, ApplyReady, Overwrite, Discard }
