/*
 * Gathers a username, password, start location and remember choice for a login. Refresh is the
 * hub: whenever the account name may have changed, it looks up a stored password and updates the
 * placeholder, the Forget button and the checkbox to match. Password falls back to that stored
 * value when the box is left empty. Forget removes the account from both the credential store and
 * the saved settings.
 */
using Avalonia.Controls;
using Avalonia.Input;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>The Second Life login dialog: username, password (optionally remembered in the
/// credential store) and the start location.</summary>
internal sealed class LoginDialog : NcDialog
{
    private readonly ComboBox _user;
    private readonly TextBox _pass;
    private readonly ComboBox _start;
    private readonly CheckBox _remember;
    private string _saved;              // the credential-store password for the chosen account, if any
    private readonly AppSettings _settings;
    private readonly Button _forget;

    public string Username => (_user.Text ?? "").Trim();
    /// <summary>
    /// Typed text wins. An empty box uses the stored password, or an empty string if there is none.
    /// </summary>
    public string Password => string.IsNullOrEmpty(_pass.Text) ? _saved ?? "" : _pass.Text;
    /// <summary>
    /// Lets the caller tell a freshly typed password from the stored one that Password may return.
    /// </summary>
    public bool TypedNewPassword => (_pass.Text ?? "").Length > 0;
    public bool Remember => _remember.IsChecked == true;
    /// <summary>
    /// Any selection other than index 1 maps to "last".
    /// </summary>
    public string Start => _start.SelectedIndex == 1 ? "home" : "last";

    public LoginDialog(AppSettings settings, string otherViewerWarning) : base("Log in to Second Life", 500)
    {
        _settings = settings;
        AddLabel("Username (e.g. firstname.lastname), or pick a saved account:");
        // Editable, so a new name can be typed. The items are the saved accounts in sorted order,
        // and the box starts with the settings' username.
        _user = Add(new ComboBox { IsEditable = true, ItemsSource = settings.SavedLogins.OrderBy(u => u).ToList(), Text = settings.Username, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        _user.SelectionChanged += (_, _) => Refresh();

        AddLabel("Password (sent only to Linden Lab's login server):");
        _pass = Add(new TextBox { PasswordChar = '•', MaxLength = 16 });

        var remRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        // Disabled, with a tooltip giving the reason, when no credential store is available.
        _remember = new CheckBox { Content = "Remember password on this computer", IsEnabled = CredentialStore.IsAvailable };
        if (!CredentialStore.IsAvailable) ToolTip.SetTip(_remember, CredentialStore.UnavailableReason);
        _forget = new Button { Content = "Forget saved", IsVisible = false };
        _forget.Click += (_, _) =>
        {
            CredentialStore.Forget(Username);
            // Matching ignores case, so differently cased copies of the name are removed too. The
            // list is then rebound and Refresh re-reads the store.
            _settings.SavedLogins.RemoveAll(u => string.Equals(u, Username, StringComparison.OrdinalIgnoreCase));
            _settings.Save();
            _user.ItemsSource = _settings.SavedLogins.OrderBy(u => u).ToList();
            Refresh();
        };
        remRow.Children.Add(_remember);
        remRow.Children.Add(_forget);
        Add(remRow);
        AddLabel(OperatingSystem.IsWindows() ? "Saved in Windows Credential Manager, as the hashed form the login server accepts."
            : OperatingSystem.IsMacOS() ? "Saved in your macOS Keychain, as the hashed form the login server accepts."
            : "Saved in your desktop keyring (Secret Service), as the hashed form the login server accepts.", Note);

        AddLabel("Start at:");
        _start = Add(new ComboBox { ItemsSource = new[] { "My last location", "My home" }, SelectedIndex = settings.Start == "home" ? 1 : 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        AddLabel("Your avatar will appear in-world while FenraLin is logged in.", Note);
        if (otherViewerWarning != null) AddLabel(otherViewerWarning, Warning);
        AddLabel($"FenraLin {AppInfo.Version}. This software is not provided or supported by Linden Lab, the makers of Second Life.", Note);
        Ok.Content = "Log in";
        AddButtons();

        // Re-checks the store for a typed name once the box loses focus.
        _user.LostFocus += (_, _) => Refresh();
        Refresh();
        // Start in the box that still needs typing.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => (Username.Length == 0 ? _user : _saved == null ? (InputElement)_pass : Ok).Focus(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Sets _pass, _forget and _remember, so it must not run before they exist. The first direct
    /// call comes after all three are created.
    /// </summary>
    private void Refresh()
    {
        // An account picked from the list becomes the typed text.
        if (_user.SelectedItem is string picked && _user.Text != picked) _user.Text = picked;
        // No lookup happens for an empty name or when the store is unavailable, and _saved is then
        // null.
        _saved = Username.Length > 0 && CredentialStore.IsAvailable ? CredentialStore.Load(Username) : null;
        _pass.PlaceholderText = _saved != null ? "(saved password: leave empty to use it)" : "";
        _forget.IsVisible = _saved != null;
        // Ticked exactly when a password is stored for the name.
        _remember.IsChecked = _saved != null;
    }
}
