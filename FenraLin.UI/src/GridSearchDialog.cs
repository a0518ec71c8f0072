/*
 * Collects a search kind and the words to search for, seeding both from the caller's previous
 * values. It publishes them through Kind and Text once OnOk runs. The combo box's item order is
 * tied to DirKind's numeric values in both directions.
 */
using Avalonia.Controls;
using FenraLin.Net;

namespace FenraLin.UI
{
    /// <summary>
    /// Asks what to look for in the grid's own search: people, places or groups,
    /// and the words to look for.
    /// </summary>
    internal sealed class GridSearchDialog : NcDialog
    {
        private readonly ComboBox _kind;
        private readonly TextBox _text;
        public DirKind Kind { get; private set; }
        public string Text { get; private set; } = "";

        public GridSearchDialog(DirKind kind, string text) : base("Grid search", 560)
        {
            AddLabel("Look for:");
            // The kind is cast to an index here and back again in OnOk, so these three items must
            // stay in DirKind's order.
            _kind = Add(new ComboBox { ItemsSource = new[] { "People (by name)", "Places (shown in search)", "Groups" }, SelectedIndex = (int)kind, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
            AddLabel("Words:");
            _text = Add(new TextBox { Text = text });
            AddLabel("The grid's own search, as a graphical viewer's Search window has it: the first 100, most visited places first.", Note);
            Ok.Content = "Search";
            AddButtons();
            // Selecting the prefilled words on open lets typing replace them at once.
            Opened += (_, _) => { _text.Focus(); _text.SelectAll(); };
        }

        protected override void OnOk()
        {
            // SelectedIndex is -1 when nothing is picked; Max clamps that to 0, so the cast always
            // yields DirKind's zero value instead of an undefined -1.
            Kind = (DirKind)System.Math.Max(0, _kind.SelectedIndex);
            Text = (_text.Text ?? "").Trim();
        }
    }
}
