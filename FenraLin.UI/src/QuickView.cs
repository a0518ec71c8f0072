using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FenraLin.Imaging;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>
/// Hover preview of a picture from the inventory: rest the mouse on a
/// row for a moment and the texture shows in an overlay near it, so
/// what hides behind an opaque name (Outfit 1, cat 5, …) shows without
/// changing places. Moving off or a different picture tears it down;
/// recent ones come from a small in-memory cache so paging past them
/// does not refetch.
/// </summary>
sealed class QuickView
{
    // Big enough to judge by, small enough to stay beside the row.
    const int MaxSide = 256;
    readonly Canvas _overlay;
    readonly Border _box;
    readonly Image _image;
    readonly TextBlock _caption;
    readonly DispatcherTimer _timer;
    readonly Func<LibreMetaverse.UUID, CancellationToken, Task<byte[]>> _fetch;
    readonly List<(LibreMetaverse.UUID Asset, WriteableBitmap Bitmap)> _recent = new();

    PaneControl _pane;
    InvItem _target;
    CancellationTokenSource _cts;

    public QuickView(Func<LibreMetaverse.UUID, CancellationToken, Task<byte[]>> fetch)
    {
        _fetch = fetch;
        _image = new Image { Stretch = Stretch.Uniform };
        _caption = new TextBlock { Margin = new Thickness(6, 3), FontSize = 11, Foreground = Brushes.White };
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(_image);
        var bar = new Border { Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), Child = _caption };
        Grid.SetRow(bar, 1);
        grid.Children.Add(bar);
        _box = new Border
        {
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Background = Brushes.Black, IsHitTestVisible = false, IsVisible = false,
            Child = new Border { Padding = new Thickness(2), Child = grid },
            BoxShadow = new BoxShadows(new BoxShadow
                { OffsetY = 4, Blur = 12, Color = Color.FromArgb(96, 0, 0, 0) })
        };
        _box.ZIndex = 5;
        _overlay = new Canvas { IsHitTestVisible = false, Children = { _box } };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _timer.Tick += (_, _) => { _timer.Stop(); _ = ShowAsync(); };
    }

    public Control Overlay => _overlay;
    public bool Enabled { get; set; }
    public TimeSpan Delay { get => _timer.Interval; set => _timer.Interval = value; }

    /// Called when the pointer comes to rest on a row (null = none).
    public void Rest(PaneControl pane, InvEntry e)
    {
        // Any move first removes the current preview and cancels an in-flight fetch.
        Hide();
        // A null entry, a non-picture or a zero asset id leaves the preview hidden.
        if (!Enabled || e is not InvItem i || !i.IsPicture || i.AssetId == LibreMetaverse.UUID.Zero) return;
        _pane = pane;
        _target = i;
        // Start on a running DispatcherTimer restarts the interval, so the preview waits for the
        // pointer to rest.
        _timer.Start(); // restart the delay on every move
    }

    public void Hide()
    {
        _timer.Stop();
        _cts?.Cancel();
        _cts = null;
        _target = null;
        _box.IsVisible = false;
    }

    async Task ShowAsync()
    {
        // The target is captured because Hide or Rest can replace _target while the awaits run.
        var it = _target;
        if (it is null || _pane is null) return;
        // The tuple default has a null Bitmap, so a cache miss gives null here.
        var bmp = _recent.FirstOrDefault(r => r.Asset == it.AssetId).Bitmap;
        if (bmp is null)
        {
            // Hide cancels this source, ending the fetch or the decode for a preview that is no
            // longer wanted.
            var cts = _cts = new CancellationTokenSource();
            try
            {
                var data = await _fetch(it.AssetId, cts.Token);
                if (data is null || _target != it) return;
                var d = await Task.Run(() => TextureDecoder.Decode(data), cts.Token);
                if (d is null || _target != it) return;
                bmp = TextureViewWindow.ToBitmap(d);
            }
            catch (Exception) { return; }
            _recent.Add((it.AssetId, bmp));
            // Oldest entry is dropped once past 24, so at most 24 bitmaps stay in memory.
            if (_recent.Count > 24) _recent.RemoveAt(0); // small FIFO
        }
        if (_target != it) return; // the pointer moved on while it loaded
        Place(it, bmp);
    }

    void Place(InvItem it, WriteableBitmap bmp)
    {
        var bounds = _pane?.RowBounds(it);
        // The row may have scrolled out of view or no longer be in the pane; then nothing is
        // shown.
        if (bounds is null || _pane.TranslatePoint(bounds.Value.TopLeft, _overlay) is not { } origin) return;
        int w = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
        // A 64×64 texture scales by 256/64 = 4; a 32×32 one would be 8, capped at 4, so 128×128. A
        // 1024×512 one scales by 0.25.
        double scale = Math.Min((double)MaxSide / Math.Max(w, h), 4); // enlarge small ones, at most 4×
        _image.Width = Math.Max(1, w * scale);
        _image.Height = Math.Max(1, h * scale);
        // Small ones are pixel art; blurring them up defeats the point.
        RenderOptions.SetBitmapInterpolationMode(_image, scale > 1
            ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);
        _image.Source = bmp;
        _caption.Text = $"{w} × {h}";
        _box.IsVisible = true;
        // The box is measured with no limit to learn its natural size before it is placed.
        _box.Measure(Size.Infinity);
        var want = _box.DesiredSize;
        var size = _overlay.Bounds.Size;
        // Beside the row: under it if there is room, above if not,
        // clamped so it never leaves the overlay.
        double x = origin.X + bounds.Value.Width - want.Width - 12;
        double y = origin.Y + bounds.Value.Height + 2;
        if (y + want.Height > size.Height) y = origin.Y - want.Height - 2;
        // Math.Max(0, …) keeps the clamp range valid when the box is wider than the overlay, which
        // would otherwise throw.
        Canvas.SetLeft(_box, Math.Clamp(x, 0, Math.Max(0, size.Width - want.Width)));
        Canvas.SetTop(_box, Math.Clamp(y, 0, Math.Max(0, size.Height - want.Height)));
    }
}
