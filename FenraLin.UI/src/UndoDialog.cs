using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using FenraLin.Ops;

namespace FenraLin.UI
{
    //	This file:
    //		The Undo dialog: the finished changes, newest first, any of which can be picked
    //		(several at once) and undone by making new operations that put things back —
    //		checked against the inventory now, offline-first through the queue, like
    //		everything else.

    /// <summary>A picker over the undoable journal entries.</summary>
    internal sealed class UndoDialog : NcDialog
    {
        readonly List<InvOp> _entries;
        readonly ListBox _list;

        public UndoDialog(List<InvOp> journal, System.Collections.Generic.HashSet<string> undone) : base("Undo history", 940)
        {
            // Only finished operations are listed, capped at 500, taken from the journal in its
            // own order.
            _entries = journal.Where(o => o.Status == OpStatus.Done).Take(500).ToList();

            _list = new ListBox { Height = 420, FontFamily = Nc.MonoFamily, SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle };
            AddLabel(_entries.Count == 0 ? "Nothing to undo yet: finished changes appear here."
                : "Pick the changes to undo (click to select several). Undo makes new changes that put things back; they're checked against your inventory as it is now and go through the queue like any other (offline too).");
            foreach (var o in _entries)
            {
                string suffix = (o.By == "program" ? "  (by a program)" : "")
                    + (undone.Contains(o.Id) ? "  (undone)" : o.UndoOf != null ? "  (an undo)" : "");
                _list.Items.Add(new TextBlock { Text = $"{o.Created:MMM dd HH:mm}  {o.Describe()}{suffix}", Foreground = undone.Contains(o.Id) ? NcDialog.Note : Nc.DialogText });
            }
            Add(_list);

            Ok.Content = "Undo selected";
            // Stays off until something is chosen, so OK never returns an empty choice.
            Ok.IsEnabled = false;
            _list.SelectionChanged += (_, _) => Ok.IsEnabled = _list.SelectedItems?.Count > 0;
            AddButtons();
        }

        /// <summary>What was picked, in the order to undo it (the dialog's list order: newest first).</summary>
        public List<InvOp> Selected =>
            _list.Items.Cast<object>().Select((item, i) => (item, i))
                 .Where(x => _list.SelectedItems?.Contains(x.item) ?? false)
                 .Select(x => _entries[x.i]).ToList();
    }
}
