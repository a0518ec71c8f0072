/*
 * Builds a dialog that previews and collects renames for a list of candidates. The constructor
 * lays out the inputs and wires every text box, check box and the case combo to Update. Update
 * calls Compute, which turns the controls into a RenameRule, compiles it and runs it on each
 * candidate that has no Why. Update then fills the preview and enables Rename only when something
 * would change. OnOk calls Collect, which runs Compute again and keeps just the real changes in
 * Renames for the caller to read.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using FenraLin.Model;
using FenraLin.Ops;

namespace FenraLin.UI;

/// <summary>Renames a whole batch of notecards/scripts at once: find &amp; replace (with regex), a name
/// template with a counter, and a case change — all shown live against every candidate before anything is
/// applied.</summary>
internal sealed class BulkRenameDialog : NcDialog
{
    /// <summary>One notecard/script found under a folder. Anything that can't be renamed comes in with
    /// <see cref="Why"/> set, is shown as skipped, and is never renamed.</summary>
    public sealed record Candidate(InvEntry Entry, string Name, string? Why);

    /// <summary>
    /// The candidates in caller order; the position handed to the compiled rule follows this order,
    /// skipping entries with Why set.
    /// </summary>
    private readonly List<Candidate> _candidates;
    private readonly TextBox _find, _replace, _template, _start, _step, _digits;
    private readonly CheckBox _regex, _matchCase, _tidy;
    private readonly ComboBox _case;
    private readonly ListBox _preview;
    private readonly TextBlock _summary;

    /// <summary>The renames to make: entry, old name, new name.</summary>
    public List<(InvEntry Entry, string Name, string NewName)> Renames { get; }

    public BulkRenameDialog(List<Candidate> candidates) : base("Bulk rename", 940)
    {
        _candidates = candidates;

        _find      = new TextBox();
        _replace   = new TextBox();
        _template  = new TextBox { Text = "[N]" };
        _start     = new TextBox { Text = "1", Width = 60 };
        _step      = new TextBox { Text = "1", Width = 60 };
        _digits    = new TextBox { Text = "1", Width = 60 };
        _regex     = new CheckBox { Content = "Regular expression" };
        _matchCase = new CheckBox { Content = "Match case" };
        _tidy      = new CheckBox { Content = "Tidy spaces", IsChecked = true };
        // The item order must match CaseChange's values, since Rule casts SelectedIndex straight
        // to that enum.
        _case      = new ComboBox
        {
            ItemsSource = new[] { "Case unchanged", "lower case", "UPPER CASE", "Title Case" },
            SelectedIndex = 0,
        };
        _preview = new ListBox { Height = 330, FontFamily = Nc.MonoFamily };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Renames starts empty and is filled only by Collect when Rename is pressed.
        Renames  = new();

        Body.Children.Add(Grid2(("Find:", _find), ("Replace with:", _replace)));
        Body.Children.Add(Line(_regex, _matchCase, new TextBlock { Text = "regex: $1, $2… in the replacement",
                                                                   Foreground = Note, VerticalAlignment = VerticalAlignment.Center }));
        Body.Children.Add(Grid2(
            ("New name:", _template),
            ("", new TextBlock { Text = "[N] the name (after find/replace) · [C] counter · [D] date",
                                 Foreground = Note, VerticalAlignment = VerticalAlignment.Center,
                                 TextWrapping = TextWrapping.Wrap })));
        Body.Children.Add(Line(Label("Counter starts at"), _start, Label("step"), _step, Label("digits"), _digits, _case, _tidy));

        AddLabel("Preview:");
        Add(_preview);
        Add(_summary);

        Ok.Content = "Rename";
        AddButtons();

        // Every change to the rule or the counter redoes the preview.
        foreach (var box in new[] { _find, _replace, _template, _start, _step, _digits })
            box.TextChanged += (_, _) => Update();
        foreach (var cb in new[] { _regex, _matchCase, _tidy })
            cb.IsCheckedChanged += (_, _) => Update();
        _case.SelectionChanged += (_, _) => Update();

        // Focus goes to Find once the window opens; the Update call below runs immediately so the
        // preview is filled before any edit.
        Opened += (_, _) => _find.Focus();
        Update();
    }

    private static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A line of controls side by side, with a little room above.</summary>
    private static StackPanel Line(params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var c in controls) row.Children.Add(c);
        return row;
    }

    /// <summary>Labelled inputs in two columns.</summary>
    private static Grid Grid2(params (string Text, Control Control)[] pairs)
    {
        // Pair i takes label column 2i and control column 2i+1, e.g. the second pair uses columns
        // 2 and 3, so the layout has room for two pairs.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*,120,*"), Margin = new Thickness(0, 4, 0, 0) };
        for (int i = 0; i < pairs.Length; i++)
        {
            var label = Label(pairs[i].Text);
            // Only the second label gets a left gap of 12, which sets it off from the first
            // control.
            label.Margin = new Thickness(i == 0 ? 0 : 12, 0, 6, 0);
            Grid.SetColumn(label, i * 2);
            Grid.SetColumn(pairs[i].Control, i * 2 + 1);
            g.Children.Add(label);
            g.Children.Add(pairs[i].Control);
        }
        return g;
    }

    /// <summary>
    /// Blank or non-numeric text falls back to the given value, e.g. "x" in step gives 1, so
    /// half-typed input never stops the preview.
    /// </summary>
    private static int Int(TextBox box, int fallback) => int.TryParse(box.Text, out int v) ? v : fallback;

    /// <summary>
    /// Built fresh from the controls on every read. Digits are clamped, e.g. 0 becomes 1 and 12
    /// becomes 9. SelectedIndex is -1 when nothing is selected, so Max maps that to the first
    /// CaseChange value.
    /// </summary>
    private RenameRule Rule => new()
    {
        Find          = _find.Text ?? "",
        Replace       = _replace.Text ?? "",
        UseRegex      = _regex.IsChecked == true,
        MatchCase     = _matchCase.IsChecked == true,
        Template      = _template.Text ?? "[N]",
        CounterStart  = Int(_start, 1),
        CounterStep   = Int(_step, 1),
        CounterDigits = Math.Clamp(Int(_digits, 1), 1, 9),
        Case          = (CaseChange)Math.Max(0, _case.SelectedIndex),
        Tidy          = _tidy.IsChecked == true,
    };

    /// <summary>Works out every candidate's new name once, so the preview and the Rename both see the same
    /// numbers. The third item is why a candidate is skipped, or a note on its new name; null when the
    /// pattern won't run (<paramref name="error"/> says why).</summary>
    private List<(Candidate Candidate, string Name, string Why)>? Compute(out string error)
    {
        error = "";
        Func<string, int, DateTime?, string> apply;
        // A bad pattern surfaces as an ArgumentException from Compile; its message is returned for
        // the summary and no results are produced at all.
        try { apply = Rule.Compile(); }
        catch (ArgumentException ex) { error = ex.Message; return null; }

        var results = new List<(Candidate, string, string)>();
        int i = 0;
        bool changed = false;
        foreach (var c in _candidates)
        {
            // Skipped candidates keep their old name and don't consume a position, so the
            // renameable ones are numbered without gaps.
            if (c.Why != null) { results.Add((c, c.Name, c.Why)); continue; }

            // The item's creation date, for [D]; null when it isn't known.
            DateTime? created = c.Entry is InvItem it && it.CreatedAt > 0 ? it.Created : null;
            string raw;
            // i counts only renameable candidates, e.g. the third renameable item gets 2 even
            // after several skipped ones. A regex timeout on any name aborts the whole
            // computation.
            try { raw = apply(c.Name, i++, created); }
            catch (RegexMatchTimeoutException) { error = "the pattern takes too long"; return null; }

            // Valid returns the name to use and reports through changed whether it had to alter
            // raw.
            string name = RenameRule.Valid(raw, out changed);
            // An empty result takes precedence over other notes; otherwise an alteration is
            // explained as a cut when raw ran past 63 characters, else as a removed "|".
            string note = name.Length == 0 ? "the new name would be empty"
                        : changed          ? (raw.Length > 63 ? $"cut to {63} characters" : "\"|\" isn't allowed")
                        : "";
            results.Add((c, name, note));
        }
        return results;
    }

    private void Update()
    {
        var results = Compute(out string error);
        _preview.Items.Clear();

        if (results == null)
        {
            _summary.Text = "Pattern problem: " + error;
            _summary.Foreground = Warning;
            Ok.IsEnabled = false;
            return;
        }

        int changed = 0, unchanged = 0, skipped = 0;
        // The old-name column is as wide as the longest old name but kept between 10 and 44, e.g.
        // a longest name of 5 gives 10 and one of 60 gives 44.
        var width = Math.Clamp(results.Max(r => r.Candidate.Name.Length), 10, 44);
        foreach (var (c, name, note) in results)
        {
            IBrush brush; string text;
            // Order matters: a preset skip reason is checked before an empty new name, then
            // unchanged names. Only the last branch counts as a change, shown in the warning
            // colour when it carries a note.
            if (c.Why != null)                 { skipped++;   brush = Note;        text = Nc.Fit(c.Name, width) + "    (skipped: " + c.Why + ")"; }
            else if (name.Length == 0)         { skipped++;   brush = Warning;     text = Nc.Fit(c.Name, width) + "    (" + note + ")"; }
            else if (name == c.Name)           { unchanged++; brush = Note;        text = Nc.Fit(c.Name, width) + "    (unchanged)"; }
            else { changed++; brush = note.Length > 0 ? Warning : Nc.DialogText;
                   text = Nc.Fit(c.Name, width) + " →  " + name + (note.Length > 0 ? "    (" + note + ")" : ""); }

            _preview.Items.Add(new TextBlock { Text = text, Foreground = brush });
        }

        _summary.Foreground = Nc.DialogText;
        _summary.Text = $"{changed:N0} will be renamed · {unchanged:N0} unchanged · {skipped:N0} skipped.";
        // Rename stays disabled until at least one candidate would really change.
        Ok.IsEnabled = changed > 0;
    }

    /// <summary>
    /// Compute runs again rather than reusing the preview list, reading the controls as they are at
    /// the moment OK is pressed.
    /// </summary>
    protected override void OnOk() => Collect();

    /// <summary>Collects the renames to make into <see cref="Renames"/>.</summary>
    private void Collect()
    {
        // Cleared first so a repeated OK doesn't add duplicates; if the pattern doesn't compile,
        // Renames stays empty.
        Renames.Clear();
        var results = Compute(out _);
        if (results == null) return;
        // Same filter as the changed count in Update, so Renames holds what the summary said would
        // be renamed.
        foreach (var (c, name, _) in results)
            if (c.Why == null && name.Length > 0 && name != c.Name)
                Renames.Add((c.Entry, c.Name, name));
    }
}
