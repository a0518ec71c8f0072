/*
 * Collects a search query, an optional type filter, a scope and two options, then exposes them as
 * read-only properties for the caller to read after the dialog closes. The controls are its only
 * state, and no searching happens here.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace FenraLin.UI;

/// <summary>Find in inventory: wildcard / /regex/ query over names (and optionally descriptions),
/// over the whole inventory or the current folder.</summary>
internal sealed class FindDialog : NcDialog
{
    private readonly TextBox _text;
    private readonly ComboBox _type, _scope;
    private readonly CheckBox _desc, _links;

    public FindDialog(IEnumerable<string> types, string currentFolder) : base("Find in inventory", 500)
    {
        AddLabel("Find (words are AND-ed, * ? wildcards, /regex/):");
        _text = Add(new TextBox());
        AddLabel("Type:");
        // "All types" sits at index 0, so TypeLabel treats index 0 or below as no filter.
        _type = Add(new ComboBox { ItemsSource = new[] { "All types" }.Concat(types).ToList(), SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        AddLabel("Search in:");
        var scopes = new List<string> { "Whole inventory" };
        // The second scope is added only when a folder is given, so CurrentFolderOnly can be true
        // only in that case.
        if (currentFolder != null) scopes.Add($"Current folder: {currentFolder}");
        _scope = Add(new ComboBox { ItemsSource = scopes, SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        _desc = Add(new CheckBox { Content = "Also search descriptions" });
        _links = Add(new CheckBox { Content = "Include links" });
        Ok.Content = "Find";
        AddButtons();
        Opened += (_, _) => _text.Focus();
    }

    public string Query => _text.Text ?? "";
    /// <summary>The selected type's label, or null for "All types".</summary>
    public string TypeLabel => _type.SelectedIndex <= 0 ? null : _type.SelectedItem as string;
    public bool CurrentFolderOnly => _scope.SelectedIndex == 1;
    /// <summary>
    /// IsChecked is nullable, and comparing it with true counts an unset box as unchecked.
    /// </summary>
    public bool Descriptions => _desc.IsChecked == true;
    public bool Links => _links.IsChecked == true;
}
