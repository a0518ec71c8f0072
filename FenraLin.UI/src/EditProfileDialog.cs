/*
 * Shows the player's profile in an editable form and turns the edits into a ProfileEdit to send.
 * The constructor fills every field from a ProfileInfo. Each of the two pictures is chosen with a
 * PicturePicker, which searches a list of textures and snapshots by name. The interest check boxes
 * are set from bit masks, and the ticked boxes are turned back into masks when OK is pressed.
 * Result is only built in OnOk, so callers should read it only after the dialog was confirmed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// Edit the profile: the two life sections, what you want, what you're
/// good at, what languages. Returns a <see cref="ProfileEdit"/> to send.
/// </summary>
sealed class EditProfileDialog : NcDialog
{
    readonly TextBox _about, _firstLife;
    readonly PicturePicker _image, _firstImage;
    readonly CheckBox _inSearch;
    /// <summary>
    /// Each list holds its check boxes in the same order as the name array they came from, so a
    /// box's index is also its bit in the interest mask.
    /// </summary>
    readonly List<CheckBox> _wantTo, _skills;
    readonly TextBox _wantToText, _skillsText, _languages;

    /// <summary>Picks a full-permission texture or snapshot by name.</summary>
    internal sealed class PicturePicker : StackPanel
    {
        /// <summary>
        /// The entries the picker can offer: Name is what the search matches, and Folder is only
        /// shown next to it in the results.
        /// </summary>
        readonly IReadOnlyList<(string Name, string Folder, UUID Asset)> _textures;
        readonly TextBlock _now;
        readonly TextBox _find;
        readonly ListBox _list;
        /// <summary>
        /// The asset the picker started with, kept so that Set can label a choice that puts it back
        /// as unchanged.
        /// </summary>
        readonly UUID _was;

        public UUID Asset { get; private set; }

        public PicturePicker(UUID current, IReadOnlyList<(string Name, string Folder, UUID Asset)> textures)
        {
            _textures = textures;
            _was = Asset = current;
            _now = new TextBlock();
            _find = new TextBox() { PlaceholderText = "Type to find a texture or snapshot by name" };
            _list = new ListBox { MaxHeight = 130, IsVisible = false };

            var none = new Button { Content = "None", Margin = new Thickness(8, 0, 0, 0) };
            none.Click += (_, _) => Set(UUID.Zero, "none");
            var find = new DockPanel { Children = { none, _find } };
            DockPanel.SetDock(none, Dock.Right);
            Spacing = 4;
            Children.Add(_now);
            Children.Add(find);
            Children.Add(_list);

            // If the current asset is not in the list, FirstOrDefault returns a default tuple
            // whose Name is null, and the ?? supplies the fallback wording.
            Show(current == UUID.Zero ? "none"
                : textures.FirstOrDefault(t => t.Asset == current).Name ?? "the one it has now");
            _find.TextChanged += (_, _) => Fill();
            _list.SelectionChanged += (_, _) =>
            {
                // Only real result rows match this pattern. The no-match row has no UUID tag, so
                // selecting it changes nothing.
                if (_list.SelectedItem is ListBoxItem { Tag: UUID asset } item && item.Content is string label)
                    Set(asset, label);
            };
        }

        void Show(string what) => _now.Text = "Now: " + what;

        void Set(UUID asset, string label)
        {
            Asset = asset;
            Show(asset == _was ? label + " (unchanged)" : label);
        }

        /// <summary>
        /// Rebuilds the results on every keystroke. A blank search hides the list. Otherwise it
        /// shows up to 200 names that contain the text, ignoring case, each followed by its folder.
        /// </summary>
        void Fill()
        {
            string words = (_find.Text ?? "").Trim();
            _list.Items.Clear();
            _list.IsVisible = words.Length > 0;
            if (words.Length == 0) return;
            foreach (var (name, folder, asset) in _textures
                .Where(t => t.Name.Contains(words, StringComparison.OrdinalIgnoreCase))
                .Take(200))
            {
                _list.Items.Add(new ListBoxItem { Content = name + "  (" + folder + ")", Tag = asset });
            }
            if (_list.Items.Count == 0)
                _list.Items.Add(new ListBoxItem
                {
                    Content = "(no full-permission texture or snapshot by that name)",
                    IsEnabled = false
                });
        }
    }

    public ProfileEdit Result { get; private set; } = null!;

    public EditProfileDialog(ProfileInfo current, IReadOnlyList<(string Name, string Folder, UUID Asset)> textures)
        : base("My profile", 720)
    {
        AddLabel("About me (Second Life):");
        _about = Add(Big());
        _about.Text = current.About;
        AddLabel("Picture:");
        _image = Add(new PicturePicker(current.Image, textures));

        AddLabel("First life:");
        _firstLife = Add(Big());
        _firstLife.Text = current.FirstLife;
        AddLabel("First-life picture:");
        _firstImage = Add(new PicturePicker(current.FirstLifeImage, textures));

        AddLabel("I want to:");
        _wantTo = new();
        Add(Boxes(ProfileInterests.WantToNames, current.Interests.WantTo, _wantTo));
        _wantToText = Add(new TextBox { Text = current.Interests.WantToText, PlaceholderText = "and also…" });
        AddLabel("Skills:");
        _skills = new();
        Add(Boxes(ProfileInterests.SkillNames, current.Interests.Skills, _skills));
        _skillsText = Add(new TextBox { Text = current.Interests.SkillsText, PlaceholderText = "and also…" });
        AddLabel("Languages:");
        _languages = Add(new TextBox { Text = current.Interests.Languages });

        _inSearch = Add(new CheckBox { Content = "Show me in search", IsChecked = current.InSearch, Margin = new Thickness(0, 8, 0, 0) });
        Ok.Content = "Save";
        AddButtons();
        // Focus moves once the window has opened, which puts the caret in the About box.
        Opened += FocusAbout;
    }

    static TextBox Big() => new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120 };

    /// <summary>
    /// Bit i of mask ticks the box for names[i]. For example, mask 5 (binary 101) ticks the first
    /// and third boxes.
    /// </summary>
    static WrapPanel Boxes(string[] names, uint mask, List<CheckBox> into)
    {
        WrapPanel panel = new();
        for (int i = 0; i < names.Length; i++)
        {
            CheckBox box = new()
            {
                Content = names[i],
                IsChecked = (mask & (1u << i)) != 0,
                Margin = new Thickness(0, 0, 14, 0)
            };
            into.Add(box);
            panel.Children.Add(box);
        }
        return panel;
    }

    /// <summary>
    /// This is the reverse of Boxes: it ORs 1 &lt;&lt; i for each ticked box, so ticking the first
    /// and third gives 1 | 4 = 5.
    /// </summary>
    static uint Mask(List<CheckBox> boxes)
    {
        return (uint)boxes.Select((b, i) => b.IsChecked == true ? 1u << i : 0u).Aggregate(0u, (a, b) => a | b);
    }

    /// <summary>
    /// Result is assigned only here. The two multi-line texts are kept exactly as typed, while the
    /// one-line interest fields are trimmed.
    /// </summary>
    protected override void OnOk()
    {
        Result = new ProfileEdit(
            _about.Text ?? "", _firstLife.Text ?? "",
            _image.Asset, _firstImage.Asset,
            _inSearch.IsChecked == true,
            new ProfileInterests(Mask(_wantTo), (_wantToText.Text ?? "").Trim(),
                                 Mask(_skills), (_skillsText.Text ?? "").Trim(),
                                 (_languages.Text ?? "").Trim()));
        base.OnOk();
    }

    void FocusAbout(object? sender, EventArgs e)
    {
        _about.Focus();
    }
}
