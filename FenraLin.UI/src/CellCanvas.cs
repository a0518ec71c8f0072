/*
 * Provides a base control that lays text out on a grid of monospaced cells. The cell size is
 * measured from a "W" at construction and again on Remeasure. Cols and Lines divide the current
 * bounds by that size, and Text and Fill turn column and line numbers into pixel positions with
 * the same size, so drawing lines up with the grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenraLin.UI;

/// <summary>A character grid drawn with live <see cref="FormattedText"/> runs.
/// This is just layout and drawing primitives.</summary>
public abstract class CellCanvas : Control
{
    /// <summary>
    /// Cell width and line height in pixels, each at least 1 so the divisions in Cols and Lines
    /// never divide by zero.
    /// </summary>
    protected double Cw;
    protected double Lh;

    protected CellCanvas()
    {
        // Measure the cell before the first layout pass.
        MeasureCell();
        ClipToBounds = true;
    }

    private void MeasureCell()
    {
        var probe = Make("W", Nc.Text);
        Cw = Math.Max(1, probe.WidthIncludingTrailingWhitespace);
        Lh = Math.Max(1, Math.Ceiling(probe.Height));
    }

    /// <summary>
    /// Call after the font settings that Make reads have changed; recomputes the cell and requests
    /// a fresh layout and redraw.
    /// </summary>
    public virtual void Remeasure()
    {
        MeasureCell();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Minimums apply, e.g. a width of 500 with Cw 8 gives 62 columns, but a zero-width control
    /// still reports 20.
    /// </summary>
    protected int Cols  => Math.Max(20, (int)(Bounds.Width / Cw));
    protected int Lines => Math.Max(8, (int)(Bounds.Height / Lh));

    protected static FormattedText Make(string text, IBrush fg)
        => new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
               Nc.Mono, Nc.FontSize, fg);

    protected void Text(DrawingContext g, int col, int line, string text, IBrush fg, IBrush? bg = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The background covers text.Length cells, which matches the drawn width only when each
        // character fills one cell.
        if (bg != null) Fill(g, col, line, text.Length, bg);
        g.DrawText(Make(text, fg), new Point(col * Cw, line * Lh));
    }

    protected void Fill(DrawingContext g, int col, int line, int count, IBrush brush)
        => g.FillRectangle(brush, new Rect(col * Cw, line * Lh, count * Cw, Lh));
}
