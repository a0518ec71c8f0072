/*
 * Lists the viewer caches other than library ones as padded text rows and lets the user pick one.
 * The row index is the only link between the visible list and `_caches`, so both must stay in the
 * same order. Double-click or Enter closes with success. Browse closes without success but sets a
 * flag, so the caller can tell it apart from a cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FenraLin.Data;
using System.Linq;

namespace FenraLin.UI;

/// <summary>Pick one of the viewer caches found on this computer: double-clicking one opens it.</summary>
internal sealed class AccountDialog : NcDialog
{
    private readonly ListBox _list;
    private readonly List<CacheFile> _caches;
    /// <summary>
    /// Null when no valid row is selected, including when the list is empty.
    /// </summary>
    public CacheFile Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _caches.Count ? _caches[_list.SelectedIndex] : null;
    public bool BrowseRequested { get; private set; }

    public AccountDialog(List<CacheFile> caches, AppSettings settings, string current) : base("Open an inventory cache", 700)
    {
        _caches = caches.Where(c => !c.IsLibrary).ToList();
        AddLabel(_caches.Count > 0
            ? "Viewer caches on this computer (each is the inventory as of that avatar's last logout):"
            : "No viewer inventory caches were found in the usual places. Use Browse… to pick one.");
        var lines = _caches.Select(c =>
        {
            string who = settings.AvatarNames.GetValueOrDefault(c.AgentId.ToString(), c.AgentId.ToString());
            // Example: a cache of 12,345,678 bytes shows as " 12.3 MB". An avatar with no stored
            // name is shown by its agent id instead.
            return $"{who,-28} {c.Viewer,-16} {c.Saved:yyyy-MM-dd HH:mm}  {c.Size / 1e6,5:0.0} MB";
        }).ToList();
        _list = Add(new ListBox { ItemsSource = lines, Height = 240 });
        // FindIndex gives -1 when the current path is not in the list, and Math.Max turns that
        // into the first row.
        _list.SelectedIndex = Math.Max(0, _caches.FindIndex(c => c.Path == current));
        _list.DoubleTapped += (_, _) => Close(true);
        // Tunnel routing lets this handler see Enter before the list handles the key itself.
        _list.AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Enter && Selected != null) { e.Handled = true; Close(true); } }, RoutingStrategies.Tunnel);
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _list.Focus();
            if (_list.SelectedIndex >= 0) _list.ContainerFromIndex(_list.SelectedIndex)?.Focus();
        }, Avalonia.Threading.DispatcherPriority.Background);

        var browse = new Button { Content = "Browse…", MinWidth = 90 };
        browse.Click += (_, _) => { BrowseRequested = true; Close(false); };
        Ok.Content = "Open";
        AddButtons(browse);
    }
}
