/*
 * Builds a form from a starting theme with a name box, a dark checkbox, and one hex text box per
 * entry in ColorTheme.Roles, each beside a swatch that repaints as its text changes. The boxes are
 * kept by role key. When OnOk runs, Collect reads them back into a new ColorTheme, saves it to
 * disk and exposes it through Saved. Saved is set only on that path, and only when the save
 * succeeds.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FenraLin.UI;

namespace FenraLin.UI
{
    //	This file:
    //		The dialog for making and editing colour themes: each part of the program has a box
    //		holding its colour, with a swatch beside it; below are a name, whether dialogs should
    //		use dark controls, and saving.

    /// <summary>A dialog with text boxes for each colour and a preview swatch beside each.</summary>
    internal sealed class ThemeEditorDialog : NcDialog
    {
        readonly ColorTheme _theme;
        readonly TextBox _name;
        readonly CheckBox _dark;
        /// <summary>
        /// Keyed by role key. Collect walks this dictionary, not Roles, to rebuild the colours.
        /// </summary>
        readonly Dictionary<string, TextBox> _boxes = new();
        public ColorTheme? Saved { get; private set; }

        public ThemeEditorDialog(ColorTheme start) : base("Theme colors", 640)
        {
            _theme = start;

            AddLabel("Name:");
            // A built-in theme's name gets " (mine)" appended, so saving makes a copy instead of
            // reusing the built-in's name. For example, a built-in name X is shown as "X (mine)".
            _name = new TextBox { Text = ColorTheme.IsBuiltIn(start.Name) ? start.Name + " (mine)" : start.Name };
            Add(_name);
            _dark = new CheckBox { Content = "Dark (dialogs and text boxes use dark controls)", IsChecked = start.Dark };
            Add(_dark);

            AddLabel("Colors (#RRGGBB):");
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,40,*") };
            for (int i = 0; i < ColorTheme.Roles.Length; i++)
            {
                var (key, what) = ColorTheme.Roles[i];
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Each channel becomes two uppercase hex digits and alpha is dropped. For example,
                // R=255, G=128, B=0 gives "#FF8000".
                var box = new TextBox { Text = "#" + start.ColorOf(key).R.ToString("X2") + start.ColorOf(key).G.ToString("X2") + start.ColorOf(key).B.ToString("X2"), Width = 100, Margin = new Thickness(0, 1) };
                var swatch = new Border { Width = 30, Height = 20, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(4, 2) };
                // While the text doesn't parse as a colour, the swatch is transparent.
                box.TextChanged += (_, _) => { swatch.Background = Color.TryParse(box.Text, out var c) ? new SolidColorBrush(c) : Brushes.Transparent; };
                // The handler was attached after Text was set, so the swatch is painted once here.
                swatch.Background = Color.TryParse(box.Text, out var start1) ? new SolidColorBrush(start1) : Brushes.Transparent;
                var label = new TextBlock { Text = key + ": " + what, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
                Grid.SetRow(box, i); Grid.SetRow(swatch, i); Grid.SetRow(label, i);
                // The box keeps the default column 0.
                Grid.SetColumn(swatch, 1); Grid.SetColumn(label, 2);
                grid.Children.Add(box); grid.Children.Add(swatch); grid.Children.Add(label);
                _boxes[key] = box;
            }
            var scroll = new ScrollViewer { MaxHeight = 460, Content = grid };
            Add(scroll);

            AddLabel("Saved as a file in " + AppInfo.Pretty(ColorTheme.Dir) + ". Share it by copying it to another computer's themes folder.", Note);
            Ok.Content = "Save and use";
            AddButtons();
        }

        protected override void OnOk() => Collect();

        void Collect()
        {
            string name = (_name.Text ?? "").Trim();
            // The same guard as in the constructor, so a renamed or cleared name still never
            // matches a built-in.
            if (name.Length == 0 || ColorTheme.IsBuiltIn(name)) name += " (mine)";
            var edited = new ColorTheme { Name = name, Dark = _dark.IsChecked == true };
            // Text that doesn't parse keeps the starting theme's value for that key, or "#FF00FF"
            // if it had none. Text that parses is rewritten as #RRGGBB without alpha.
            foreach (var (key, box) in _boxes)
                edited.Colors[key] = Color.TryParse(box.Text, out var c)
                    ? "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2")
                    : _theme.Colors.GetValueOrDefault(key, "#FF00FF");
            // Saved is assigned only after Save returns. An IOException clears it to null, so the
            // caller can tell the save failed.
            try { edited.Save(); Saved = edited; }
            catch (System.IO.IOException) { Saved = null; }
        }
    }
}
