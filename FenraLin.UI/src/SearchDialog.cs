/*
 * Edits one SavedSearch through a form. The constructor fills each control from the search, and
 * Apply copies the controls back, trimming text and turning each combo's selected index back into
 * a stored value. Apply reads only the controls, so it can write into the search that was passed
 * in or into another one. The permission and age combos map by index into PermChoices and
 * AgeChoices, so the order of those tables fixes what each index means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>Make or change one saved search: a name, what to look for in the names, and
/// the options for which items it finds.</summary>
internal sealed class SearchDialog : NcDialog
{
	private readonly TextBox _name, _query, _creator, _folder;
	private readonly ComboBox _type, _perms, _age;
	private readonly CheckBox _desc, _folders, _links, _trash;
	/// <summary>The item types there are to restrict a search to, by their labels.</summary>
	private readonly IReadOnlyList<string> Kinds;

	/// <summary>here is the other panel's folder, offered for "only in", or null.</summary>
	public SearchDialog(SavedSearch s, IReadOnlyList<string> kinds, string? here, bool creating)
		: base(creating ? "New saved search" : "Saved search: " + s.Name, 640)
	{
		Kinds = kinds;
		var body = new StackPanel { Spacing = 4 };
		Row(body, "Call it:", _name = new TextBox { Text = s.Name });

		body.Children.Add(Heading("Search in the Search box"));
		Row(body, "Search for:", _query = new TextBox { Text = s.Query });
		_desc = new CheckBox { Content = "Also look in item descriptions", IsChecked = s.Descriptions };
		body.Children.Add(_desc);

		body.Children.Add(Heading("Items"));
		// Index 0 of this combo is the caption "Anything", so each kind sits one place after its
		// position in Kinds; Apply treats index 0 as no restriction.
		Row(body, "Restrict search to one:", _type = Combo(Kinds, caption: "Anything"));
		if (s.Type.Length > 0) _type.SelectedItem = s.Type;
		Row(body, "Permissions are at least:", _perms = Combo(PermChoices, p => p.Item1));
		// FindIndex gives -1 for a value that is not in the table, and Math.Max turns that into 0,
		// so an unknown stored permission shows as Any rather than as no selection.
		_perms.SelectedIndex = Math.Max(0, Array.FindIndex(PermChoices, p => p.Item2 == s.Perms));
		Row(body, "Item is:", _age = Combo(AgeChoices, a => a.Item1));
		// The same fallback applies to age: a stored 14 matches no entry and shows as Any time.
		_age.SelectedIndex = Math.Max(0, Array.FindIndex(AgeChoices, a => a.Item2 == s.AgeDays));
		Row(body, "Made by:", _creator = new TextBox { Text = s.Creator });
		Row(body, "Only in until you search:", _folder = new TextBox { Text = s.InFolder });
		// The button appears only for a non-null, non-empty folder, and clicking it replaces
		// whatever is already in the folder box.
		if (here is { Length: > 0 })
		{
			var near = new Button { Content = here };
			near.Click += (_, _) => _folder.Text = here;
			body.Children.Add(near);
		}
		_folders = new CheckBox { Content = "Folders", IsChecked = s.Folders };
		_links = new CheckBox { Content = "Links (of wanted items)", IsChecked = s.Links };
		_trash = new CheckBox { Content = "My trash folder", IsChecked = s.Trash };
		body.Children.Add(_folders);
		body.Children.Add(_links);
		body.Children.Add(_trash);

		Add(new Border { Padding = new Thickness(6), Child = body });
		Ok.Content = "Save";
		AddButtons();
		// A search that already has a name gets focus on what it looks for; a nameless one starts
		// at its name.
		Opened += (_, _) => (s.Name.Length > 0 ? _query : _name).Focus();
	}

	public void Apply(SavedSearch s)
	{
		s.Name = (_name.Text ?? "").Trim();
		s.Query = (_query.Text ?? "").Trim();
		s.Descriptions = _desc.IsChecked == true;
		// Index 0 is the caption and -1 is no selection, and both store an empty type.
		s.Type = _type.SelectedIndex <= 0 ? "" : _type.SelectedItem as string ?? "";
		s.Perms = PermChoices[Math.Max(0, _perms.SelectedIndex)].Item2;
		// The age values come from the list that the generic Combo keeps in the Tag, which holds
		// AgeChoices in the same order as the labels.
		s.AgeDays = ((List<(string, int)>)_age.Tag!)[Math.Max(0, _age.SelectedIndex)].Item2;
		s.Creator = (_creator.Text ?? "").Trim();
		// Trailing slashes are dropped, so "Clothes/Hats/" is stored as "Clothes/Hats".
		s.InFolder = (_folder.Text ?? "").Trim().TrimEnd('/');
		s.Folders = _folders.IsChecked == true;
		s.Links = _links.IsChecked == true;
		s.Trash = _trash.IsChecked == true;
		// This runs after every other field is set, so Describe is called on the updated search.
		if (s.Name.Length == 0) s.Name = s.Query.Length > 0 ? s.Query : s.Describe();
	}

	/// <summary>A label and its control side by side.</summary>
	private static void Row(Panel body, string label, Control c)
	{
		// The fixed 220-wide first column lines up the controls of every row.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*") };
		grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
		Grid.SetColumn(c, 1);
		grid.Children.Add(c);
		body.Children.Add(grid);
	}

	private static TextBlock Heading(string text) =>
		new() { Text = text, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(0, 8, 0, 0) };

	/// <summary>The choices with a caption first, which stands for none of them.</summary>
	private static ComboBox Combo(IReadOnlyList<string> items, string caption)
	{
		// The caption is put before the items so that index 0 always means none of them.
		var all = new List<string> { caption };
		all.AddRange(items);
		return new ComboBox { ItemsSource = all, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
	}

	/// <summary>The choices by their labels; the choices themselves are kept in the Tag.</summary>
	private static ComboBox Combo<T>(T[] items, Func<T, string> label) => new()
	{
		ItemsSource = items.Select(label).ToList(), Tag = items.ToList(), SelectedIndex = 0,
		HorizontalAlignment = HorizontalAlignment.Stretch,
	};

	/// <summary>
	/// The index order here is what SelectedIndex maps to in both the constructor and Apply; the
	/// empty value goes with Any.
	/// </summary>
	private static readonly (string, string)[] PermChoices =
	{
		("Any", ""), ("No copy", "nocopy"), ("No modify", "nomod"), ("No transfer", "notrans"),
		("Full permissions (copy, modify, transfer)", "full"),
	};

	/// <summary>
	/// Each positive value is paired with an "in the last" label and each negative one with a "more
	/// than ago" label; zero is Any time.
	/// </summary>
	private static readonly (string, int)[] AgeChoices =
	{
		("Any time", 0), ("In the last day", 1), ("In the last week", 7), ("In the last month", 30),
		("In the last year", 365), ("More than a year ago", -365), ("More than five years ago", -1825),
	};
}
