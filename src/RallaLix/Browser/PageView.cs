/*
 * Shows one rendered page image in a padded, shadowed area and turns mouse positions into HTML
 * coordinates. Assigning Page resizes the control and raises OriginChanged, as does moving the
 * control, so listeners can re-read ContentOriginOnControl. A left-button drag is kept as two
 * panel points that OnPaint draws as a rectangle, and each mouse move reports the HTML position
 * and, during a drag, its scaled size.
 */
namespace RallaLix.Browser;

/// <summary>Paints the rendered page and reports cursor position + drag
/// selection as HTML points, converting from panel pixels via the
/// active scale.</summary>
public sealed class PageView : Control
{
    public const int Pad = 12;
    public const int ShadowSize = 4;

    private Image? page;

    /// <summary>
    /// Panel distances are multiplied by this value, so 2 means one panel pixel spans two HTML
    /// pixels.
    /// </summary>
    public float HtmlScale { get; set; } = 1f;

    public PageView()
    {
        // double-buffered (flicker-free repaint)
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw,
            true);
        BackColor = SystemColors.AppWorkspace;
        Cursor = Cursors.Cross;
    }

    /// <summary>Offset of HTML (0,0) from the page's top-left corner.</summary>
    public Point ContentOrigin { get; set; }

    /// <summary>HTML/selection px at panel p.</summary>
    private Point ToHtml(Point p) => new(
        (int)Math.Round((p.X - ContentOriginOnControl.X) * HtmlScale),
        (int)Math.Round((p.Y - ContentOriginOnControl.Y) * HtmlScale));

    /// <summary>Cursor position and drag size in HTML px (nulls when the cursor leaves).</summary>
    public event Action<Point?, Size?>? PositionChanged;

    public event Action? OriginChanged;

    public Image? Page
    {
        get => page;
        set
        {
            // The control owns every assigned image: a replaced one is disposed here and the
            // current one in Dispose, so callers must not keep using it.
            var old = page;
            page = value;
            old?.Dispose();
            // An 800 by 600 page makes the control 828 by 628, because Pad is added on both sides
            // plus the shadow offset.
            Size = page is null
                ? new Size(1, 1)
                : new Size(page.Width + Pad * 2 + ShadowSize, page.Height + Pad * 2 + ShadowSize);
            Invalidate();
            OriginChanged?.Invoke();
        }
    }

    /// <summary>HTML (0,0) position within the control.</summary>
    public Point ContentOriginOnControl => new(Pad + ContentOrigin.X, Pad + ContentOrigin.Y);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (page is null)
            return;

        // drop shadow + page + frame
        using (var shadow = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
            g.FillRectangle(shadow, Pad + ShadowSize, Pad + ShadowSize, page.Width, page.Height);

        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // Drawn over the shadow, which is offset by ShadowSize, so only a strip along the right
        // and bottom edges stays visible.
        g.DrawImageUnscaled(page, Pad, Pad);
        g.DrawRectangle(Pens.DimGray, Pad - 1, Pad - 1, page.Width + 1, page.Height + 1);

        // selection rectangle (panel px)
        if (dragFrom is { } a && dragTo is { } b)
        {
            // Normalises the drag corners so dragging up or left still gives a positive-size
            // rectangle.
            var r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                       Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            using var fill = new SolidBrush(Color.FromArgb(40, 0, 120, 215));
            using var pen = new Pen(Color.FromArgb(200, 0, 120, 215))
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash,
            };
            g.FillRectangle(fill, r);
            g.DrawRectangle(pen, r);
        }
    }

    private Point? dragFrom;
    private Point? dragTo;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            dragFrom = e.Location;
            dragTo = null;
            Invalidate();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Size? drag = null;
        if (dragFrom is { } a && e.Button == MouseButtons.Left)
        {
            dragTo = e.Location;
            // At scale 1.5 a 40 by 10 pixel drag reports 60 by 15.
            drag = new Size(
                (int)Math.Round(Math.Abs(e.X - a.X) * HtmlScale),
                (int)Math.Round(Math.Abs(e.Y - a.Y) * HtmlScale));
            Invalidate();
        }

        // With Pad 12, ContentOrigin (20,0) and scale 1.5, panel point (132,12) becomes (180,0).
        PositionChanged?.Invoke(ToHtml(e.Location), drag);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // After a real drag both points stay set, so the rectangle remains until the next left
        // press or ClearSelection.
        if (dragTo is null)
        {
            dragFrom = null; // a plain click isn't a selection
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        PositionChanged?.Invoke(null, null);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        OriginChanged?.Invoke();
    }

    /// <summary>Drop the drag selection + repaint.</summary>
    public void ClearSelection()
    {
        dragFrom = dragTo = null;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            page?.Dispose();
        base.Dispose(disposing);
    }
}
