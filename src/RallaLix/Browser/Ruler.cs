/*
 * Draws a horizontal or vertical ruler whose HTML-pixel scale follows HtmlScale, with Origin as
 * the control pixel for HTML 0 and Extent as the last in-range value. OnPaint finds the multiples
 * of 10 that cover the visible length, ticks each and labels the hundreds, then draws the mark set
 * through SetMark.
 */
namespace RallaLix.Browser;

/// <summary>Ruler strip in HTML px converted through the active scale:
/// ticks every 10, labels every 100, values outside 0..Extent ghosted,
/// and a red mark at the current position.</summary>
public sealed class Ruler : Control
{
    public const int Thickness = 20;
    private readonly bool vertical;
    private int? mark;

    public float HtmlScale { get; set; } = 1f;

    public Ruler(bool vertical)
    {
        this.vertical = vertical;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.FromArgb(245, 245, 245);
        Font = new Font("Segoe UI", 7f);
    }

    /// <summary>Control pixel corresponding to ruler coordinate 0.</summary>
    public int Origin { get; set; }

    /// <summary>Ruler coordinate at the far end (document extent) for ghosting.</summary>
    public int Extent { get; set; }

    public void SetMark(int? htmlPixel)
    {
        // Repaints only when the mark changes, so moves within the same HTML pixel cost nothing;
        // null removes the mark.
        if (mark != htmlPixel)
        {
            mark = htmlPixel;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int length = vertical ? Height : Width;
        using var tick = new Pen(Color.Gray);
        using var ghost = new Pen(Color.Silver);
        g.DrawLine(tick, vertical ? Width - 1 : 0, vertical ? 0 : Height - 1,
                   vertical ? Width - 1 : Width, vertical ? Height : Height - 1);

        // Bounds are rounded outward to tens; with Origin 30, HtmlScale 2 and length 200 the range
        // is -60 to 340, and value 100 lands at pixel 30 + 50 = 80.
        int from = (int)Math.Floor(-Origin * HtmlScale / 10f) * 10;
        int upTo = (int)Math.Ceiling((length - Origin) * HtmlScale / 10f) * 10;
        for (int v = from; v <= upTo; v += 10)
        {
            int px = Origin + (int)Math.Round(v / HtmlScale);
            // Ticks are 16 pixels on hundreds, 8 on fifties and 4 otherwise; negative multiples
            // still leave remainder 0, so -100 gets a full tick.
            int len = v % 100 == 0 ? 16 : v % 50 == 0 ? 8 : 4;
            var pen = v < 0 || v > Extent ? ghost : tick;
            if (vertical)
            {
                g.DrawLine(pen, Width - len, px, Width, px);
            }
            else
            {
                g.DrawLine(pen, px, Height - len, px, Height);
            }

            if (v % 100 == 0)
            {
                string label = v.ToString();
                if (vertical)
                {
                    // The label is rotated 90 degrees around a point just below its tick, and the
                    // saved state is restored so later ticks are drawn unrotated.
                    var saved = g.Save();
                    g.TranslateTransform(1, px + 2);
                    g.RotateTransform(90);
                    g.DrawString(label, Font, v < 0 || v > Extent ? Brushes.Silver : Brushes.DimGray, 0, -Width + 6);
                    g.Restore(saved);
                }
                else
                {
                    g.DrawString(label, Font, v < 0 || v > Extent ? Brushes.Silver : Brushes.DimGray, px + 2, 0);
                }
            }
        }

        if (mark is { } m)
        {
            // The mark is in HTML pixels, so it is converted with the same formula as the ticks to
            // line up with them.
            int px = Origin + (int)Math.Round(m / HtmlScale);
            using var red = new Pen(Color.Red);
            if (vertical)
            {
                g.DrawLine(red, 0, px, Width, px);
            }
            else
            {
                g.DrawLine(red, px, 0, px, Height);
            }
        }
    }
}
