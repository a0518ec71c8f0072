using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace FenraLin.UI;

/// <summary>An abuse report about an object and its owner: the category, a summary and the details.</summary>
internal sealed class ReportAbuseDialog : NcDialog
{
    private readonly ComboBox _category;
    private readonly TextBox _summary, _details;
    private readonly List<(int Category, string Name)> _categories;

    public int Category { get; private set; }
    public string CategoryName { get; private set; } = "";
    public string Summary { get; private set; } = "";
    public string Details { get; private set; } = "";

    /// <summary>categories are the region's, each a number and its name.</summary>
    public ReportAbuseDialog(string objectName, string ownerName, List<(int Category, string Name)> categories)
        : base("Report abuse: " + objectName, 680)
    {
        _categories = categories;
        AddLabel($"About {objectName}" + (ownerName.Length > 0 ? $", owned by {ownerName}." : "."));
        AddLabel("What kind of abuse:");
        _category = Add(new ComboBox { ItemsSource = categories.Select(c => c.Name).ToList(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        AddLabel("Summary:");
        _summary = Add(new TextBox { MaxLength = 64 });
        AddLabel("Details (what happened, when, who was there):");
        _details = Add(new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 200 });
        AddLabel("The report goes to Linden Lab with where you are now. False reports can cost you your account.", Note);

        Ok.Content = "Send";
        // Enter in the details must add a line, not send.
        Ok.IsDefault = false;
        // A report needs all three, so Send waits for them.
        void Check() => Ok.IsEnabled = _category.SelectedIndex >= 0
            && (_summary.Text ?? "").Trim().Length > 0 && (_details.Text ?? "").Trim().Length > 0;
        _category.SelectionChanged += (_, _) => Check();
        _summary.TextChanged += (_, _) => Check();
        _details.TextChanged += (_, _) => Check();
        Check();
        AddButtons();
        Opened += (_, _) => _category.Focus();
    }

    protected override void OnOk()
    {
        (Category, CategoryName) = _categories[_category.SelectedIndex];
        Summary = (_summary.Text ?? "").Trim();
        Details = _details.Text ?? "";
    }
}
