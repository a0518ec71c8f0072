/*
 * Displays a decoded RGBA texture in a scrollable window, converting it once into a bitmap that
 * serves both the Image control and PNG saving. Two display modes share the Image. Fit mode lets
 * it stretch to the scroll viewer with scrollbars disabled. Explicit zoom gives it a fixed size in
 * device-independent units, so each texture pixel covers zoom device pixels. Keyboard, key-bar and
 * Ctrl+wheel input all end in SetFit or SetZoom, which both finish in AfterZoomChange to refresh
 * layout, interpolation and status; EnablePicking turns the window into a one-click picker whose
 * result is read from Picked after it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LibreMetaverse;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenraLin.UI;

/// <summary>
/// A zoomable view of a decoded image. Fit mode shows it all; 1 = original
/// size (one image pixel per device pixel, scrollbars when it doesn't fit),
/// +/- zoom in powers of two, Ctrl+wheel zooms the same way.
/// </summary>
internal sealed class TextureViewWindow : Window
{
    private readonly WriteableBitmap _bitmap;
    private readonly FenraLin.Imaging.DecodedTexture _tex;
    private readonly Border _frame;
    private readonly string _name;
    private readonly string _source;
    private readonly bool _canSave;
    private readonly Image _image = new();
    private readonly ScrollViewer _scroll = new();
    private readonly TextBlock _status = new();
    private readonly KeyBar _keys = new();
    private double _zoom = 1; // only used when not fit
    /// <summary>
    /// True means the Image stretches to the viewport and EffectiveZoom derives the scale from the
    /// layout.
    /// </summary>
    private bool _fit;

    public TextureViewWindow(string name, string location,
        FenraLin.Imaging.DecodedTexture tex, string source, bool canSave,
        Func<Task> showDetails)
    {
        _name = name;
        _tex = tex;
        _source = source;
        _canSave = canSave;
        Title = name + " (FenraLin viewer)";
        Width = 1100; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.Screen;

        // The conversion happens once; SaveAsync later encodes this same bitmap.
        _bitmap = ToBitmap(tex);
        _image.Source = _bitmap;

        var title = new TextBlock { Text = $" {name}   ·   {location} ",
            Background = Nc.CursorBack, Foreground = Nc.CursorText,
            FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize,
            TextTrimming = TextTrimming.CharacterEllipsis };
        // The checkerboard behind the image shows through transparent pixels.
        var frame = new Border
        {
            Background = Checkerboard(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _image
        };
        _frame = frame;
        _scroll.Content = _frame;
        _scroll.Background = Nc.Screen;

        _status.FontFamily = Nc.MonoFamily; _status.FontSize = Nc.FontSize;
        _status.Foreground = Nc.StatusText; _status.Background = Nc.Screen;
        _status.Padding = new Avalonia.Thickness(4, 1);
        _keys.Set(1, "Details", showDetails is not null);
        _keys.Set(2, "Fit", true);
        _keys.Set(3, "Quit", true);
        _keys.Set(4, ""); _keys.Set(5, ""); _keys.Set(6, "");
        _keys.Set(7, "Zoom-"); _keys.Set(8, "Zoom+");
        _keys.Set(9, "Save", canSave);
        _keys.Set(10, "Quit", true);
        _keys.KeyClicked += k => _ = HandleKey(k, showDetails);

        var panel = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(_keys, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        panel.Children.Add(title);
        panel.Children.Add(_keys);
        panel.Children.Add(_status);
        panel.Children.Add(_scroll);
        Content = panel;

        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // The key is marked handled up front and unmarked in the default branch, so only keys
            // listed here are swallowed and others, such as arrows, still reach the scroll viewer.
            e.Handled = true;
            switch (e.Key)
            {
                case >= Key.F1 and <= Key.F10:
                    await HandleKey(e.Key - Key.F1 + 1, showDetails); break;
                case Key.Escape: Close(); break;
                case Key.Add or Key.OemPlus:
                    Zoom(2); break;
                case Key.Subtract or Key.OemMinus:
                    Zoom(0.5); break;
                case Key.D1 or Key.NumPad1: SetZoom(1); break;
                // 0, NumPad0 and F all select fit mode.
                case Key.D0 or Key.F or Key.NumPad0: SetFit(); break;
                default: e.Handled = false; break;
            }
        }, RoutingStrategies.Tunnel);

        Opened += (_, _) =>
        {
            var viewport = _scroll.Bounds.Size;
            var scale = RenderScaling;
            // Texture pixels are divided by RenderScaling to compare in the viewport's
            // device-independent units. A 2048-pixel-wide texture at scaling 2 is 1024 units, so a
            // 1000-unit-wide viewport opens in fit mode.
            bool overflows = tex.Width / scale > viewport.Width ||
                             tex.Height / scale > viewport.Height;
            if (overflows)
                SetFit();
            else
                SetZoom(1);
            // Focus goes to the window so key presses reach the handler above.
            Focus();
        };
        _scroll.PointerWheelChanged += (_, e) =>
        {
            // Without Ctrl the wheel scrolls as usual; with it, an upward delta zooms in one step
            // and any other delta zooms out.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            Zoom(e.Delta.Y > 0 ? 2 : 0.5);
            e.Handled = true;
        };
    }

    /// <summary>After EnablePicking + ShowDialog: the tapped point in image
    /// coordinates ((0,0) bottom-left), or null if closed without picking.</summary>
    public Vector2? Picked { get; private set; }

    /// <summary>Lets the user click a point on the image: the click returns
    /// its position as image coordinates ((0,0) bottom-left) and closes the
    /// window - caller checks Picked != null after ShowDialog.</summary>
    public void EnablePicking(string hint)
    {
        _hint = hint;
        Cursor = new Cursor(StandardCursorType.Cross);
        _image.PointerPressed += (_, e) =>
        {
            var b = _image.Bounds;
            // Before layout the bounds can be empty, and the click is ignored rather than dividing
            // by zero.
            if (b.Width <= 0 || b.Height <= 0) return;
            var p = e.GetPosition(_image);
            // The point is stored as fractions of the displayed image, with Y flipped so 0 is the
            // bottom edge; e.g. a click at (50, 25) on a 200×100 image gives (0.25, 0.75).
            Picked = new Vector2(
                (float)Math.Clamp(p.X / b.Width, 0.0, 1.0),
                (float)Math.Clamp(1.0 - p.Y / b.Height, 0.0, 1.0));
            e.Handled = true;
            Close();
        };
        // Refreshes the status so the hint appears at once.
        UpdateStatus();
    }

    private string _hint = "";

    /// <summary>The zoom that actually fills the dialog now (fit mode resizes
    /// with the window; this is what zoom steps switch from and status shows).</summary>
    private double EffectiveZoom
    {
        get
        {
            if (!_fit) return _zoom;
            var viewport = _scroll.Bounds.Size;
            // Before layout the viewport has no size, so 1 is reported.
            if (viewport.Width <= 0 || viewport.Height <= 0) return 1;
            // The smaller viewport-to-texture ratio is multiplied by RenderScaling to give device
            // pixels per texture pixel; e.g. a 1000×800 viewport, a 2048×1024 texture and scaling
            // 1 give about 0.49.
            return Math.Min(viewport.Width / _tex.Width,
                viewport.Height / _tex.Height) * RenderScaling;
        }
    }

    /// <summary>Fit: shrink to the dialog, hide scrollbars.</summary>
    private void SetFit()
    {
        _fit = true;
        // With scrollbars disabled the scroll viewer offers the content its own size, which the
        // Uniform stretch then fills.
        _scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        _scroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        _image.Stretch = Stretch.Uniform;
        _image.StretchDirection = StretchDirection.Both;
        // NaN clears any fixed size left by SetZoom so the stretch decides the size.
        _image.Width = _image.Height = double.NaN;
        AfterZoomChange();
    }

    /// <summary>An explicit zoom: one display pixel per device pixel * zoom,
    /// scrollbars appear when it doesn't fit.</summary>
    private void SetZoom(double z)
    {
        _fit = false;
        // The zoom is kept between 1/16 and 32.
        _zoom = Math.Clamp(z, 1.0 / 16, 32);
        _scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        _scroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        _image.Stretch = Stretch.Fill;
        // Sizes are in device-independent units: a 512-pixel texture at zoom 2 and scaling 1.5
        // gets 682.67 units, which is 1024 device pixels.
        _image.Width = _tex.Width * _zoom / RenderScaling;
        _image.Height = _tex.Height * _zoom / RenderScaling;
        AfterZoomChange();
    }

    /// <summary>Steps to the next power of two above or below the current zoom.</summary>
    private void Zoom(double factor)
    {
        // Starting from EffectiveZoom makes a step out of fit mode go to the power of two next to
        // the fitted scale.
        var current = EffectiveZoom;
        double target;
        // The epsilon keeps an exact power of two from being taken as slightly below or above
        // itself. From 0.49, zooming in gives 0.5 and zooming out gives 0.25; from exactly 1 they
        // give 2 and 0.5.
        if (factor > 1)
            target = Math.Pow(2, Math.Floor(Math.Log2(current) + 1e-9) + 1);
        else
            target = Math.Pow(2, Math.Ceiling(Math.Log2(current) - 1e-9) - 1);
        // Every step leaves fit mode, and SetZoom clamps the target to its range.
        SetZoom(target);
    }

    private void AfterZoomChange()
    {
        // The scroller measures the frame anew but won't arrange it again unless it is marked.
        _frame.InvalidateMeasure();
        // Posted at background priority so the interpolation choice and status read EffectiveZoom
        // after the pending layout has sized the scroll viewer.
        Dispatcher.UIThread.Post(() =>
        {
            // At 200% or more, pixels are drawn without smoothing so they stay visible as squares;
            // below that, high-quality filtering is used.
            RenderOptions.SetBitmapInterpolationMode(_image,
                EffectiveZoom >= 2 ? BitmapInterpolationMode.None
                                   : BitmapInterpolationMode.HighQuality);
            UpdateStatus();
        }, DispatcherPriority.Background);
    }

    private void UpdateStatus()
    {
        string alpha = _tex.HasAlpha ? " · has transparency" : "";
        // Fit mode shows the computed percentage, explicit zoom the stored one; e.g. _zoom 0.25
        // shows "25%".
        string zoom = _fit ? $"fit ({EffectiveZoom * 100:0}%)" : $"{_zoom * 100:0}%";
        _status.Text = $"{(_hint.Length > 0 ? _hint + "   " : "")}"
            + $"{_tex.Width} × {_tex.Height}{alpha} · {zoom} · {_source}   "
            + "F2 fit/actual · +/− zoom · Ctrl+wheel";
    }

    private async Task HandleKey(int key, Func<Task> showDetails)
    {
        switch (key)
        {
            case 1 when showDetails is not null: await showDetails(); break;
            // F2 toggles between fit and actual size, which is zoom 1.
            case 2: if(_fit) SetZoom(1); else SetFit(); break;
            case 3: case 10: Close(); break;
            case 7: Zoom(0.5); break;
            case 8: Zoom(2); break;
            case 9:
                // _canSave comes from the caller; when it is false, only the message is shown.
                if (_canSave) await SaveAsync();
                else _status.Text = "Saving as a file needs full permissions " +
                    "(copy, modify and transfer), as in the SL viewer.";
                break;
        }
    }

    private async Task SaveAsync()
    {
        // Each character not allowed in file names becomes '_'; a name left empty after trimming
        // falls back to "texture".
        string safe = string.Concat(_name.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save texture",
            SuggestedFileName = (safe.Length > 0 ? safe : "texture") + ".png",
            DefaultExtension = "png",
            FileTypeChoices = new[] { new FilePickerFileType("PNG image")
            { Patterns = new[] { "*.png" } } }
        });
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        // The whole bitmap is encoded as PNG, alpha included.
        _bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        _status.Text = "Saved to " + file.Name + ".";
    }

    /// <summary>RGBA bytes to an Avalonia bitmap (alpha kept).</summary>
    internal static WriteableBitmap ToBitmap(FenraLin.Imaging.DecodedTexture t)
    {
        // Unpremultiplied alpha matches straight RGBA input, so colour values are copied
        // unchanged.
        var bmp = new WriteableBitmap(new PixelSize(t.Width, t.Height),
            new Vector(96, 96), Avalonia.Platform.PixelFormat.Rgba8888,
            AlphaFormat.Unpremul);
        using var fb = bmp.Lock();
        // Rows are copied one at a time because the locked buffer's stride, fb.RowBytes, may
        // exceed Width*4; the source is read as tightly packed rows of Width*4 bytes.
        int rowBytes = t.Width * 4;
        for (int y = 0; y < t.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(t.Rgba, y * rowBytes,
                fb.Address + y * fb.RowBytes, rowBytes);
        return bmp;
    }

    private static IBrush Checkerboard()
    {
        // One 16×16 tile of four 8×8 squares in two opaque grey shades; the parity of x/8 + y/8
        // picks the shade, e.g. pixel (9, 3) gives parity 1 and the lighter shade.
        var bmp = new WriteableBitmap(new PixelSize(16, 16),
            new Vector(96, 96), Avalonia.Platform.PixelFormat.Rgba8888,
            AlphaFormat.Unpremul);
        using (var fb = bmp.Lock())
        {
            var row = new byte[16 * 4];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    byte v = ((x / 8 + y / 8) % 2 == 0) ? (byte)0x40 : (byte)0x60;
                    row[x * 4] = row[x * 4 + 1] = row[x * 4 + 2] = v;
                    row[x * 4 + 3] = 255;
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0,
                    fb.Address + y * fb.RowBytes, row.Length);
            }
        }
        // An absolute 16×16 destination rectangle keeps each tile at 16 units, repeated across the
        // frame.
        return new ImageBrush(bmp)
        {
            TileMode = TileMode.Tile,
            DestinationRect = new RelativeRect(0, 0, 16, 16, RelativeUnit.Absolute),
            Stretch = Stretch.None
        };
    }
}
