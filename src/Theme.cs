/*
 * Provides a themed look for WinForms menus: one Theme record holds every color. MenuRenderer
 * draws hover backgrounds, text, separators, borders, arrows and check marks from it.
 * ThemeColorTable feeds the same colors to the base professional renderer for anything not drawn
 * by hand. The renderer creates its brushes and pens once in the constructor and frees them in
 * Dispose, so it should be disposed when the menu is torn down.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PinTop;

public record Theme(
    Color Bg, Color Hover, Color HoverFg, Color Fg, Color Sub,
    Color Accent, Color Success, Color Danger,
    Color Sep, Color Border, Color Check);

/// <summary>
/// Draws themed menus using brushes and pens it owns; these are reused on every paint instead of
/// being created per call.
/// </summary>
public class MenuRenderer : ToolStripProfessionalRenderer, IDisposable {
    private readonly Theme _t;
    private readonly SolidBrush _hoverBrush, _bgBrush, _checkBrush;
    private readonly Pen _sepPen, _borderPen, _checkPen;
    private bool _disposed;

    /// <summary>
    /// The base renderer gets a ThemeColorTable built from the same Theme, so its default painting
    /// matches the custom overrides.
    /// </summary>
    public MenuRenderer(Theme t) : base(new ThemeColorTable(t)) {
        _t = t;
        _hoverBrush = new SolidBrush(t.Hover);
        _bgBrush    = new SolidBrush(t.Bg);
        _checkBrush = new SolidBrush(t.Check);
        _sepPen     = new Pen(t.Sep);
        _borderPen  = new Pen(t.Border);
        _checkPen   = new Pen(t.Accent, 2f);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        // A disabled item always takes Sub, even while selected. A selected enabled item takes
        // HoverFg. Any other item keeps its own ForeColor.
        e.TextColor = e.Item.Selected && e.Item.Enabled ? _t.HoverFg
                    : !e.Item.Enabled                   ? _t.Sub
                    :                                     e.Item.ForeColor;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        // Unselected or disabled items get no fill here and show the strip background drawn by
        // OnRenderToolStripBackground.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        using var p = RoundedRect(e.Item.Size.Width, e.Item.Size.Height);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(_hoverBrush, p);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        // The line is drawn across the vertical middle of the item and inset 12 px from each side,
        // so a 200 px wide item gets a line from x=12 to x=188.
        int y = e.Item.Height / 2;
        e.Graphics.DrawLine(_sepPen, 12, y, e.Item.Width - 12, y);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) =>
        e.Graphics.FillRectangle(_bgBrush, e.AffectedBounds);

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        var r = e.AffectedBounds;
        using var p = new GraphicsPath();
        const float cr = 6;
        // Four 90-degree corner arcs of radius 6 go clockwise from the top-left. The right and
        // bottom edges subtract 1 so the 1 px pen stays inside AffectedBounds.
        p.AddArc(0, 0, cr*2, cr*2, 180, 90);
        p.AddArc(r.Width-1-cr*2, 0, cr*2, cr*2, 270, 90);
        p.AddArc(r.Width-1-cr*2, r.Height-1-cr*2, cr*2, cr*2, 0, 90);
        p.AddArc(0, r.Height-1-cr*2, cr*2, cr*2, 90, 90);
        p.CloseFigure();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(_borderPen, p);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
        e.ArrowColor = _t.Sub;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
        var r = e.ImageRectangle;
        // The rectangle grows 2 px on every side, so a 16x16 image area becomes a 20x20 check
        // background.
        r.Inflate(2, 2);
        e.Graphics.FillRectangle(_checkBrush, r);
        int cx = r.X + r.Width/2, cy = r.Y + r.Height/2;
        // The check mark runs through three points around the center: down-right from (cx-4, cy)
        // to (cx-1, cy+3), then up to (cx+5, cy-3).
        e.Graphics.DrawLines(_checkPen, new[] {
            new Point(cx-4, cy), new Point(cx-1, cy+3), new Point(cx+5, cy-3),
        });
    }

    /// <summary>
    /// Returns a pill inset 3 px left and right and 1 px top and bottom, with corner radius 4. The
    /// caller owns the path and must dispose it.
    /// </summary>
    private static GraphicsPath RoundedRect(int w, int h) {
        var p = new GraphicsPath();
        p.AddRoundedRectangle(3, 1, w - 6, h - 2, 4f);
        return p;
    }

    public void Dispose() {
        // The _disposed flag makes repeated calls do nothing instead of disposing the GDI objects
        // twice.
        if (_disposed) return; _disposed = true;
        _hoverBrush.Dispose(); _bgBrush.Dispose(); _checkBrush.Dispose();
        _sepPen.Dispose(); _borderPen.Dispose(); _checkPen.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Every gradient has matching begin and end colors, so the base renderer paints flat fills. Item
/// borders are transparent, so only the hover fill marks the selection.
/// </summary>
public class ThemeColorTable : ProfessionalColorTable {
    private readonly Theme _t;
    public ThemeColorTable(Theme t) { _t = t; }
    public override Color MenuBorder                     => _t.Border;
    public override Color MenuItemBorder                 => Color.Transparent;
    public override Color MenuItemSelected               => _t.Hover;
    public override Color MenuStripGradientBegin         => _t.Bg;
    public override Color MenuStripGradientEnd           => _t.Bg;
    public override Color MenuItemSelectedGradientBegin  => _t.Hover;
    public override Color MenuItemSelectedGradientEnd    => _t.Hover;
    public override Color MenuItemPressedGradientBegin   => _t.Hover;
    public override Color MenuItemPressedGradientEnd     => _t.Hover;
    public override Color ImageMarginGradientBegin       => _t.Bg;
    public override Color ImageMarginGradientMiddle      => _t.Bg;
    public override Color ImageMarginGradientEnd         => _t.Bg;
    public override Color SeparatorDark                  => _t.Sep;
    public override Color SeparatorLight                 => _t.Sep;
    public override Color ToolStripDropDownBackground    => _t.Bg;
    public override Color CheckBackground                => _t.Check;
    public override Color CheckSelectedBackground        => _t.Check;
    public override Color CheckPressedBackground         => _t.Check;
}

public static class GraphicsPathExtensions {
    public static void AddRoundedRectangle(this GraphicsPath p,
        float x, float y, float w, float h, float r) {
        // A radius under half a pixel falls back to a plain rectangle instead of building
        // degenerate arcs.
        if (r < 0.5f) { p.AddRectangle(new RectangleF(x, y, w, h)); return; }
        // Corners are added clockwise from the top-left, each as a 90-degree arc in a 2r square.
        // CloseFigure joins them with straight edges.
        p.AddArc(x,        y,        r*2, r*2, 180, 90);
        p.AddArc(x+w-r*2,  y,        r*2, r*2, 270, 90);
        p.AddArc(x+w-r*2,  y+h-r*2,  r*2, r*2,   0, 90);
        p.AddArc(x,        y+h-r*2,  r*2, r*2,  90, 90);
        p.CloseFigure();
    }
}
